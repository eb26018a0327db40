/*
 * Holds the editable fields of an instruction in a mutable class. Every property starts unset
 * except Name, which starts as an empty string. Nothing here validates the values or links them to
 * each other.
 */
namespace Landedex.Core;

public sealed class InstructionForm
{
    public string  Name               { get; set; } = "";
    public long?   TransferType       { get; set; }
    public long?   Priority           { get; set; }
    public long?   Status             { get; set; }
    public long?   FromAccountType    { get; set; }
    public long?   FromAccountId      { get; set; }
    public long?   ToOfficeId         { get; set; }
    public long?   ToClientId         { get; set; }
    public long?   ToAccountType      { get; set; }
    public long?   ToAccountId        { get; set; }
    public long?   InstructionType    { get; set; }
    public long?   Amount             { get; set; }
    /// <summary>
    /// ValidFrom and ValidTill are separate nullable dates, and nothing here checks their order.
    /// </summary>
    public DateTime? ValidFrom        { get; set; }
    public DateTime? ValidTill        { get; set; }
    public long?   RecurrenceType     { get; set; }
    /// <summary>
    /// The recurrence settings are independent nullables, and RecurrenceInterval is the only int?
    /// among them.
    /// </summary>
    public int?    RecurrenceInterval  { get; set; }
    public long?   RecurrenceFrequency { get; set; }
    public DateTime? RecurrenceOnMonthDay { get; set; }
}
