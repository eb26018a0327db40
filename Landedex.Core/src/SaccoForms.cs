/*
 * Declares the specs for the SACCO's own records as static data: its policy, the mobile app's
 * transfer rules and its officials. Policy and MobileApp are marked Single. Official points at the
 * Officials catalog. Static readonly fields initialise in textual order, so Officials must stay
 * declared above Official, or that Catalog would be null. In each Code field, the number on each
 * Fixed option matches the position of its code in FixedCodes. Choice fields name their option
 * source with an @-prefixed path. Only MobileApp adds a Shape step, which adjusts the body before
 * it is returned.
 */
using System.Text.Json;

namespace Landedex.Core;

/// <summary>The coop's own records.</summary>
public static class SaccoForms
{
    /// <summary>The SACCO's policy settings.</summary>
    public static readonly FormSpec Policy = new(
        Title: "SACCO Policy", "SACCO Policy", UpdatePermission: "UPDATE_SACCOPOLICY",
        Endpoint: "sacco/policy", Single: true,
        Fields:
        [
            new FieldSpec("Membership", "minimumShares", "Minimum Shares To Join",
                          FieldKind.Integer, Required: true),
            new FieldSpec("Membership", "entranceFee", "Entrance Fee (UGX)", FieldKind.Money),
            new FieldSpec("Membership", "minimumMembershipMonths",
                          "Months Before A Member May Borrow", FieldKind.Integer),
            new FieldSpec("Membership", "shareCapNumerator", "Share Cap (Numerator)",
                          FieldKind.Integer, Required: true),
            new FieldSpec("Membership", "shareCapDenominator", "Share Cap (Denominator)",
                          FieldKind.Integer, Required: true),

            new FieldSpec("Savings", "compulsorySavingsProductId",
                          "Compulsory Savings Product", FieldKind.Choice,
                          false, "@savingsproducts"),
            new FieldSpec("Savings", "ordinarySavingsProductId",
                          "Ordinary Savings Product", FieldKind.Choice,
                          false, "@savingsproducts"),
            new FieldSpec("Savings", "regularDepositAmount", "Regular Deposit (UGX)",
                          FieldKind.Money),
            new FieldSpec("Savings", "regularDepositFrequency", "Regular Deposit Frequency",
                          FieldKind.Code, FixedCodes: ["WEEKLY", "MONTHLY"],
                          Fixed: [new Option(0, "Weekly"), new Option(1, "Monthly")]),
            new FieldSpec("Savings", "compulsorySavingsLocked",
                          "Compulsory Savings Cannot Be Withdrawn", FieldKind.Bool),
            new FieldSpec("Savings", "withdrawalNoticeDays",
                          "Withdrawal Notice (Days)", FieldKind.Integer),

            new FieldSpec("Reserves", "statutoryReservePercent",
                          "Statutory Reserve (%)", FieldKind.Decimal),
            new FieldSpec("Reserves", "shareTransferFundPercent",
                          "Share Transfer Fund (%)", FieldKind.Decimal),

            new FieldSpec("Compliance", "largeCashThreshold",
                          "Large Cash Threshold (UGX)", FieldKind.Money),
            new FieldSpec("Compliance", "dormancyMonths",
                          "Months Before An Account Is Dormant", FieldKind.Integer),
            new FieldSpec("Compliance", "unclaimedAdvertiseMonths",
                          "Months Before Unclaimed Balances Are Advertised", FieldKind.Integer),
            new FieldSpec("Compliance", "unclaimedTransferMonths",
                          "Months Before Unclaimed Balances Are Transferred", FieldKind.Integer),
            new FieldSpec("Compliance", "goamlEntityId", "goAML Reporting Entity ID",
                          FieldKind.Text),
            new FieldSpec("Compliance", "crbInstitutionCode", "CRB Institution Code",
                          FieldKind.Text)
        ],
        Catalog: new CatalogSpec("SACCO Policy", "sacco/policy", [], Empty: "None yet."));

