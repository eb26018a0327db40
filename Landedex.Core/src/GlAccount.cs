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

/// <summary>
/// The creation form's cascades: account types and usages, and per account-type id the header
/// accounts a sub-account may sit under and the tags it may carry.
/// </summary>
public sealed record GlTemplate(
    IReadOnlyList<Option> Types, IReadOnlyList<Option> Usages,
    IReadOnlyDictionary<long, IReadOnlyList<Option>> Parents,
    IReadOnlyDictionary<long, IReadOnlyList<Option>> Tags);

/// <summary>One account as its detail page shows it, with the catalogue ids its edit form needs.</summary>
public sealed record GlAccountDetail(
    long Id, string Name, string Code,
    long TypeId, string Type, long UsageId, string Usage,
    long? ParentId, long? TagId, string? Tag,
    bool ManualEntries, string Description, bool Disabled);

/// <summary>The fields of an account being created or edited: one form being filled in.</summary>
public sealed class GlForm
{
    public long? TypeId { get; set; }
    public string Name { get; set; } = "";
    public long? UsageId { get; set; }
    public string GlCode { get; set; } = "";
    public long? ParentId { get; set; }
    public long? TagId { get; set; }
    public bool ManualEntries { get; set; }
    public string Description { get; set; } = "";
}
