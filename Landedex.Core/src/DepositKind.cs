namespace Landedex.Core;

/// <summary>
/// The two deposit account kinds, each with its API path and the noun shown
/// on titles and buttons.
/// </summary>
/// <param name="Kind">"fixed" or "recurring".</param>
public sealed record DepositKind(string Kind)
{
    /// <summary>
    /// Shared instances; as a record, equality compares Kind, so new("fixed") equals Fixed.
    /// </summary>
    public static readonly DepositKind Fixed = new("fixed");
    public static readonly DepositKind Recurring = new("recurring");

    /// <summary>
    /// Any Kind other than "recurring", including a misspelt one, is treated as the fixed kind.
    /// </summary>
    public bool IsRecurring => Kind == "recurring";

    /// <summary>"recurringdepositaccounts" for the recurring kind; "fixeddepositaccounts" for the fixed kind.</summary>
    public string Path => IsRecurring ? "recurringdepositaccounts" : "fixeddepositaccounts";

    /// <summary>The noun on every title and button - "Recurring Deposit".</summary>
    public string Noun => IsRecurring ? "Recurring Deposit" : "Fixed Deposit";
}
