namespace Landedex.Core;

/// <summary>One account the teller can deposit into, for the account page.</summary>
public sealed record DepositAccount(
    long Id, string AccountNo, string Product, long ClientId, string Client,
    string Status, int StatusCode, IReadOnlyList<KeyValuePair<string, string>> Facts,
    IReadOnlyList<RecordCard> Transactions, IReadOnlyList<Option> ClosureOptions,
    IReadOnlyList<Option> SavingsAccounts)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so callers can iterate without a check.
    /// </summary>
    public IReadOnlyList<RecordCard> Chart { get; init; } = [];

    /// <summary>What makes the product a fixed deposit; absent for the others.</summary>
    public long? DepositAmount { get; init; }
    /// <summary>
    /// Null together with the amount for products that are not fixed deposits.
    /// </summary>
    public int? Period { get; init; }
    public long? PeriodFrequencyId { get; init; }
}

/// <summary>An action that needs a date after it.</summary>
public sealed record DepositAction(string Label, string Command, string DateField,
    string DateLabel, bool Danger = false, bool AsksClosure = false,
    bool Deposit = false, DepositActionKind Kind = DepositActionKind.Command, string Permission = "");

/// <summary>What the new-deposit form sends.</summary>
public sealed class NewDeposit
{
    public long ClientId { get; set; }
    /// <summary>
    /// Null until a product is picked.
    /// </summary>
    public long? ProductId { get; set; }
    /// <summary>
    /// Defaults to the local date at the moment the form object is built, not when it is submitted,
    /// so a form kept open past midnight carries the earlier day.
    /// </summary>
    public DateTime SubmittedOn { get; set; } = DateTime.Today;
    public long? Amount { get; set; }
    /// <summary>The period the amount covers.</summary>
    public int? Period { get; set; }
    /// <summary>
    /// Both frequency fields start at 2 so the form opens with the same unit for period and
    /// recurrence; null still means none chosen.
    /// </summary>
    public long? PeriodFrequency { get; set; } = 2L;

    /// <summary>Repeating deposit only: how often, eg. <c>2</c> with months is every two months.</summary>
    public int RecurEvery { get; set; } = 1;
    public long? RecurFrequency { get; set; } = 2L;
    /// <summary>Recurring only: the start of the first period.</summary>
    public DateTime? FirstDepositOn { get; set; }
}
