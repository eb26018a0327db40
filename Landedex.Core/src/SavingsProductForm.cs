/*
 * Defines the savings product form as one static FormSpec whose field array is written out in
 * place. It runs from details and currency through interest terms, balance, tax, overdraft and
 * dormancy settings, charges and accounting mappings. Later fields depend on earlier answers
 * through When predicates: withHoldTax, allowOverdraft and isDormancyTrackingActive each gate
 * their dependent fields, and accountingRule gates the account mappings. The Account helper and
 * both rule predicates have the same bodies as those in DepositProductForms, so both forms treat
 * accounting rules 2 and 3 alike.
 */
namespace Landedex.Core;

/// <summary>
/// Exposes only Spec; the helpers are private, and the order of the array literal is the order the
/// spec keeps.
/// </summary>
public static class SavingsProductForm
{
    // The mapped accounts show for the cash and accrual schemes; the
    // receivable and payable accounts show for accrual only.
    private static bool CashOrAccrual(FormValues v) =>
        v.Id("accountingRule") is 2L or 3L;

    /// <summary>
    /// Only rule 3 passes. Traced over the thirteen Account entries in Spec: rule 2 without
    /// dormancy tracking gives nine, rule 2 with tracking gives ten, rule 3 without tracking gives
    /// twelve, and rule 3 with tracking gives all thirteen.
    /// </summary>
    private static bool Accrual(FormValues v) => v.Id("accountingRule") == 3L;

    /// <summary>
    /// Builds a Required Account field in the Accounting step, with Options set to the account type
    /// string and Read prefixed with accountingMappings. It uses CashOrAccrual when no predicate is
    /// passed. The escheat liability entry passes a combined predicate, so it needs both rule 2 or
    /// 3 and dormancy tracking switched on.
    /// </summary>
    private static FieldSpec Account(string key, string label, string type,
        string read, Func<FormValues, bool>? when = null) =>
        new("Accounting", key, label, FieldKind.Account, Required: true,
            Options: type, When: when ?? CashOrAccrual, Read: "accountingMappings." + read);

