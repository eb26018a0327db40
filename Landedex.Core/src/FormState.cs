namespace Landedex.Core;

/// <summary>
/// A Landedex accounting rule ready to save — a debit→credit mapping. Either side
/// is either explicit GL accounts or financial-activity tags.
/// </summary>
public sealed record AccountingRule(
    long Id, string Name, long? OfficeId, string Office, string Description,
    IReadOnlyList<Option> DebitAccounts, IReadOnlyList<Option> CreditAccounts,
    IReadOnlyList<Option> DebitTags, IReadOnlyList<Option> CreditTags,
    bool MultipleDebits, bool MultipleCredits);

/// <summary>The options a Landedex accounting rule form offers — offices, GL accounts, financial-activity tags.</summary>
public sealed record RuleTemplate(
    IReadOnlyList<Option> Offices, IReadOnlyList<Option> Accounts,
    IReadOnlyList<Option> DebitTags, IReadOnlyList<Option> CreditTags);

/// <summary>One side of an accounting rule form: explicit GL accounts, or Landedex tags.</summary>
public sealed class RuleSide
{
    /// <summary>
    /// Chooses which of AccountId or TagIds the side uses; the other keeps its value but is not
    /// cleared.
    /// </summary>
    public bool UseTags { get; set; }
    public long? AccountId { get; set; }
    /// <summary>
    /// Get-only, so the list is filled in place; replacing it is not possible.
    /// </summary>
    public List<long> TagIds { get; } = [];
    public bool Multiple { get; set; }
}

/// <summary>The Landedex accounting rule form's working state.</summary>
public sealed class RuleForm
{
    public string Name { get; set; } = "";
    public long? OfficeId { get; set; }
    /// <summary>
    /// Both sides are created with the form and cannot be replaced, only edited.
    /// </summary>
    public RuleSide Debit { get; } = new();
    public RuleSide Credit { get; } = new();
    public string Description { get; set; } = "";
}
