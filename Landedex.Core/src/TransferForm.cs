namespace Landedex.Core;

/// <summary>The transfer form's starting point: the source side and the
/// destination options to choose from.</summary>
public sealed record TransferTemplate(long FromClientId, long FromOfficeId, string FromAccount, decimal? Amount,
    IReadOnlyList<Option> Offices, IReadOnlyList<Option> Clients,
    IReadOnlyList<Option> AccountTypes, IReadOnlyList<Option> Accounts);

/// <summary>The form's own fields.</summary>
public sealed class NewTransfer
{
    public long FromAccountId { get; set; }
    public long FromClientId { get; set; }
    public long FromOfficeId { get; set; }
    /// <summary>
    /// The source account type starts as 2 unless the caller sets it.
    /// </summary>
    public int FromAccountType { get; set; } = 2;

    /// <summary>
    /// Destination fields stay null until chosen, which is what Validate reports as missing.
    /// </summary>
    public long? ToOfficeId { get; set; }
    public long? ToClientId { get; set; }
    public long? ToAccountType { get; set; }
    public long? ToAccountId { get; set; }

    public decimal? Amount { get; set; }
    /// <summary>
    /// Defaults to the local date when the form is created, which Validate accepts as not in the
    /// future.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public string Description { get; set; } = "";
}
