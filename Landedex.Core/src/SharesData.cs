namespace Landedex.Core;

/// <summary>Stage of a share account: shares 13/14.</summary>
public enum ShareStage { Pending, Approved, Active, Closed, Other }

/// <summary>
/// One action of a share account's lifecycle (shares section 14). Stage transitions plus
/// the activity commands of an active account. <see cref="DateField"/> carries the command
/// body's own date field.
/// </summary>
public sealed record ShareAction(
    string Label, string Command, string DateField, string DateLabel,
    bool AsksShares = false, bool AsksPaymentType = false, bool Danger = false,
    bool AsksNote = true);

/// <summary>A share account application, new or loaded for editing.</summary>
public sealed class NewShareAccount
{
    /// <summary>
    /// Zero when the loaded application has no client id.
    /// </summary>
    public long ClientId { get; set; }
    public long? ProductId { get; set; }
    public long? SavingsAccountId { get; set; }
    public long? PaymentTypeId { get; set; }
    /// <summary>
    /// Null means no pending shares were found; Validate rejects null or non-positive counts.
    /// </summary>
    public int? Shares { get; set; }
    /// <summary>
    /// Defaults to today, which passes the not-in-the-future rule.
    /// </summary>
    public DateTime SubmittedOn { get; set; } = DateTime.Today;
}
