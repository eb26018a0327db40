namespace Landedex.Core;

using FS = FieldSpec;

/// <summary>
/// Share product create/update — share counts, price and lock-in/min-active settings with
/// share accounting and charges.
/// </summary>
public static class ShareProductForm
{
    /// <summary>
    /// Fields are the shared details and currency steps followed by the share terms, settings,
    /// charges and accounting, in that order, and the form shows them in list order. Each Read
    /// names the key the existing product's data uses for the value, which can differ from the
    /// field key, for example "lockPeriodTypeEnum" for "lockinPeriodFrequencyType". The keys are
    /// kept exactly as they are because they must match that data. Choice fields that carry
    /// Options take their options from the named option list rather than from a Fixed array.
    /// </summary>
    public static readonly FormSpec Spec = new(
        Title: "Share Product",
        Entity: "Share Product",
        Endpoint: "products/share",
        Fields: CommonSteps.DetailsAndCurrency()
            .Concat(new[]
            {
                new FS("Terms", "totalShares", "Total Number Of Shares", FieldKind.Integer, Required: true),
                new FS("Terms", "sharesIssued", "Shares To Be Issued", FieldKind.Integer, Required: true,
                    Read: "totalSharesIssued"),
                new FS("Terms", "unitPrice", "Nominal Price", FieldKind.Money, Required: true),
                new FS("Terms", "shareCapital", "Capital Value", FieldKind.Money, Required: false),
                new FS("Settings", "minimumShares", "Shares Per Customer (Minimum)", FieldKind.Integer,
                    Required: false),
                new FS("Settings", "nominalShares", "Shares Per Customer (Default)", FieldKind.Integer,
                    Required: true),
                new FS("Settings", "maximumShares", "Shares Per Customer (Maximum)", FieldKind.Integer,
                    Required: false),
                new FS("Settings", "minimumActivePeriodForDividends", "Minimum Active Period For Dividends",
                    FieldKind.Integer, Required: false),
                new FS("Settings", "minimumactiveperiodFrequencyType", "Active Period Unit", FieldKind.Choice,
                    Required: false, Options: "minimumActivePeriodFrequencyTypeOptions",
                    Read: "minimumActivePeriodForDividendsType"),
                new FS("Settings", "lockinPeriodFrequency", "Lock-in Period", FieldKind.Integer, Required: false),
                new FS("Settings", "lockinPeriodFrequencyType", "Lock-in Period Unit", FieldKind.Choice,
                    Required: false, Options: "lockinPeriodFrequencyTypeOptions",
                    Read: "lockPeriodTypeEnum"),
                new FS("Settings", "allowDividendCalculationForInactiveClients",
                    "Allow Dividends For Inactive Customers", FieldKind.Bool, Required: false),
                new FS("Charges", "chargesSelected", "Charges", FieldKind.Charges, Required: false,
                    Read: "charges"),
                new FS("Accounting", "accountingRule", "Accounting", FieldKind.Choice, Required: true,
                    Default: 1L,
                    Fixed: new Option[] { new(1, "None"), new(2, "Cash") }),
                new FS("Accounting", "shareReferenceId", "Share Reference", FieldKind.Account, Required: true,
                    Options: "asset",
                    When: Cash,
                    Read: "accountingMappings.shareReferenceId"),
                new FS("Accounting", "shareSuspenseId", "Share Suspense Control", FieldKind.Account,
                    Required: true, Options: "liability",
                    When: Cash,
                    Read: "accountingMappings.shareSuspenseId"),
                new FS("Accounting", "shareEquityId", "Equity", FieldKind.Account, Required: true,
                    Options: "equity",
                    When: Cash,
                    Read: "accountingMappings.shareEquityId"),
                new FS("Accounting", "incomeFromFeeAccountId", "Income From Fees", FieldKind.Account,
                    Required: true, Options: "income",
                    When: Cash,
                    Read: "accountingMappings.incomeFromFeeAccountId"),
            })
            .ToList(),
        Catalog: ProductCatalog.ShareProducts,
        CreatePermission: "CREATE_SHAREPRODUCT",
        UpdatePermission: "UPDATE_SHAREPRODUCT",
        Locale: true);

    /// <summary>
    /// The four ledger account fields are visible only when the accounting rule is Cash (option 2).
    /// Their Required flag applies only while this returns true, so choosing None (1, the initial
    /// value) never asks for accounts. Changing the option numbers in the accounting choice without
    /// changing this comparison would hide the accounts for Cash.
    /// </summary>
    private static bool Cash(FormValues v) => v.Id("accountingRule") == 2;
}
