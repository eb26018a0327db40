/*
 * Immutable records holding loan data: an account with its repayment schedule and transactions,
 * settings that describe a loan action, and a currency code with its name.
 */
using System.Collections.Generic;

namespace Landedex.Core;

/// <summary>
/// Money values are kept as strings, so no parsing or arithmetic happens here.
/// </summary>
public sealed record LoanAccount(
    long Id,
    string AccountNo,
    string Product,
    string Status,
    LoanStage Stage,
    string Customer,
    string Principal,
    string Disbursed,
    string Outstanding,
    string Overdue,
    IReadOnlyList<LoanInstallment> Schedule,
    IReadOnlyList<LoanTransaction> Transactions);

/// <summary>
/// Only the first six values must be given; AsksNote defaults to true, and the other flags default
/// to false and the optional fields to null.
/// </summary>
public sealed record LoanAction(
    string Label,
    string Permission,
    string Command,
    bool IsTransaction,
    string DateField,
    string DateLabel,
    string? AmountField = null,
    bool AsksPaymentType = false,
    bool AsksNote = true,
    bool Danger = false,
    string? TemplateCommand = null,
    string? ChoiceField = null,
    string? ChoiceLabel = null,
    string? ChoiceOptions = null,
    bool ChoiceRequired = false);

public sealed record Currency(string Code, string Name);

/// <summary>A loan that can still be handed to another loan officer.</summary>
public sealed record ReassignableLoan(long Id, string Client, string AccountNo, string Product);
