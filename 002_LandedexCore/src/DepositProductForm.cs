namespace Landedex.Core;

using Landedex.Core.Net;

// Fixed / recurring deposit products. The two products share every field;
// the recurring product adds isMandatoryDeposit /
// adjustAdvanceTowardsFuturePayments / allowWithdrawal to its settings.
public static class DepositProductForms
{
    private static bool CashOrAccrual(FormValues v) =>
        v.Id("accountingRule") is 2L or 3L;

    private static bool Accrual(FormValues v) => v.Id("accountingRule") == 3L;

    private static FieldSpec Account(string key, string label, string type,
        string read, Func<FormValues, bool>? when = null) =>
        new("Accounting", key, label, FieldKind.Account, required: true,
            optionsKey: type, when: when ?? CashOrAccrual, readKey: "accountingMappings." + read);

    /// <summary>
    /// Builds the field list for either deposit product. The method is lazy, so each FormSpec below
    /// materialises it once with ToList. The only difference between the two products is the three
    /// recurring settings. Unlike the savings form, the deposit forms have no overdraft, dormancy,
    /// escheat or write-off fields.
    /// </summary>
    private static IEnumerable<FieldSpec> Fields(bool recurring)
    {
        // Details and currency come from CommonSteps so both deposit forms keep the same keys,
        // defaults and read keys. These match the savings form's copies, which are written out
        // separately, so a change here does not reach the savings form.
        foreach (var field in CommonSteps.DetailsAndCurrency())
            yield return field;

        // ---- input_terms_common
        yield return new("Terms", "minDepositAmount", "Minimum Deposit Amount", FieldKind.Money);
        // Only the default amount is required. The minimum and maximum may stay empty, and nothing
        // in this list checks that they bracket the default.
        yield return new("Terms", "depositAmount", "Default Deposit Amount",
            FieldKind.Money, required: true);
        yield return new("Terms", "maxDepositAmount", "Maximum Deposit Amount", FieldKind.Money);
        yield return new("Terms", "interestCompoundingPeriodType", "Interest Compounding Period",
            FieldKind.Choice, required: true, optionsKey: "interestCompoundingPeriodTypeOptions");
        yield return new("Terms", "interestPostingPeriodType", "Interest Posting Period",
            FieldKind.Choice, required: true, optionsKey: "interestPostingPeriodTypeOptions");
        yield return new("Terms", "interestCalculationType", "Interest Calculated Using",
            FieldKind.Choice, required: true, optionsKey: "interestCalculationTypeOptions");
        yield return new("Terms", "interestCalculationDaysInYearType", "Days In Year",
            FieldKind.Choice, required: true, optionsKey: "interestCalculationDaysInYearTypeOptions");

        // ---- input_settings_base
        if (recurring)
        {
            // These three show only on the recurring product. They are placed before the period
            // fields so both products keep the same order for everything else.
            yield return new("Settings", "isMandatoryDeposit", "Is Mandatory Deposit", FieldKind.Bool);
            yield return new("Settings", "adjustAdvanceTowardsFuturePayments",
                "Adjust Advance Payments Toward Future Installments", FieldKind.Bool);
            yield return new("Settings", "allowWithdrawal", "Allow Withdrawals", FieldKind.Bool);
        }

        // ---- input_period
        yield return new("Settings", "lockinPeriodFrequency", "Lock-in Period",
            FieldKind.Integer);
        yield return new("Settings", "lockinPeriodFrequencyType", "Lock-in Period Unit",
            FieldKind.Choice, optionsKey: "lockinPeriodFrequencyTypeOptions");
        yield return new("Settings", "minDepositTerm", "Minimum Deposit Term",
            FieldKind.Integer, required: true);
        // The form posts the unit under an Id key, but an existing product is read back from the
        // plain type key given as readKey. The same pattern applies to the other term units and to
        // the penal-interest type.
        yield return new("Settings", "minDepositTermTypeId", "Minimum Term Unit",
            FieldKind.Choice, required: true, optionsKey: "periodFrequencyTypeOptions",
            readKey: "minDepositTermType");
        yield return new("Settings", "maxDepositTerm", "Maximum Deposit Term", FieldKind.Integer);
        yield return new("Settings", "maxDepositTermTypeId", "Maximum Term Unit",
            FieldKind.Choice, optionsKey: "periodFrequencyTypeOptions",
            readKey: "maxDepositTermType");
        yield return new("Settings", "inMultiplesOfDepositTerm", "In Multiples Of Term",
            FieldKind.Integer);
        yield return new("Settings", "inMultiplesOfDepositTermTypeId", "In Multiples Unit",
            FieldKind.Choice, optionsKey: "periodFrequencyTypeOptions",
            readKey: "inMultiplesOfDepositTermType");

        // ---- input_settings
        yield return new("Settings", "preClosurePenalApplicable",
            "Apply Penal Interest On Pre-closure", FieldKind.Bool);
        // Both penal fields are required only while pre-closure penalty is switched on. While it
        // is off they are hidden and not demanded.
        yield return new("Settings", "preClosurePenalInterest", "Penal Interest (%)",
            FieldKind.Decimal, required: true, when: v => v.Is("preClosurePenalApplicable"));
        yield return new("Settings", "preClosurePenalInterestOnTypeId", "Penal Interest On",
            FieldKind.Choice, required: true, optionsKey: "preClosurePenalInterestOnTypeOptions",
            when: v => v.Is("preClosurePenalApplicable"), readKey: "preClosurePenalInterestOnType");
        yield return new("Settings", "withHoldTax", "Withhold Tax", FieldKind.Bool);
        // The tax group is required only while withholding is on. The loaded product supplies it
        // under "taxGroup" rather than "taxGroupId".
        yield return new("Settings", "taxGroupId", "Tax Group", FieldKind.Choice,
            required: true, optionsKey: "taxGroupOptions",
            when: v => v.Is("withHoldTax"), readKey: "taxGroup");

        // ---- input_charges
        yield return new("Charges", "charges", "Charges", FieldKind.Charges);

        // ---- input_accounting
        yield return new("Accounting", "accountingRule", "Accounting", FieldKind.Choice,
            required: true, optionsKey: "accountingRuleOptions", defaultValue: 1L);
        // The mappings reuse the savings form's rules: cash or accrual shows most accounts, and
        // accrual alone adds the receivable and payable accounts.
        yield return Account("savingsReferenceAccountId", "Savings Reference", "asset",
            "savingsReferenceAccount");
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
    /// Both deposit specs are built once, when the class is first used, and share the same
    /// conditions and helpers. They differ in resource, catalog, permissions and the recurring
    /// flag.
    /// </summary>
    public static readonly FormSpec FixedDeposit = new(
        Title: "Fixed Deposit Product",
        CreateHeader: "Fixed Deposit Product",
        Resource: "fixeddepositproducts",
        Fields: Fields(recurring: false).ToList(),
        Catalog: ProductCatalog.FixedDepositProducts,
        CreatePermission: "CREATE_FIXEDDEPOSITPRODUCT",
        UpdatePermission: "UPDATE_FIXEDDEPOSITPRODUCT");

    public static readonly FormSpec RecurringDeposit = new(
        Title: "Recurring Deposit Product",
        CreateHeader: "Recurring Deposit Product",
        Resource: "recurringdepositproducts",
        Fields: Fields(recurring: true).ToList(),
        Catalog: ProductCatalog.RecurringDepositProducts,
        CreatePermission: "CREATE_RECURRINGDEPOSITPRODUCT",
        UpdatePermission: "UPDATE_RECURRINGDEPOSITPRODUCT");
}

// The details and currency fields shared by the deposit products.
internal static class CommonSteps
{
    /// <summary>
    /// Returns a new array on each call, so callers never share one instance. The field order here
    /// fixes the order of the first two steps on both deposit forms.
    /// </summary>
    public static IEnumerable<FieldSpec> DetailsAndCurrency() =>
        new[]
        {
            new FieldSpec("Details", "name", "Product Name", FieldKind.Text, required: true),
            new("Details", "shortName", "Short Name", FieldKind.Text, required: true, maxLength: 4),
            new("Details", "description", "Description", FieldKind.Text),
            new("Currency", "currencyCode", "Currency", FieldKind.Text,
                required: true, defaultValue: "UGX"),
            new("Currency", "digitsAfterDecimal", "Decimal Places", FieldKind.Integer,
                required: true, defaultValue: 0L, readKey: "currency.decimalPlaces"),
            new("Currency", "inMultiplesOf", "Currency In Multiples Of", FieldKind.Integer,
                defaultValue: 1L, readKey: "currency.inMultiplesOf"),
        };
}
