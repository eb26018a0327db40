namespace Landedex.Core;

/// The user's entry as typed: transaction date plus debit + credit legs.
public sealed class NewJournalEntry
{
    public string Currency { get; set; } = "UGX";
    /// <summary>
    /// DateTime.Today is read per instance, so each new entry defaults to its creation day with
    /// time zeroed.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public string Reference { get; set; } = "";
    public string Comments { get; set; } = "";
    public long? OfficeId { get; set; }
    public long? PaymentTypeId { get; set; }
    public long? AccountingRuleId { get; set; }

    /// Debit legs: GL account id + amount.
    public List<(long? GlAccountId, decimal? Amount)> Debits { get; } = new();
    /// Credit legs: GL account id + amount.
    public List<(long? GlAccountId, decimal? Amount)> Credits { get; } = new();
}

public sealed record JournalLine(
    long Id,
    string Office,
    string GlCode,
    string GlName,
    string GlType,
    string Side,
    decimal Amount,
    string Date,
    bool Manual,
    bool Reversed,
    string CreatedBy);

/// <summary>
/// Groups posted lines sharing one transaction id.
/// </summary>
public sealed record JournalTransaction(
    string TransactionId,
    IReadOnlyList<JournalLine> Lines,
    string Reference,
    string Comments)
{
    /// <summary>
    /// True when any line is reversed; an empty Lines list gives false.
    /// </summary>
    public bool Reversed => Lines.Any(l => l.Reversed);
    /// <summary>
    /// Any manual line marks the whole transaction manual; false when Lines is empty.
    /// </summary>
    public bool Manual => Lines.Any(l => l.Manual);
}
