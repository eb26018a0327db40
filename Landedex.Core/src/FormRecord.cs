/*
 * Holds up to four optional ids (client, loan, savings and share), each null unless given.
 */
namespace Landedex.Core;

public sealed record FormRecord (long? ClientId = null, long? LoanId = null, long? SavingsId = null, long? ShareId = null);
