/*
 * Builds the three cards of the Terms screen (Loan Details, Repayment Terms, Interest) from one
 * loan detail payload. AccountDetailAsync fetches `loans/{loanId}` and hands the JSON to Terms,
 * whose local readers return null for a missing or wrongly typed property; Card then drops those
 * fields, so absent data simply vanishes from the card.
 */
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The "Terms" account screen populates from the loan detail payload (`loans/{loanId}`).
/// </summary>
public static class LoanTermsApi
{
    /// <summary>
    /// The loan's terms grouped as Loan Details / Repayment Terms / Interest.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> AccountDetailAsync(this LedgerApi api, long loanId)
        => Terms(await api.GetAsync($"loans/{loanId}"));

    internal static IReadOnlyList<RecordCard> Terms(JsonElement l)
    {
        // Reads the `value` string of an enum-style object property and passes it through
        // Display.TitleCase.
        string? Named(string n)
            => l.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Object
               && v.TryGetProperty("value", out var t) && t.ValueKind == JsonValueKind.String
                ? Display.TitleCase(t.GetString()) : null;
        // Invariant culture, thousands separators, at most two decimals: 1234567.5 gives
        // "1,234,567.5" and 3 gives "3".
        string? Num(string n)
            => l.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDecimal().ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) : null;
        // Only JSON true or false produce Yes or No; null or any other kind hides the row.
        string? Flag(string n)
            => l.TryGetProperty(n, out var v)
                ? v.ValueKind == JsonValueKind.True ? "Yes" : v.ValueKind == JsonValueKind.False ? "No" : null
                : null;
        // Dates live under the nested `timeline` object, and an empty display string counts as
        // missing.
        string? Date(string n)
            => l.TryGetProperty("timeline", out var t) && t.TryGetProperty(n, out var v)
                && Display.Date(v) is { Length: > 0 } d ? d : null;
        string? Str(string n)
            => l.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        var repayEvery = Num("repaymentEvery");
        // With numberOfRepayments 12, repaymentEvery 1 and frequency Months this yields "12 every
        // 1 Months"; Trim removes the stray space left when either end is null.
        var frequency = repayEvery is null ? null
            : $"{Num("numberOfRepayments")} every {repayEvery} {Named("repaymentFrequencyType")}".Trim();
        // With annual 18 and per-period 1.5 this gives "18% per annum (1.5% Per Month)"; with no
        // annual rate the whole row is hidden, even when a per-period rate exists.
        var interest = Num("annualInterestRate") is { } a
            ? $"{a}% per annum" + (Num("interestRatePerPeriod") is { } p ? $" ({p}% {Named("interestRateFrequencyType")})" : "")
            : null;

        // The interest text appears on both the first and third cards, and Interest Free Period
        // falls back to "0", so that row always shows.
        return
        [
            Card("Loan Details",
                ("Interest", interest),
                ("Number of Repayments", Num("numberOfRepayments")),
                ("Submitted On", Date("submittedOnDate")),
                ("Approved On", Date("approvedOnDate")),
                ("Disbursed On", Date("actualDisbursementDate")),
                ("Matures On", Date("expectedMaturityDate"))),
            Card("Repayment Terms",
                ("Repayment Strategy", Str("transactionProcessingStrategyName")),
                ("Repayments", frequency),
                ("Amortization", Named("amortizationType")),
                ("Equal Amortization", Flag("isEqualAmortization")),
                ("Fixed EMI Amount", Num("fixedEmiAmount")),
                ("Variable Installments Allowed", Flag("isVariableInstallmentsAllowed")),
                ("Enable Down Payments", Flag("enableDownPayment")),
                ("Grace on Principal", Num("graceOnPrincipalPayment")),
                ("Grace on Interest", Num("graceOnInterestPayment")),
                ("Arrears Tolerance (UGX)", Num("inArrearsTolerance"))),
            Card("Interest",
                ("Interest", interest),
                ("Interest Type", Named("interestType")),
                ("Interest Calculation Period", Named("interestCalculationPeriodType")),
                ("Interest Free Period", Num("graceOnInterestCharged") ?? "0"),
                ("Allow Partial Interest Calculation", Flag("allowPartialPeriodInterestCalculation")),
                ("Days in Year", Named("daysInYearType")),
                ("Days in Month", Named("daysInMonthType")),
                ("Recalculate Interest", Flag("isInterestRecalculationEnabled"))),
        ];
    }

    /// <summary>
    /// Keeps field order, drops null or whitespace values, and passes 0 as the id of every card.
    /// </summary>
    internal static RecordCard Card(string title, params (string Label, string? Value)[] f)
        => new(title, [], f.Where(x => !string.IsNullOrWhiteSpace(x.Value))
                           .Select(x => KeyValuePair.Create(x.Label, x.Value!)).ToList(), 0);
}
