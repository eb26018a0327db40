namespace Landedex.Core;

/// <summary>
/// One column to add to a registered table. <paramref name="Code"/> names a registered code
/// when the type is a code value (and a registered data tag when it is a dropdown) – edgerunner
/// rejects an unknown one, so a code value column cannot exist without a code to point at.
/// </summary>
public sealed record NewColumn(
    string Name,
    string Type,
    int? Length,
    bool Mandatory,
    string? Code = null);
