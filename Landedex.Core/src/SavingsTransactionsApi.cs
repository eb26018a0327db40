/*
 * Reads one savings transaction from the ledger API, parses its JSON into a
 * SavingsTransactionDetail, and posts undo, release-amount and modify commands to the same
 * transaction path. Detail is the only parser. In one pass it pulls out the typed fields the code
 * uses and builds the labelled rows for display. Undo builds its body from a detail, such as one
 * returned by SavingsTransactionAsync, and takes the transaction id from that detail.
 */
namespace Landedex.Core;

/// <summary>
/// Savings transaction actions (API doc section 26): undo, release-amount and modify,
/// alongside the transaction read.
/// </summary>
public static class SavingsTransactionsApi
{
    public static async Task<SavingsTransactionDetail> SavingsTransactionAsync(
        this LedgerApi api, long accountId, long transactionId)
    {
        // The transaction path nests under its account, so both ids are needed, and the returned
        // element goes straight to Detail.
        var t = await api.GetAsync(
            $"savingsaccounts/{accountId}/transactions/{transactionId}", default);
        return Detail(t);
    }

    internal static SavingsTransactionDetail Detail(System.Text.Json.JsonElement t)
    {
        // A missing or non-object transactionType leaves type as a default element. S and Flag
        // test for an object first, so later lookups on it give "" or false instead of throwing.
        var type = t.TryGetProperty("transactionType", out var tt)
            && tt.ValueKind == System.Text.Json.JsonValueKind.Object ? tt : default;
        string typeName = S(type, "value");
        // The amount is rounded to whole units with Math.Round's default to-even rule, so 1234.5
        // becomes 1234 and 1235.5 becomes 1236. A missing or non-number amount gives 0.
        long amount = t.TryGetProperty("amount", out var a)
            && a.ValueKind == System.Text.Json.JsonValueKind.Number
            ? (long)Math.Round(a.GetDecimal()) : 0;
        string currency = t.TryGetProperty("currency", out var c)
            && c.ValueKind == System.Text.Json.JsonValueKind.Object ? S(c, "code") : "";
        // The date arrives as a three-element array read as year, month, day. Any other shape
        // leaves the date null.
        System.DateTime? date = t.TryGetProperty("date", out var d)
            && d.ValueKind == System.Text.Json.JsonValueKind.Array && d.GetArrayLength() == 3
            ? new System.DateTime(d[0].GetInt32(), d[1].GetInt32(), d[2].GetInt32()) : null;
        var paymentDetail = t.TryGetProperty("paymentDetailData", out var pd)
            && pd.ValueKind == System.Text.Json.JsonValueKind.Object ? pd : default;
        // Display rows in a fixed order. Missing values are null or "" and are filtered out before
        // returning, so the null! entries never reach the result. Amount shows the rounded value,
        // while Running Balance formats the unrounded decimal, both with N0.
        var rows = new (string, string)[]
        {
            ("ID", t.TryGetProperty("id", out var id) ? id.GetRawText() : null!),
            ("Transaction Type", typeName),
            ("Transaction Date", t.TryGetProperty("date", out var dd) ? Display.Date(dd) : null!),
            ("Currency", currency),
            ("Amount", amount.ToString("N0")),
            ("Running Balance", t.TryGetProperty("runningBalance", out var rb)
                && rb.ValueKind == System.Text.Json.JsonValueKind.Number
                ? rb.GetDecimal().ToString("N0") : null!),
            ("Payment Type", paymentDetail.ValueKind == System.Text.Json.JsonValueKind.Object
                && paymentDetail.TryGetProperty("paymentType", out var pt) ? S(pt, "name") : null!),
            ("Account Number", S(paymentDetail, "accountNumber")),
            ("Cheque Number", S(paymentDetail, "checkNumber")),
            ("Routing Code", S(paymentDetail, "routingCode")),
            ("Receipt Number", S(paymentDetail, "receiptNumber")),
            ("Bank Number", S(paymentDetail, "bankNumber")),
            ("Note", S(t, "note")),
            ("Status", t.TryGetProperty("reversed", out var r)
                && r.ValueKind == System.Text.Json.JsonValueKind.True ? "Undone" : "Active"),
        };
        // The interest-posted flag counts as true unless interestedPostedAsOn is present and
        // literally false. A missing transaction type id gives 0. The rows keep their order after
        // empty values are dropped.
        return new SavingsTransactionDetail(
            t.TryGetProperty("id", out var tid) ? tid.GetInt64() : 0,
            typeName,
            type.ValueKind == System.Text.Json.JsonValueKind.Object
                && type.TryGetProperty("id", out var tcid) ? tcid.GetInt32() : 0,
            date, amount, currency,
            Flag(t, "reversed"),
            Flag(type, "amountHold"),
            !t.TryGetProperty("interestedPostedAsOn", out var ip)
                || ip.ValueKind != System.Text.Json.JsonValueKind.False,
            rows.Where(x => !string.IsNullOrEmpty(x.Item2))
                .Select(x => System.Collections.Generic.KeyValuePair.Create(x.Item1, x.Item2))
                .ToList());
    }

    /// <summary>
    /// API doc section 26 example: undo takes only the date, amount and locale, the
    /// transaction date being compulsory for savings transactions.
    /// </summary>
    public static Dictionary<string, object> UndoBody(SavingsTransactionDetail t)
    {
        // The amount is always 0, and a detail without a date falls back to today. The date uses
        // the invariant culture so it matches the dateFormat sent with it.
        return new Dictionary<string, object>
        {
            ["transactionDate"] = (t.Date ?? System.DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["transactionAmount"] = 0,
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        };
    }

    /// <summary>
    /// The transaction id comes from the detail, so the detail must belong to the account given.
    /// </summary>
    public static Task UndoSavingsTransactionAsync(
        this LedgerApi api, long accountId, SavingsTransactionDetail t)
        => api.PostAsync(
            $"savingsaccounts/{accountId}/transactions/{t.Id}?command=undo", UndoBody(t), default);

    /// <summary>
    /// Releases the amount a hold transaction placed on the account.
    /// </summary>
    public static Task ReleaseAmountAsync(this LedgerApi api, long accountId, long transactionId)
        => api.PostAsync($"savingsaccounts/{accountId}/transactions/{transactionId}?command=releaseAmount",
            new Dictionary<string, object>(), default);

    /// <summary>
    /// The note is trimmed before sending, and the date is written in the same pattern named by
    /// dateFormat.
    /// </summary>
    public static Task ModifySavingsTransactionAsync(this LedgerApi api, long accountId,
        long transactionId, System.DateTime date, long amount, string note)
        => api.PostAsync($"savingsaccounts/{accountId}/transactions/{transactionId}?command=modify",
            new Dictionary<string, object>
            {
                ["transactionDate"] = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                ["transactionAmount"] = amount,
                ["note"] = note.Trim(),
                ["locale"] = "en",
                ["dateFormat"] = "yyyy-MM-dd",
            }, default);

    /// <summary>
    /// True only for a JSON true literal. A string "true", a missing property or a non-object
    /// element all give false.
    /// </summary>
    private static bool Flag(System.Text.Json.JsonElement e, string n)
        => e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(n, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.True;
    /// <summary>
    /// Returns "" for a missing, non-string or JSON-null value, so callers never get null.
    /// </summary>
    private static string S(System.Text.Json.JsonElement e, string n)
        => e.ValueKind == System.Text.Json.JsonValueKind.Object && e.TryGetProperty(n, out var v)
            && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
}
