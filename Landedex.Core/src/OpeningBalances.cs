/*
 * Pairs an office id and contra account with a read-only list of accounts, each holding an id,
 * code, name and type.
 */
using System.Collections.Generic;

namespace Landedex.Core;

public sealed record OpeningAccount(long Id, string Code, string Name, string Type);

public sealed record OpeningBalances(
    long OfficeId,
    string ContraAccount,
    IReadOnlyList<OpeningAccount> Accounts);
