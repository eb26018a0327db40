/*
 * Declares fixed sets of kinds, stages and outcomes as plain enums with no explicit values, so
 * each member's number is its position counting from zero, and inserting or reordering members
 * renumbers every member after it.
 */
namespace Landedex.Core;

public enum CellKind
{
    Text,
    Money,
    Percent,
    Number,
    YesNo,
    Date
}

public enum ColumnKind
{
    Text,
    Money,
    Date,
    Number
}

public enum DepositActionKind
{
    Command,
    Transaction,
    Interest,
    Charge,
    Modify,
    Delete
}

public enum FieldKind
{
    Text,
    Integer,
    Decimal,
    Money,
    Bool,
    Choice,
    Account,
    Charges,
    Code,
    Date,
    Ids
}

public enum FilterKind
{
    Office,
    Choice,
    Text,
    Amount,
    Date,
    Lookup,
    Check
}

/// <summary>
/// Overpaid and WrittenOff come after Other, so any stage added before them shifts both numbers.
/// </summary>
public enum LoanStage
{
    Pending,
    Approved,
    Active,
    Closed,
    Other,
    Overpaid,
    WrittenOff
}

public enum MobileMoneyOutcome
{
    Waiting,
    Completed,
    Failed,
    NeedsAttention,
    StillProcessing
}

/// <summary>How one column of a report table is read.</summary>
public enum ReportColumnKind
{
    Text,
    Number,
    Percent,
    Date
}

public enum SavingsStage
{
    Pending,
    Approved,
    Active,
    Closed,
    Other
}
