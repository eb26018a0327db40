using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Reads for the remaining loan account tabs. Each returns <see cref="RecordCard"/>s so the screen
/// renders them exactly as it does every other ledger tab; there is deliberately no bespoke
/// per-tab model.
/// </summary>
public static class LoanTabsApi
{
    // ---------- reschedule (`rescheduleloans?loanId=`)

    /// <summary>
    /// Reschedule requests for a loan; the collection is filtered by `loanId`.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> ReschedulesAsync(this LedgerApi api, long loanId)
        => Reschedules(await api.GetAsync($"rescheduleloans?loanId={loanId}"));

    /// <summary>
    /// Every record yields a card even when fields are absent; the id falls back to 0 and the badge
    /// to an empty string, so a malformed record still appears rather than being dropped.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Reschedules(JsonElement list) => Items(list)
        .Select(r =>
        {
            // A missing or non-object status collapses to default, which every later read of s
            // treats as empty instead of throwing.
            var s = r.TryGetProperty("statusEnum", out var v) && v.ValueKind == JsonValueKind.Object
                ? v : default;
            // The pending flag outranks the status value, and IsPending matches this exact badge
            // text, so the two strings must change together.
            var pending = s.ValueKind == JsonValueKind.Object
                && s.TryGetProperty("pendingApproval", out var p) && p.ValueKind == JsonValueKind.True;
            return new RecordCard(
                $"Reschedule {N(r, "id")}",
                [pending ? "Pending Approval" : Str(s, "value")],
                Fields(
                    ("From Date", r.TryGetProperty("rescheduleFromDate", out var d) ? Display.Date(d) : null),
                    ("Reason", r.TryGetProperty("rescheduleReasonCodeValue", out var rr) ? Str(rr, "name") : null)),
                N(r, "id"));
        })
        .ToList();

    /// <summary>Whether a reschedule record is awaiting an approve-or-reject decision.</summary>
    public static bool IsPending(RecordCard card) => card.Badges.Contains("Pending Approval");

