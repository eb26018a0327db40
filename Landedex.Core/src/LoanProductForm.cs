using System;
using System.Collections.Generic;
using System.Linq;

namespace Landedex.Core;

/// <summary>
/// The loan product definition rendered generically by the Add/Edit Loan Product screen.
/// Every key is Fineract's own.
/// </summary>
public static class LoanProductForm
{
    /// <summary>
    /// Each field names its section, its key, its label and how it is edited. Read gives the
    /// path in the loaded product where the stored value is read back, when that differs from the
    /// key. For example, digitsAfterDecimal is read from currency.decimalPlaces. Fields with a When
    /// show, and are only required, while the condition holds. maxTrancheCount, for instance,
    /// applies only when multiDisburseLoan is on. crbValidDays applies only when crbCheck is
    /// "REQUIRED". The CRB check is a Code field: it stores the code string from each
    /// CrbRule.Choices entry through FixedCodes, not the option index. Its options are numbered by
    /// position, so reordering Choices changes the ids but keeps the saved codes intact. The
    /// account fields read their stored ids from accountingMappings under the key without its
    /// trailing "Id". For example, writeOffAccountId is read from accountingMappings.writeOffAccount.
    /// </summary>
    public static readonly FormSpec Spec = new(
        Title: "Loan Product",
        Entity: "Loan Product",
        Endpoint: "loanproducts",
        Fields: [
            // Details
            new("Details", "name", "Product Name", FieldKind.Text, Required: true),
            new("Details", "shortName", "Short Name", FieldKind.Text, Required: true, MaxLength: 4),
            new("Details", "description", "Description", FieldKind.Text),
            new("Details", "fundId", "Fund", FieldKind.Choice, Options: "fundOptions"),
            new("Details", "includeInBorrowerCycle", "Include In Customer Loan Counter", FieldKind.Bool),
            // Currency
            new("Currency", "currencyCode", "Currency", FieldKind.Text, Required: true,
                Default: "UGX"),
            new("Currency", "digitsAfterDecimal", "Decimal Places", FieldKind.Integer, Required: true,
                Read: "currency.decimalPlaces", Default: 0L),
            new("Currency", "inMultiplesOf", "Currency In Multiples Of", FieldKind.Integer,
                Read: "currency.inMultiplesOf", Default: 1L),
            new("Currency", "installmentAmountInMultiplesOf", "Installment In Multiples Of",
                FieldKind.Integer, Read: "installmentAmountInMultiplesOf"),
            // Terms
            new("Terms", "minPrincipal", "Minimum Principal", FieldKind.Money),
            new("Terms", "principal", "Default Principal", FieldKind.Money, Required: true),
            new("Terms", "maxPrincipal", "Maximum Principal", FieldKind.Money),
            new("Terms", "minNumberOfRepayments", "Minimum Number Of Repayments", FieldKind.Integer),
            new("Terms", "numberOfRepayments", "Default Number Of Repayments", FieldKind.Integer, Required: true),
            new("Terms", "maxNumberOfRepayments", "Maximum Number Of Repayments", FieldKind.Integer),
            new("Terms", "minInterestRatePerPeriod", "Minimum Nominal Interest Rate (%)", FieldKind.Decimal),
            new("Terms", "interestRatePerPeriod", "Default Nominal Interest Rate (%)", FieldKind.Decimal, Required: true),
            new("Terms", "maxInterestRatePerPeriod", "Maximum Nominal Interest Rate (%)", FieldKind.Decimal),
            new("Terms", "interestRateFrequencyType", "Interest Rate Per", FieldKind.Choice, Required: true,
                Options: "interestRateFrequencyTypeOptions"),
            new("Terms", "repaymentEvery", "Repay Every", FieldKind.Integer, Required: true),
            new("Terms", "repaymentFrequencyType", "Repayment Frequency", FieldKind.Choice, Required: true,
                Options: "repaymentFrequencyTypeOptions"),
            new("Terms", "minimumDaysBetweenDisbursalAndFirstRepayment",
                "Minimum Days Between Disbursal And First Repayment", FieldKind.Integer),
            // Settings
            new("Settings", "amortizationType", "Amortization", FieldKind.Choice, Required: true,
                Options: "amortizationTypeOptions"),
            new("Settings", "interestType", "Interest Method", FieldKind.Choice, Required: true,
                Options: "interestTypeOptions"),
            new("Settings", "interestCalculationPeriodType", "Interest Calculation Period",
                FieldKind.Choice, Required: true, Options: "interestCalculationPeriodTypeOptions"),
            new("Settings", "transactionProcessingStrategyCode", "Repayment Strategy", FieldKind.Code,
                Required: true, Options: "transactionProcessingStrategyOptions"),
            new("Settings", "loanScheduleType", "Loan Schedule Type", FieldKind.Code, Required: true,
                Options: "loanScheduleTypeOptions"),
            new("Settings", "daysInYearType", "Days In Year", FieldKind.Choice, Required: true,
                Options: "daysInYearTypeOptions"),
            new("Settings", "daysInMonthType", "Days In Month", FieldKind.Choice, Required: true,
                Options: "daysInMonthTypeOptions"),
            new("Settings", "graceOnPrincipalPayment", "Grace On Principal Payment", FieldKind.Integer),
            new("Settings", "graceOnInterestPayment", "Grace On Interest Payment", FieldKind.Integer),
            new("Settings", "graceOnArrearsAgeing", "Grace On Arrears Ageing (Days)", FieldKind.Integer),
            new("Settings", "inArrearsTolerance", "Arrears Tolerance", FieldKind.Money),
            new("Settings", "overdueDaysForNPA", "Days In Arrears Before Non-Performing", FieldKind.Integer),
            new("Settings", "delinquencyBucketId", "Delinquency Bucket", FieldKind.Choice,
                Options: "delinquencyBucketOptions", Read: "delinquencyBucket"),
            new("Settings", "accountMovesOutOfNPAOnlyOnArrearsCompletion",
                "Leave Non-Performing Only When Arrears Are Cleared", FieldKind.Bool),
            new("Settings", "canDefineInstallmentAmount", "Allow Fixing Of The Installment Amount", FieldKind.Bool),
            new("Settings", "allowVariableInstallments", "Allow Variable Installments", FieldKind.Bool),
            new("Settings", "isInterestRecalculationEnabled", "Recalculate Interest", FieldKind.Bool),
            new("Settings", "canUseForTopup", "Allow Top-up Loans", FieldKind.Bool),
            new("Settings", "multiDisburseLoan", "Allow Multiple Disbursements", FieldKind.Bool),
            new("Settings", "maxTrancheCount", "Maximum Tranche Count", FieldKind.Integer, Required: true,
                When: v => v.Is("multiDisburseLoan")),
            new("Settings", "outstandingLoanBalance", "Maximum Outstanding Balance", FieldKind.Money,
                When: v => v.Is("multiDisburseLoan")),
            // The CRB rule is the product's own condition, not borrower data, so it is part of
            // the product definition and saved through a companion.
            new("Settings", "crbCheck", "CRB Check", FieldKind.Code, Required: true,
                Default: "OPTIONAL",
                Fixed: CrbRule.Choices.Select((c, i) => new Option(i, c.Item2)).ToList(),
                FixedCodes: CrbRule.Choices.Select(c => c.Item1).ToList()),
            new("Settings", "crbValidDays", "CRB Check Valid For (Days)", FieldKind.Integer, Required: true,
                Default: 30L,
                When: v => v.GetValueOrDefault("crbCheck") as string == "REQUIRED"),
            // Fees and penalties applied to this product
            new("Charges", "charges", "Charges", FieldKind.Charges),
            // Accounting
            new("Accounting", "accountingRule", "Accounting", FieldKind.Choice, Required: true,
                Options: "accountingRuleOptions", Default: 1L),
            Account("fundSourceAccountId", "Fund Source", "asset"),
            Account("loanPortfolioAccountId", "Loan Portfolio", "asset"),
            Account("receivableInterestAccountId", "Interest Receivable", "asset",
                when: Accrual),
            Account("receivableFeeAccountId", "Fees Receivable", "asset", when: Accrual),
            Account("receivablePenaltyAccountId", "Penalties Receivable", "asset", when: Accrual),
            Account("transfersInSuspenseAccountId", "Transfer In Suspense", "asset"),
            Account("interestOnLoanAccountId", "Income From Interest", "income"),
            Account("incomeFromFeeAccountId", "Income From Fees", "income"),
            Account("incomeFromPenaltyAccountId", "Income From Penalties", "income"),
            Account("incomeFromRecoveryAccountId", "Income From Recovery Repayments", "income"),
            Account("incomeFromChargeOffInterestAccountId", "Income From Charge-off Interest", "income"),
            Account("incomeFromChargeOffFeesAccountId", "Income From Charge-off Fees", "income"),
            Account("incomeFromChargeOffPenaltyAccountId", "Income From Charge-off Penalties", "income"),
            Account("incomeFromGoodwillCreditInterestAccountId", "Income From Goodwill Credit Interest", "income"),
            Account("incomeFromGoodwillCreditFeesAccountId", "Income From Goodwill Credit Fees", "income"),
            Account("incomeFromGoodwillCreditPenaltyAccountId", "Income From Goodwill Credit Penalties", "income"),
            Account("writeOffAccountId", "Losses Written Off", "expense"),
            Account("goodwillCreditAccountId", "Goodwill Credit Expense", "expense"),
            Account("chargeOffExpenseAccountId", "Charge-off Expense", "expense"),
            Account("chargeOffFraudExpenseAccountId", "Charge-off Fraud Expense", "expense"),
            Account("overpaymentLiabilityAccountId", "Overpayment Liability", "liability"),
        ],
        Catalog: ProductCatalog.LoanProducts,
        CreatePermission: "CREATE_LOANPRODUCT",
        UpdatePermission: "UPDATE_LOANPRODUCT",
        Locale: true,
        // The product's own CRB policy travels with the product: it is the rule a loan's
        // qualification applies, so the screen is where that rule is set.
        Companion: new FormCompanion(
            Keys: ["crbCheck", "crbValidDays"],
            Read: async (api, id, v) =>
            {
                // The CRB rule comes from its own source rather than the product record, so the
                // loader overwrites both CRB values after the product is read. The day count is
                // widened to long to match the Integer fields elsewhere in the form.
                var rule = await LoanQualifications.ProductCrbRuleAsync(api, id);
                v["crbCheck"] = rule.CrbCheck;
                v["crbValidDays"] = (long)rule.CrbValidDays;
            },
            Save: (api, id, v) =>
            {
                // A missing or non-string check value is saved as "OPTIONAL", the same as the
                // field's default, so the companion never sends a null check.
                var check = v.GetValueOrDefault("crbCheck") as string ?? "OPTIONAL";
                // Days outside 1..365, or a value that is not a whole number (a long as read, or the
                // whole decimal the desktop's number box gives), fall back to 30, so the rule saved
                // always has a valid window. For example, 400 or 0 is saved as 30, while 90 is kept.
                var days = v.Id("crbValidDays") is { } n && n is > 0 and <= 365
                    ? (int)n : 30;
                return LoanQualifications.SaveProductCrbRuleAsync(api, id, new CrbRule(check, days));
            }));

    /// <summary>
    /// Every ledger mapping is required, but only while its When holds. By default that means any
    /// accounting rule except 1, which is the screen's default and shows no account fields.
    /// </summary>
    private static FieldSpec Account(string key, string label, string type,
        Func<FormValues, bool>? when = null) =>
        new("Accounting", key, label, FieldKind.Account, Required: true, Options: type,
            When: when ?? CashOrAccrual,
            Read: "accountingMappings." + key[..^2]); // fundSourceAccountId ⇒ fundSourceAccount

    /// <summary>
    /// Accounting rules 2, 3 and 4 need the base ledger mappings. Rule 1, the default here, needs
    /// none of them.
    /// </summary>
    private static bool CashOrAccrual(FormValues v) =>
        v.Id("accountingRule") is 2 or 3 or 4;

    /// <summary>
    /// Only rules 3 and 4 show the receivable accounts for interest, fees and penalties. Rule 2
    /// still shows the other mappings but leaves out these three.
    /// </summary>
    private static bool Accrual(FormValues v) => v.Id("accountingRule") is 3 or 4;
}
