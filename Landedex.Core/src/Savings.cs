/*
 * Immutable records carry savings data: SavingsPage pairs a list of SavingsRow summaries with a
 * Total count, and SavingsAccount holds one account's details and its SavingsTransaction history.
 */
using System.Collections.Generic;

namespace Landedex.Core;

public sealed record SavingsRow(long AccountId, string AccountNo, string Customer, string Office,
    string Product, string Status, string Balance, string Opened);

public sealed record SavingsPage(IReadOnlyList<SavingsRow> Rows, long Total);

public sealed record SavingsTransaction(long Id, string Date, string Type, string Debit, string Credit,
    string Balance, bool Reversed);

/// <summary>
/// ClientId may be null, and Stage is SavingsStage.Other unless the caller passes another value.
/// </summary>
public sealed record SavingsAccount(long Id, string AccountNo, string Product, string Status,
    string Customer, long? ClientId, string Balance, string Available,
    IReadOnlyList<SavingsTransaction> Transactions, SavingsStage Stage = SavingsStage.Other);
