namespace Landedex.Core;

/// <summary>
/// One general-ledger account; Disabled and ManualEntries flags travel with it as read.
/// </summary>
public sealed record GlAccount(
    long Id,
    string Code,
    string Name,
    string Decorated,
    string Type, string Usage,
    bool Disabled, bool ManualEntries, string Description);
