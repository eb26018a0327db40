/*
 * Describes an instruction as an immutable positional record holding ids, display strings for
 * clients, offices and accounts, nullable codes, dates, recurrence settings and an
 * InstructionOptions value.
 */
namespace Landedex.Core;

public sealed record StandingInstruction(
    long Id, string Name, long FromClientId, long FromOfficeId, string FromClient, string TransferType, long? Priority, long? Status, string FromAccountType,
    string FromAccount, string ToOffice, string ToClient, string ToAccountType, string ToAccount, bool OwnAccount, long? InstructionType, decimal? Amount, DateTime? ValidFrom,
    DateTime? ValidTill, long? RecurrenceType, int? RecurrenceInterval, long? RecurrenceFrequency, DateTime? RecurrenceOnMonthDay, InstructionOptions Options);
