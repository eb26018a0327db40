namespace Landedex.Core;

/// <summary>What a new tax component can be filed against.</summary>
/// <param name="Accounts">Accounts of each type that a component may debit or credit.</param>
public sealed record TaxComponentTemplate(
    IReadOnlyList<Option> AccountTypes,
    IReadOnlyDictionary<long, IReadOnlyList<Option>> Accounts);

/// <summary>What the screen collects for one tax component.</summary>
public sealed class TaxComponentForm
{
    /// <summary>
    /// Empty until the user names the component.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Null until entered, so "no value" can be told apart from a zero rate.
    /// </summary>
    public decimal? Percentage { get; set; }
    /// <summary>
    /// Each account type holds a key of TaxComponentTemplate.Accounts, which lists the accounts
    /// that can be picked for that type.
    /// </summary>
    public long? DebitAccountType { get; set; }
    public long? DebitAccountId { get; set; }
    public long? CreditAccountType { get; set; }
    public long? CreditAccountId { get; set; }
    /// <summary>
    /// Null until a start date is chosen.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public string? CreditAccountName { get; set; }
    /// <summary>
    /// Kept beside StartDate so an edit can compare the new start date against the stored one.
    /// </summary>
    public DateTime? OriginalStartDate { get; set; }
}

/// <summary>One component's place in a tax group.</summary>
public sealed class TaxGroupLine
{
    /// <summary>
    /// Null for a line that has not yet been saved to the group.
    /// </summary>
    public long? AssociationId { get; set; }
    public long ComponentId { get; set; }
    public string ComponentName { get; set; } = "";
    public DateTime? StartDate { get; set; }
    /// <summary>
    /// Null when the component stays in the group with no end date.
    /// </summary>
    public DateTime? EndDate { get; set; }
}