    /// <summary>
    /// Approves or rejects a reschedule through `/{id}?command=approve|reject`, dated today.
    /// </summary>
    public static Task RescheduleCommandAsync(this LedgerApi api, long rescheduleId, bool approve, DateTime today)
        => api.PostAsync(
            $"rescheduleloans/{rescheduleId}?command={(approve ? "approve" : "reject")}",
            new Dictionary<string, object?>
            {
                [approve ? "approvedOnDate" : "rejectedOnDate"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["dateFormat"] = "yyyy-MM-dd",
                ["locale"] = "en",
            });

    // ---------- overdue charges and interest rates (both ride on loan detail)

    /// <summary>
    /// Overdue charges and interest-rate periods, both lifted straight off
    /// `loans/{loanId}?associations=all` — no second request.
    /// </summary>
    public static async Task<(IReadOnlyList<RecordCard> Overdue, IReadOnlyList<RecordCard> Rates)> OverdueAndRatesAsync(
        this LedgerApi api, long loanId)
    {
        // The exclude list trims the payload; overdue charges and rate periods still arrive under
        // associations=all.
        var loan = await api.GetAsync($"loans/{loanId}?associations=all&exclude=guarantors,futureSchedule");
        // The card key is the position in the array, so keys stay unique only within this one
        // response.
        var overdue = Items(loan, "overdueCharges")
            .Select((c, i) => new RecordCard(
                Str(c, "name"),
                [],
                Fields(
                    ("Type", c.TryGetProperty("chargeCalculationType", out var ct) ? Str(ct, "value") : null),
                    ("Amount", Money(c, "amount")),
                    ("Collected On", c.TryGetProperty("chargeTimeType", out var tt) ? Str(tt, "value") : null)),
                i))
            .ToList();
        // With no fromDate the title falls back to a 1-based index; the second period without a
        // date reads "Period 2".
        var rates = Items(loan, "interestRatesPeriods")
            .Select((r, i) => new RecordCard(
                r.TryGetProperty("fromDate", out var d) ? $"From {Display.Date(d)}" : $"Period {i + 1}",
                [],
                Fields(("Interest Rate", r.TryGetProperty("effectiveInterestRate", out var e)
                    && e.ValueKind == JsonValueKind.Number ? $"{e.GetDecimal():0.##}%" : null)),
                i))
            .ToList();
        // Either list is empty when its property is absent, since Items yields nothing for a
        // missing name.
        return (overdue, rates);
    }

    // ---------- capitalized income / deferred income (`loans/{loanId}/deferredincome`)

    /// <summary>
    /// `capitalizedIncomeData` from the deferred-income call, read into ledger cards.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> DeferredIncomeAsync(this LedgerApi api, long loanId)
        => Items(await api.GetAsync($"loans/{loanId}/deferredincome"), "capitalizedIncomeData")
            .Select((c, i) => new RecordCard(
                $"Capitalized Income {i + 1}",
                [],
                Fields(
                    ("Amount (UGX)", Money(c, "amount")),
                    ("Amortized (UGX)", Money(c, "amortizedAmount")),
                    ("Unrecognized (UGX)", Money(c, "unrecognizedAmount")),
                    ("Adjustment (UGX)", Money(c, "amountAdjustment"))),
                i))
            .ToList();

    // ---------- buy-down fees (`loans/{loanId}/buydown-fees`)

    /// <summary>
    /// Buy-down fees ride on `buydown-fees`, not the generic charges endpoint.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> BuyDownFeesAsync(this LedgerApi api, long loanId)
        => Items(await api.GetAsync($"loans/{loanId}/buydown-fees"))
            .Select((b, i) => new RecordCard(
                b.TryGetProperty("buyDownFeeDate", out var d) ? Display.Date(d) : $"Fee {i + 1}",
                [],
                Fields(
                    ("Amount (UGX)", Money(b, "buyDownFeeAmount")),
                    ("Amortized (UGX)", Money(b, "amortizedAmount")),
                    ("Not Yet Amortized (UGX)", Money(b, "notYetAmortizedAmount")),
                    ("Adjusted (UGX)", Money(b, "adjustedAmount")),
                    ("Charged Off (UGX)", Money(b, "chargedOffAmount"))),
                i))
            .ToList();

    // ---------- external asset transfers (`external-asset-owners/transfers?loanId=`)

    /// <summary>
    /// Asset transfers recorded against the loan. Everything read is the shared
    /// <see cref="AssetTransfer"/> model, so the amounts and status are already decoded
    /// and the Investors screen and this tab cannot disagree about a transfer.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> AssetTransfersAsync(this LedgerApi api, long loanId)
        => Items(await api.GetAsync($"external-asset-owners/transfers?loanId={loanId}"), "content")
            .Select(InvestorsApi.Transfer)
            .Select((t, i) => new RecordCard(
                $"Owner {t.OwnerExternalId}",
                [InvestorsApi.StatusLabel(t.Status)],
                new[]
                {
                    KeyValuePair.Create("Transfer External ID", t.TransferExternalId),
                    KeyValuePair.Create("Effective From", t.EffectiveFrom),
                    KeyValuePair.Create("Settlement Date", t.SettlementDate),
                }.Where(x => x.Value.Length > 0)
                 .Concat(t.Amounts)
                 .ToList(),
                t.TransferId))
            .ToList();

    // ---------- shared JSON reading

    // Fineract returns a bare array for some of these and an envelope for others; accept both.
    static IEnumerable<JsonElement> Items(JsonElement e, string? name = null)
    {
        // With a name, a non-object response or an absent property becomes default and yields no
        // items; without a name the response itself is read.
        var a = name is not null
            ? e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default
            : e;
        // A paged envelope is unwrapped one level, so {"pageItems":[...]} and a bare array read
        // the same.
        if (a.ValueKind == JsonValueKind.Object && a.TryGetProperty("pageItems", out var p)) a = p;
        // Anything other than an array, including null or default, yields an empty sequence rather
        // than throwing.
        return a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : [];
    }

    /// <summary>
    /// Entries with null or empty values are dropped, so a card shows only the labels that had
    /// data, in the order given.
    /// </summary>
    static IReadOnlyList<KeyValuePair<string, string>> Fields(params (string Name, string? Value)[] f)
        => f.Where(x => !string.IsNullOrEmpty(x.Value)).Select(x => KeyValuePair.Create(x.Name, x.Value!)).ToList();

    /// <summary>
    /// Amounts are rounded to whole units with group separators under the current culture; 1234.56
    /// shows as "1,235" in en-US. A non-numeric value shows nothing.
    /// </summary>
    static string? Money(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal().ToString("N0") : null;

    /// <summary>
    /// Returns 0 when the id is missing or not a number, so several such records would share key 0
    /// and title "Reschedule 0". GetInt64 throws on a fractional number.
    /// </summary>
    static long N(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Safe on default or non-object elements, which is why callers may pass the default from a
    /// missing status.
    /// </summary>
    static string Str(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
