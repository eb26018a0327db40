namespace Landedex.Core;

/// <summary>
/// The result of checking one of the workflow's steps against the client's
/// signed forms.
/// </summary>
/// <param name="Ok">Whether the client holds a copy of the step's form.</param>
/// <param name="Blocks">Whether a missing copy stops the step.</param>
/// <param name="Message">The message to show, or <c>null</c> where no form is tied
/// to the step.</param>
public sealed record SignedFormCheck(bool Ok, bool Blocks, string? Message);
