/*
 * Reads SACCO loan-product rules and dividend tax-rate bands from the ledger API's JSON, checks
 * entered values against fixed ranges, and builds the dictionaries sent back on save. On the read
 * side, GetAsync returns a JsonElement, and each array item becomes a record. The small helpers at
 * the end fall back to false, null or "" when a property is absent or of another JSON kind. On the
 * write side, RuleBody and TaxRateBody do no range checks of their own, because ValidateRule and
 * ValidateTaxRate hold those. The built body then goes to UpdateSaccoLoanRuleAsync or
 * AddDividendTaxRateAsync.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>A SACCO membership-to-loan rule for one loan product.
/// <see cref="HasRule" /> false means nothing is applied.</summary>
public sealed record SaccoLoanRule(
    long ProductId, string ProductName, bool HasRule, bool RequiresMembership,
    int? MinimumMembershipMonths,
    decimal? SavingsMultiplier, int? MaximumOpenLoans, bool BlockIfInArrears,
    long? SingleBorrowerLimit)
{
    /// <summary>Read out for the appraisal: what is in force here.</summary>
    public string Summary => !HasRule
        ? "Not Applied"
        : string.Join(", ", new List<string?> {
            RequiresMembership ? "Active members" : "Anyone",
            SavingsMultiplier is { } x ? $"{x:0.##}x savings" : null,
            MaximumOpenLoans is { } n ? $"{n} open loans" : null,
            MinimumMembershipMonths is { } m ? $"{m} months" : null,
            BlockIfInArrears ? "no arrears" : null,
            SingleBorrowerLimit is { } l ? $"up to UGX {l:N0}" : null,
        }.Where(s => s is not null).Select(s => s!));
}

/// <summary>One band of the dividend tax-rate history.</summary>
public sealed record DividendTaxRate(string EffectiveFrom, decimal Rate, string Source, string RecordedBy);

/// <summary>A SACCO API.</summary>
public static class SaccoRulesApi
{
    // ─────────────── loan rules ───────────────

    /// <summary>Every loan product and its rule.</summary>
    public static async Task<IReadOnlyList<SaccoLoanRule>> SaccoLoanRulesAsync(this LedgerApi api)
        => Rules(await api.GetAsync("sacco/loan-rules"));

    /// <summary>The list of loan-product rules.</summary>
    internal static IReadOnlyList<SaccoLoanRule> Rules(JsonElement list)
    {
        // A response that is not an array gives an empty list instead of throwing, so callers can
        // show an empty table.
        if (list.ValueKind != JsonValueKind.Array) return new List<SaccoLoanRule>();
        return list.EnumerateArray().Select(r =>
        {
            // productId has no fallback, unlike the other fields: if it is missing or not a
            // number, the whole read throws.
            var id = r.GetProperty("productId").GetInt64();
            var name = S(r, "productName");
            var has = B(r, "hasRule");
            var req = B(r, "requiresMembership");
            var months = I(r, "minimumMembershipMonths");
            // Only a JSON number counts. A null or string value leaves the multiplier null, and
            // Summary then leaves the savings part out.
            decimal? mul = r.TryGetProperty("savingsMultiplier", out var mu) && mu.ValueKind == JsonValueKind.Number
                ? mu.GetDecimal() : null;
            var openL = I(r, "maximumOpenLoans");
            var block = B(r, "blockIfInArrears");
            // The limit is read as a decimal and cast to long, so the fraction is cut off: 1500.75
            // becomes 1500.
            long? limit = r.TryGetProperty("singleBorrowerLimit", out var li) && li.ValueKind == JsonValueKind.Number
                ? (long)li.GetDecimal() : null;
            // The arguments follow the record's positional order. Several of them are bools or
            // nullable ints, so a swap would still compile.
            return new SaccoLoanRule(id, name, has, req, months, mul, openL, block, limit);
        }).ToList();
    }

    /// <summary>Is the entered rule within range? Months from 0 to 120, the
    /// multiple from 0.01 to 100, open loans at least 1, the limit at least 1.</summary>
    public static IReadOnlyList<string> ValidateRule(
        int? months, decimal? multiplier, int? openLoans, long? limit)
    {
        // Every failing check adds its message, so the caller gets all problems at once, and an
        // empty list means the rule passes.
        var error = new List<string>();
        // Null means not set and passes. The bounds are inclusive: 0 and 120 pass, while 121 or -1
        // fail.
        if (months is { } m && (m < 0 || m > 120))
            error.Add("Minimum months of membership is from 0 to 120.");
        if (multiplier is { } mu && (mu < 0.01m || mu > 100m))
            error.Add("The savings multiple is from 0.01 to 100.");
        if (openLoans is { } o && o < 1) error.Add("Maximum open loans is at least 1.");
        if (limit is { } l && l < 1) error.Add("The single-borrower limit is at least UGX 1.");
        return error;
    }

    /// <summary>The loan-product rule to save. Off sends enabled=false.</summary>
    public static Dictionary<string, object?> RuleBody(
        bool enabled, bool requiresMembership, int? months, decimal? multiplier,
        int? openLoans, bool blockIfInArrears, long? limit) => enabled
        ? new Dictionary<string, object?>
        {
            ["requiresMembership"] = requiresMembership,
            ["minimumMembershipMonths"] = months,
            ["savingsMultiplier"] = multiplier,
            ["maximumOpenLoans"] = openLoans,
            ["blockIfInArrears"] = blockIfInArrears,
            ["singleBorrowerLimit"] = limit,
            ["locale"] = "en",
        }
        : new Dictionary<string, object?> { ["enabled"] = false };

    /// <summary>Save a product's rule.</summary>
    public static Task UpdateSaccoLoanRuleAsync(
        this LedgerApi api, long productId, Dictionary<string, object?> body)
        => api.PutAsync($"sacco/loan-rules/{productId}", body);

    // ─────────────── dividend tax-rate schedule ───────────────

    /// <summary>The dividend tax-rate schedule, given in the SACCO policy.</summary>
    public static async Task<IReadOnlyList<DividendTaxRate>> DividendTaxRatesAsync(this LedgerApi api)
    {
        // The tax bands come nested inside the whole policy object, not from an endpoint of their
        // own.
        var p = await api.GetAsync("sacco/policy");
        if (!p.TryGetProperty("dividendTaxRates", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new List<DividendTaxRate>();
        // A missing effectiveFrom gives "" and a non-numeric rate gives 0m, so a 0 rate in the
        // list may also mean the rate was absent.
        return arr.EnumerateArray().Select(r => new DividendTaxRate(
            r.TryGetProperty("effectiveFrom", out var df) ? Display.Date(df) : "",
            r.TryGetProperty("ratePercent", out var rr) && rr.ValueKind == JsonValueKind.Number ? rr.GetDecimal() : 0m,
            S(r, "source"), S(r, "createdBy"))).ToList();
    }

    /// <summary>Why a rate band is not acceptable: the rate from 0 to 100%,
    /// the source given.</summary>
    public static IReadOnlyList<string> ValidateTaxRate(decimal? rate, string? source)
    {
        var error = new List<string>();
        // A null rate fails too, because the property pattern does not match null. Both 0 and 100
        // are accepted.
        if (rate is not { } r || r < 0 || r > 100) error.Add("Enter a rate from 0 to 100%.");
        // The length is measured after trimming, the same way TaxRateBody trims before sending. So
        // 500 characters plus trailing spaces still pass.
        if (string.IsNullOrWhiteSpace(source)) error.Add("Enter the source of the rate (the law or notice).");
        else if (source.Trim().Length > 500) error.Add("The source is at most 500 characters.");
        return error;
    }

    /// <summary>
    /// The date is formatted with the invariant culture, so the year, month and day keep the same
    /// digits and separators under any current culture, and the time of day is dropped.
    /// </summary>
    public static Dictionary<string, object?> TaxRateBody(DateTime effectiveFrom, decimal rate, string source) =>
        new()
        {
            ["effectiveFrom"] = effectiveFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["ratePercent"] = rate,
            ["source"] = source.Trim(),
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };

    /// <summary>Record a new tax-rate band, from an effective date.</summary>
    public static Task AddDividendTaxRateAsync(this LedgerApi api, Dictionary<string, object?> body) =>
        api.PostAsync("sacco/policy/dividend-tax-rates", body);

    // ─────────────── small shared reads ───────────────

    private static bool B(JsonElement e, string n) => e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing, null or non-number values give null.
    /// </summary>
    private static int? I(JsonElement e, string n) =>
        e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt32() : null;

    /// <summary>
    /// S first checks that the element is an object, so a non-object item, or a null or non-string
    /// property, yields "" instead of an exception.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? "" : "";
}
