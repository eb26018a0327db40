/*
 * Builds the field lists for the fixed and recurring deposit product forms from one iterator,
 * Fields, which yields FieldSpec entries step by step: details and currency from CommonSteps, then
 * terms, settings, charges and accounting. Each public FormSpec calls Fields once during static
 * initialization and turns it into a list with ToList, so the order of the yields is the order
 * each spec holds. Conditional entries carry a When predicate over FormValues. Penal interest, tax
 * group and the account mappings therefore depend on other answers in the same form.
 */
namespace Landedex.Core;

// Fixed / recurring deposit products. The two products share every field;
// the recurring product adds isMandatoryDeposit /
// adjustAdvanceTowardsFuturePayments / allowWithdrawal to its settings.
public static class DepositProductForms
{
    /// <summary>
    /// True when the selected accounting rule id is 2 or 3. With the default rule 1 it is false, so
    /// no account field built by Account without its own predicate applies until another rule is
    /// picked.
    /// </summary>
    private static bool CashOrAccrual(FormValues v) =>
        v.Id("accountingRule") is 2L or 3L;

    /// <summary>
    /// Only rule 3 passes. Traced over the nine Account entries in Fields, rule 2 gives six of them
    /// and rule 3 gives all nine.
    /// </summary>
    private static bool Accrual(FormValues v) => v.Id("accountingRule") == 3L;

    /// <summary>
    /// Wraps an Accounting-step account field that is always Required. Options carries the account
    /// type string (asset, liability, expense or income), and Read gets the accountingMappings.
    /// prefix, so savingsControlAccount becomes accountingMappings.savingsControlAccount. Without a
    /// when argument the field falls back to CashOrAccrual.
    /// </summary>
    private static FieldSpec Account(string key, string label, string type,
        string read, Func<FormValues, bool>? when = null) =>
        new("Accounting", key, label, FieldKind.Account, Required: true,
            Options: type, When: when ?? CashOrAccrual, Read: "accountingMappings." + read);

    /// <summary>
    /// Yields fields lazily in form order. With recurring set, three Settings booleans come right
    /// after the terms, so the recurring spec has three more entries than the fixed spec and every
    /// later entry sits three places further on.
    /// </summary>
    private static IEnumerable<FieldSpec> Fields(bool recurring)
    {
        // Each call to DetailsAndCurrency builds a new array, so the two specs get separate
        // FieldSpec instances for these six fields.
        foreach (var field in CommonSteps.DetailsAndCurrency())
            yield return field;

        // ---- input_terms_common
        yield return new("Terms", "minDepositAmount", "Minimum Deposit Amount", FieldKind.Money);
        // Only the default amount is required; the minimum and maximum bounds around it may be
        // left empty.
        yield return new("Terms", "depositAmount", "Default Deposit Amount",
            FieldKind.Money, Required: true);
        yield return new("Terms", "maxDepositAmount", "Maximum Deposit Amount", FieldKind.Money);
        yield return new("Terms", "interestCompoundingPeriodType", "Interest Compounding Period",
            FieldKind.Choice, Required: true, Options: "interestCompoundingPeriodTypeOptions");
        yield return new("Terms", "interestPostingPeriodType", "Interest Posting Period",
            FieldKind.Choice, Required: true, Options: "interestPostingPeriodTypeOptions");
        yield return new("Terms", "interestCalculationType", "Interest Calculated Using",
            FieldKind.Choice, Required: true, Options: "interestCalculationTypeOptions");
        yield return new("Terms", "interestCalculationDaysInYearType", "Days In Year",
            FieldKind.Choice, Required: true, Options: "interestCalculationDaysInYearTypeOptions");

        // ---- input_settings_base
        if (recurring)
        {
            yield return new("Settings", "isMandatoryDeposit", "Is Mandatory Deposit", FieldKind.Bool);
            yield return new("Settings", "adjustAdvanceTowardsFuturePayments",
                "Adjust Advance Payments Toward Future Installments", FieldKind.Bool);
            yield return new("Settings", "allowWithdrawal", "Allow Withdrawals", FieldKind.Bool);
        }

        // ---- input_period
        yield return new("Settings", "lockinPeriodFrequency", "Lock-in Period",
            FieldKind.Integer);
        // Lock-in period and its unit are both optional, unlike the minimum term and its unit
        // below, which are both required.
        yield return new("Settings", "lockinPeriodFrequencyType", "Lock-in Period Unit",
            FieldKind.Choice, Options: "lockinPeriodFrequencyTypeOptions");
        yield return new("Settings", "minDepositTerm", "Minimum Deposit Term",
            FieldKind.Integer, Required: true);
        // The unit keys end in TypeId while Read names the path without Id, so key and read path
        // differ for the minimum, maximum and multiples units; all three take
        // periodFrequencyTypeOptions.
        yield return new("Settings", "minDepositTermTypeId", "Minimum Term Unit",
            FieldKind.Choice, Required: true, Options: "periodFrequencyTypeOptions",
            Read: "minDepositTermType");
        yield return new("Settings", "maxDepositTerm", "Maximum Deposit Term", FieldKind.Integer);
        yield return new("Settings", "maxDepositTermTypeId", "Maximum Term Unit",
            FieldKind.Choice, Options: "periodFrequencyTypeOptions",
            Read: "maxDepositTermType");
        yield return new("Settings", "inMultiplesOfDepositTerm", "In Multiples Of Term",
            FieldKind.Integer);
        yield return new("Settings", "inMultiplesOfDepositTermTypeId", "In Multiples Unit",
            FieldKind.Choice, Options: "periodFrequencyTypeOptions",
            Read: "inMultiplesOfDepositTermType");

        // ---- input_settings
        yield return new("Settings", "preClosurePenalApplicable",
            "Apply Penal Interest On Pre-closure", FieldKind.Bool);
        // Both penal fields are marked Required but are gated on the preClosurePenalApplicable
        // checkbox; while it is unchecked, their When predicates return false.
        yield return new("Settings", "preClosurePenalInterest", "Penal Interest (%)",
            FieldKind.Decimal, Required: true, When: v => v.Is("preClosurePenalApplicable"));
        yield return new("Settings", "preClosurePenalInterestOnTypeId", "Penal Interest On",
            FieldKind.Choice, Required: true, Options: "preClosurePenalInterestOnTypeOptions",
            When: v => v.Is("preClosurePenalApplicable"), Read: "preClosurePenalInterestOnType");
        yield return new("Settings", "withHoldTax", "Withhold Tax", FieldKind.Bool);
        // Tax group is gated on withHoldTax the same way, and it reads from taxGroup rather than
        // from its taxGroupId key.
        yield return new("Settings", "taxGroupId", "Tax Group", FieldKind.Choice,
            Required: true, Options: "taxGroupOptions",
            When: v => v.Is("withHoldTax"), Read: "taxGroup");

        // ---- input_charges
        yield return new("Charges", "charges", "Charges", FieldKind.Charges);

        // ---- input_accounting
        yield return new("Accounting", "accountingRule", "Accounting", FieldKind.Choice,
            Required: true, Options: "accountingRuleOptions", Default: 1L);
        // If accountingRule stays at its default 1, both CashOrAccrual and Accrual return false,
        // so none of the account fields from here on apply.
        yield return Account("savingsReferenceAccountId", "Savings Reference", "asset",
            "savingsReferenceAccount");
        // The two receivable accounts and interest payable use Accrual, so they apply only for
        // rule 3.
        yield return Account("feesReceivableAccountId", "Fees Receivable", "asset",
            "feeReceivableAccount", when: Accrual);
        yield return Account("penaltiesReceivableAccountId", "Penalties Receivable", "asset",
            "penaltyReceivableAccount", when: Accrual);
        yield return Account("savingsControlAccountId", "Savings Control", "liability",
            "savingsControlAccount");
        yield return Account("transfersInSuspenseAccountId", "Savings Transfers In Suspense",
            "liability", "transfersInSuspenseAccount");
        yield return Account("interestPayableAccountId", "Interest Payable", "liability",
            "interestPayableAccount", when: Accrual);
        yield return Account("interestOnSavingsAccountId", "Interest On Savings", "expense",
            "interestOnSavingsAccount");
        yield return Account("incomeFromFeeAccountId", "Income From Fees", "income",
            "incomeFromFeeAccount");
        yield return Account("incomeFromPenaltyAccountId", "Income From Penalties", "income",
            "incomeFromPenaltyAccount");
    }

