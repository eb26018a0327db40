/*
 * Two immutable records: an account with label and decimal balance, and whole-number amounts with
 * client and office ids.
 */
namespace Landedex.Core;

public sealed record PayFromAccount(long Id, string Label, decimal Balance);

public sealed record PayInSummary(long Due, long Outstanding, long Overdue, long ClientId, long OfficeId);