    /// <summary>
    /// Initialized once, as a static field; the details and currency entries match
    /// CommonSteps.DetailsAndCurrency field for field but are written inline here. The three
    /// dormancy day counts are required and gated on isDormancyTrackingActive, while the three
    /// overdraft values are gated on allowOverdraft without being required. Overdraft portfolio,
    /// escheat liability, write-off and overdraft interest income are accounts that appear only in
    /// this spec.
    /// </summary>
    public static readonly FormSpec Spec = new(
        Title: "Savings Product",
        Entity: "Savings Product",
        Endpoint: "savingsproducts",
        Fields: new[]
        {
            // ---- input_details
            new FieldSpec("Details", "name", "Product Name", FieldKind.Text, Required: true),
            new("Details", "shortName", "Short Name", FieldKind.Text, Required: true, MaxLength: 4),
            new("Details", "description", "Description", FieldKind.Text),

            // ---- input_currency
            new("Currency", "currencyCode", "Currency", FieldKind.Text,
                Required: true, Default: "UGX"),
            new("Currency", "digitsAfterDecimal", "Decimal Places", FieldKind.Integer,
                Required: true, Default: 0L, Read: "currency.decimalPlaces"),
            new("Currency", "inMultiplesOf", "Currency In Multiples Of", FieldKind.Integer,
                Default: 1L, Read: "currency.inMultiplesOf"),

            // ---- input_nominal_annual
            new("Terms", "nominalAnnualInterestRate", "Nominal Annual Interest Rate (%)",
                FieldKind.Decimal, Required: true),
            new("Terms", "interestCompoundingPeriodType", "Interest Compounding Period",
                FieldKind.Choice, Required: true, Options: "interestCompoundingPeriodTypeOptions"),
            new("Terms", "interestPostingPeriodType", "Interest Posting Period",
                FieldKind.Choice, Required: true, Options: "interestPostingPeriodTypeOptions"),
            new("Terms", "interestCalculationType", "Interest Calculated Using",
                FieldKind.Choice, Required: true, Options: "interestCalculationTypeOptions"),
            new("Terms", "interestCalculationDaysInYearType", "Days In Year",
                FieldKind.Choice, Required: true, Options: "interestCalculationDaysInYearTypeOptions"),

            // ---- input_settings
            new("Settings", "minRequiredOpeningBalance", "Minimum Opening Balance",
                FieldKind.Money),
            new("Settings", "lockinPeriodFrequency", "Lock-in Period",
                FieldKind.Integer),
            new("Settings", "lockinPeriodFrequencyType", "Lock-in Period Unit",
                FieldKind.Choice, Options: "lockinPeriodFrequencyTypeOptions"),
            new("Settings", "minBalanceForInterestCalculation", "Balance Required For Interest Calculation",
                FieldKind.Money),
            new("Settings", "minRequiredBalance", "Minimum Balance", FieldKind.Money),
            new("Settings", "enforceMinRequiredBalance", "Enforce Minimum Balance",
                FieldKind.Bool),

            // ---- input_settings_base
            new("Settings", "withdrawalFeeForTransfers", "Apply Withdrawal Fee For Transfers",
                FieldKind.Bool),

            // ---- input_taxes
            new("Settings", "withHoldTax", "Withhold Tax", FieldKind.Bool),
            new("Settings", "taxGroupId", "Tax Group", FieldKind.Choice, Required: true,
                Options: "taxGroupOptions",
                When: v => v.Is("withHoldTax"), Read: "taxGroup"),

            // ---- input_overdraft_settings
            new("Settings", "allowOverdraft", "Allow Overdraft", FieldKind.Bool),
            new("Settings", "overdraftLimit", "Maximum Overdraft Amount",
                FieldKind.Money, When: v => v.Is("allowOverdraft")),
            new("Settings", "nominalAnnualInterestRateOverdraft", "Overdraft Interest Rate (%)",
                FieldKind.Decimal, When: v => v.Is("allowOverdraft")),
            new("Settings", "minOverdraftForInterestCalculation", "Minimum Overdraft For Interest",
                FieldKind.Money, When: v => v.Is("allowOverdraft")),

            // ---- input_dormancy_settings
            new("Settings", "isDormancyTrackingActive", "Enable Dormancy Tracking",
                FieldKind.Bool),
            new("Settings", "daysToInactive", "Days To Inactive", FieldKind.Integer, Required: true,
                When: v => v.Is("isDormancyTrackingActive")),
            new("Settings", "daysToDormancy", "Days To Dormancy", FieldKind.Integer, Required: true,
                When: v => v.Is("isDormancyTrackingActive")),
            new("Settings", "daysToEscheat", "Days To Escheat", FieldKind.Integer, Required: true,
                When: v => v.Is("isDormancyTrackingActive")),

            // ---- input_charges
            new("Charges", "charges", "Charges", FieldKind.Charges),

            // ---- input_accounting
            new("Accounting", "accountingRule", "Accounting", FieldKind.Choice,
                Required: true, Options: "accountingRuleOptions", Default: 1L),
            Account("savingsReferenceAccountId", "Savings Reference", "asset",
                "savingsReferenceAccount"),
            Account("overdraftPortfolioControlId", "Overdraft Portfolio", "asset",
                "overdraftPortfolioControl"),
            Account("feesReceivableAccountId", "Fees Receivable", "asset",
                "feeReceivableAccount", when: Accrual),
            Account("penaltiesReceivableAccountId", "Penalties Receivable", "asset",
                "penaltyReceivableAccount", when: Accrual),
            Account("savingsControlAccountId", "Savings Control", "liability",
                "savingsControlAccount"),
            Account("transfersInSuspenseAccountId", "Savings Transfers In Suspense", "liability",
                "transfersInSuspenseAccount"),
            Account("interestPayableAccountId", "Interest Payable", "liability",
                "interestPayableAccount", when: Accrual),
            Account("escheatLiabilityId", "Escheat Liability", "liability",
                "escheatLiabilityAccount",
                when: v => CashOrAccrual(v) && v.Is("isDormancyTrackingActive")),
            Account("interestOnSavingsAccountId", "Interest On Savings", "expense",
                "interestOnSavingsAccount"),
            Account("writeOffAccountId", "Write-off", "expense", "writeOffAccount"),
            Account("incomeFromFeeAccountId", "Income From Fees", "income",
                "incomeFromFeeAccount"),
            Account("incomeFromPenaltyAccountId", "Income From Penalties", "income",
                "incomeFromPenaltyAccount"),
            Account("incomeFromInterestId", "Income From Interest (Overdraft)", "income",
                "incomeFromInterest"),
        },
        Catalog: ProductCatalog.SavingsProducts,
        CreatePermission: "CREATE_SAVINGSPRODUCT",
        UpdatePermission: "UPDATE_SAVINGSPRODUCT",
        Locale: true);
}