    /// <summary>
    /// Built from Fields(false), with the fixeddepositproducts endpoint and its own create and
    /// update permission names.
    /// </summary>
    public static readonly FormSpec FixedDeposit = new(
        Title: "Fixed Deposit Product",
        Entity: "Fixed Deposit Product",
        Endpoint: "fixeddepositproducts",
        Fields: Fields(recurring: false).ToList(),
        Catalog: ProductCatalog.FixedDepositProducts,
        CreatePermission: "CREATE_FIXEDDEPOSITPRODUCT",
        UpdatePermission: "UPDATE_FIXEDDEPOSITPRODUCT",
        Locale: true);

    /// <summary>
    /// Same shape as FixedDeposit but built from Fields(true), which adds the three recurring
    /// settings, with the recurringdepositproducts endpoint and the recurring permission names.
    /// </summary>
    public static readonly FormSpec RecurringDeposit = new(
        Title: "Recurring Deposit Product",
        Entity: "Recurring Deposit Product",
        Endpoint: "recurringdepositproducts",
        Fields: Fields(recurring: true).ToList(),
        Catalog: ProductCatalog.RecurringDepositProducts,
        CreatePermission: "CREATE_RECURRINGDEPOSITPRODUCT",
        UpdatePermission: "UPDATE_RECURRINGDEPOSITPRODUCT",
        Locale: true);
}

// The details and currency fields shared by the deposit products.
internal static class CommonSteps
{
    /// <summary>
    /// Returns six fields, three in Details and three in Currency. The currency code defaults to
    /// UGX, decimal places to 0 and multiples to 1. The last two read from currency.decimalPlaces
    /// and currency.inMultiplesOf rather than from their keys, and the short name is capped at four
    /// characters.
    /// </summary>
    public static IEnumerable<FieldSpec> DetailsAndCurrency() =>
        new[]
        {
            new FieldSpec("Details", "name", "Product Name", FieldKind.Text, Required: true),
            new("Details", "shortName", "Short Name", FieldKind.Text, Required: true, MaxLength: 4),
            new("Details", "description", "Description", FieldKind.Text),
            new("Currency", "currencyCode", "Currency", FieldKind.Text,
                Required: true, Default: "UGX"),
            new("Currency", "digitsAfterDecimal", "Decimal Places", FieldKind.Integer,
                Required: true, Default: 0L, Read: "currency.decimalPlaces"),
            new("Currency", "inMultiplesOf", "Currency In Multiples Of", FieldKind.Integer,
                Default: 1L, Read: "currency.inMultiplesOf"),
        };
}