    /// <summary>The mobile app's transfer rules.</summary>
    public static readonly FormSpec MobileApp = new(
        Title: "Mobile App Settings", "Mobile App Transfer Rules",
        UpdatePermission: "UPDATE_MOBILEAPPSETTINGS",
        Endpoint: "mobile-app/settings", Single: true,
        Fields:
        [
            new FieldSpec("Transfers", "transfersEnabled",
                          "Customers May Send Money in the App", FieldKind.Bool,
                          Default: true),
            new FieldSpec("Transfers", "transferOtp", "Transfers That Need an SMS Code",
                          FieldKind.Code,
                          FixedCodes: ["ALWAYS", "ABOVE", "NEVER"],
                          Fixed:
                          [
                              new Option(0, "Every Transfer to Others and Cash-out"),
                              new Option(1, "Transfers Above an Amount"),
                              new Option(2, "No Transfers (PIN Only)")
                          ],
                          Required: true, Default: "ALWAYS"),
            new FieldSpec("Transfers", "transferOtpAbove", "SMS Code Above (UGX)",
                          FieldKind.Money, Required: true,
                          When: f => f.TryGetValue("transferOtp", out var v) &&
                                          v is string s && s == "ABOVE"),
            new FieldSpec("Transfers", "dailyTransferLimit", "Daily Limit per Customer (UGX)",
                          FieldKind.Money, Required: true, Default: 1_000_000L)
        ],
        Catalog: new CatalogSpec("Mobile App Settings", "mobile-app/settings", [], Empty: "None yet."),
        Shape: (body, values) =>
        {
            // The threshold only means something when the SMS code rule is ABOVE, so any other
            // rule sends zero in its place rather than a stale amount left from an earlier choice.
            // A missing transferOtp counts as not ABOVE, so the amount is zeroed then too. The
            // field is hidden in that case by its When test, which checks the same key and
            // value, so the form and the body agree on when the amount applies. If this line went,
            // switching from ABOVE to ALWAYS or NEVER would still post the old amount, and
            // whatever reads the settings would see a threshold that no longer applies to the
            // chosen rule.
            if (!values.TryGetValue("transferOtp", out var v) || v as string != "ABOVE")
                body["transferOtpAbove"] = 0L;
            // The same dictionary comes back, and every key except transferOtpAbove is left as it
            // arrived. When transferOtp is ABOVE, nothing is changed, so an amount of 50000
            // already in the body goes out as 50000. When transferOtp is NEVER, that key holds 0
            // by this point.
            return body;
        });

    /// <summary>SACCO officials — board, supervisory committee, other committees, staff.</summary>
    public static readonly CatalogSpec Officials = new(
        "SACCO Officials", "sacco/officials",
        [
            new CatalogColumn("Name", "clientName", CellKind.Text, 2),
            new CatalogColumn("Body", "body", CellKind.Text),
            new CatalogColumn("Position", "position", CellKind.Text, 1.4),
            new CatalogColumn("Term From", "termFrom", CellKind.Date),
            new CatalogColumn("Term To", "termTo", CellKind.Date)
        ],
        Detail: "sacco/officials/{id}",
        Empty: "No officials registered yet.");

    /// <summary>An official — a member or a member of staff, on one of the four bodies.</summary>
    public static readonly FormSpec Official = new(
        Title: "SACCO Official", "SACCO Official",
        Endpoint: "sacco/officials", Single: false,
        Fields:
        [
            new FieldSpec("Official", "clientId", "Member", FieldKind.Choice, true,
                          "@clients?limit=1000&status=ACTIVE"),
            new FieldSpec("Official", "body", "Body", FieldKind.Code,
                          FixedCodes: ["BOARD", "SUPERVISORY_COMMITTEE", "OTHER_COMMITTEE", "STAFF"],
                          Fixed:
                          [
                              new Option(0, "Board"),
                              new Option(1, "Supervisory Committee"),
                              new Option(2, "Other Committee"),
                              new Option(3, "Staff")
                          ],
                          Required: true, Default: "BOARD"),
            new FieldSpec("Official", "position", "Position", FieldKind.Text,
                          MaxLength: 100, Required: true),
            new FieldSpec("Official", "termFrom", "Term From", FieldKind.Date, Required: true),
            new FieldSpec("Official", "termTo", "Term To", FieldKind.Date)
        ],
        Catalog: Officials,
        CreatePermission: "CREATE_SACCOOFFICIAL", UpdatePermission: "UPDATE_SACCOOFFICIAL");
}
