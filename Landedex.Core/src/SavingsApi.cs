/*
 * Wraps a LedgerApi with savings-account calls: a paged search that runs a report and its count
 * report at the same time, an export of that same report, a detail read that maps an account and
 * its transactions into display records, and the posting of a transaction. Search, count and
 * export all build their filters through Query, so they send the same parameters. Amounts pass
 * through Ugx, which rounds to whole units and groups thousands with the invariant culture. The
 * JSON helpers Flag, Str and Text answer false, null or "" for absent properties or values of the
 * wrong kind, instead of throwing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Savings accounts: search, account details and posting transactions, in one place.</summary>
public static class SavingsApi
{
    /// <summary>
    /// The trailing "?" lets the query string be appended directly, and spaces in the report name
    /// are already percent-encoded.
    /// </summary>
    private const string SavingsReport = "runreports/Savings%20Accounts%20Search?";
    private const string SavingsCount = "runreports/Savings%20Accounts%20Search%20Count?";
    /// <summary>
    /// The count and export requests send this as maxResults with offset 0, in place of the page
    /// size.
    /// </summary>
    private const int CountCap = 5000;

    /// <summary>Runs the search report and its count together.</summary>
    public static async Task<SavingsPage> SearchSavingsAsync(this LedgerApi api, SavingsFilters f,
        int page, int pageSize, CancellationToken ct = default)
    {
        // The page number is zero-based: page 2 with pageSize 50 sends R_offsetRows=100. Both
        // requests start before either is awaited, so they run at the same time.
        var rows = api.GetAsync(SavingsReport + Query(f, pageSize, page * pageSize), ct);
        var count = api.GetAsync(SavingsCount + Query(f, CountCap, 0), ct);
        // Once WhenAll has completed, reading .Result on each task does not block; if either
        // request fails, WhenAll throws and no page is returned.
        await Task.WhenAll(rows, count);

        // Only the first count row is used. A missing, unparseable or empty result gives a total
        // of 0, and a quoted "42" parses just as a bare 42 does.
        var total = ClientsApi.Table(count.Result)
            .Select(r => r.TryGetValue("total_count", out var n) && long.TryParse(n.ToString(), out var t) ? t : 0L)
            .FirstOrDefault();
        return new SavingsPage(ClientsApi.Table(rows.Result).Select(ToRow).ToList(), total);
    }

    /// <summary>The savings report as the desktop's "Export as Excel" returns it, or its PDF rendition.</summary>
    public static Task<byte[]> ExportSavingsAsync(this LedgerApi api, SavingsFilters f, bool pdf,
        CancellationToken ct = default)
        => api.DownloadAsync(SavingsReport + (pdf ? "exportPDF" : "exportExcel") + "=true&" + Query(f, CountCap, 0), ct);

    /// <summary>
    /// The query string the desktop's savings search sends, in the desktop's own order.
    /// One shared shaper, so the report, its count and its export never disagree.
    /// </summary>
    internal static string Query(SavingsFilters f, int maxResults, int offset)
    {
        // Only the client name and the account number are trimmed and escaped, so " Ann & Co " is
        // sent as R_clientName=Ann%20%26%20Co; the other values are interpolated as they are.
        const char sep = '&';
        var parts = new[]
        {
            $"R_officeId={f.OfficeId}",
            $"R_status={f.Status}",
            $"R_clientName={Uri.EscapeDataString(f.ClientName.Trim())}",
            $"R_accountNo={Uri.EscapeDataString(f.AccountNo.Trim())}",
            $"R_minBalance={f.MinBalance}",
            $"R_maxBalance={f.MaxBalance}",
            $"R_fromDate={f.FromDate}",
            $"R_toDate={f.ToDate}",
            $"R_accountFor={f.AccountFor}",
            $"R_maxResults={maxResults}",
            $"R_offsetRows={offset}",
        };
        // There is no leading "?" because each report constant already ends in one, and the export
        // inserts its own flag followed by "&" before this string.
        return string.Join(sep, parts);
    }

    /// <summary>One report row, the centre column written as shown.</summary>
    internal static SavingsRow ToRow(Dictionary<string, JsonElement> r) => new(
        long.TryParse(Text(r, "savings_account_id"), out var id) ? id : 0,
        Text(r, "account_no"),
        Text(r, "client_name"),
        Text(r, "office_name"),
        Text(r, "product_name"),
        Text(r, "status"),
        Ugx(r.GetValueOrDefault("account_balance")),
        r.TryGetValue("submitted_date", out var d) ? Display.Date(d) : "");

    // --------------------------------------------------------- account details

    /// <summary>One account with its transactions; the grid shows every row, posted and reversed.</summary>
    public static async Task<SavingsAccount> SavingsAccountAsync(this LedgerApi api, long id, CancellationToken ct = default)
        => Read(id, await api.GetAsync($"savingsaccounts/{id}?associations=all", ct));

    internal static SavingsAccount Read(long id, JsonElement a)
    {
        // When there is no summary, a default JsonElement of kind Undefined stands in, which is
        // why the balance lookups below first check for Object and otherwise yield "".
        var summary = a.TryGetProperty("summary", out var s) ? s : default;

        // Transactions that are missing or are not an array give an empty list. Each transaction
        // must carry a numeric "id", or GetProperty throws.
        var rows = a.TryGetProperty("transactions", out var txs) && txs.ValueKind == JsonValueKind.Array
            ? txs.EnumerateArray().Select(x =>
            {
                var type = x.TryGetProperty("transactionType", out var t) ? t : default;
                // Deposits, interest postings and dividend payouts count as money in; every other
                // type, withdrawals included, counts as money out.
                var dep = Flag(type, "deposit") || Flag(type, "interestPosting") || Flag(type, "dividendPayout");
                // Ugx rounds half to even, so an amount of 1234.5 shows as "1,234" and 1235.5
                // shows as "1,236".
                var amount = Ugx(x.TryGetProperty("amount", out var m) ? m : null);
                // The amount fills exactly one of the two amount slots: a deposit of 150000
                // becomes ("", "150,000"), and a withdrawal of the same amount becomes ("150,000",
                // "").
                return new SavingsTransaction(
                    x.GetProperty("id").GetInt64(),
                    x.TryGetProperty("date", out var d) ? Display.Date(d) : "",
                    Str(type, "value") ?? "",
                    dep ? "" : amount,
                    dep ? amount : "",
                    Ugx(x.TryGetProperty("runningBalance", out var b) ? b : null),
                    Flag(x, "reversed"));
            }).ToList()
            : [];

        // The owner name falls back from clientName to groupName and may end up null. The client
        // id is set only when it is a number, and the stage defaults to Other when there is no
        // status.
        return new SavingsAccount(
            id,
            Str(a, "accountNo") ?? "",
            Str(a, "savingsProductName") ?? "",
            a.TryGetProperty("status", out var status) ? Str(status, "value") ?? "" : "",
            Str(a, "clientName") ?? Str(a, "groupName"),
            a.TryGetProperty("clientId", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : null,
            Ugx(summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("accountBalance", out var bal) ? bal : null),
            Ugx(summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("availableBalance", out var avail) ? avail : null),
            rows,
            a.TryGetProperty("status", out var stage) ? SavingsOps.StageOf(stage) : SavingsStage.Other);
    }

    // ------------------------------------------------------------------ post

    /// <summary>One transaction body; the payment method and the note are each optional.</summary>
    internal static Dictionary<string, object?> TransactionBody(string date, long amount, long? paymentTypeId, string note)
    {
        // The dateFormat and locale entries tell the server how to read transactionDate, so the
        // date passed in should be in yyyy-MM-dd form.
        var body = new Dictionary<string, object?>
        {
            ["transactionDate"] = date,
            ["transactionAmount"] = amount,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        // Optional keys are left out altogether rather than sent as null.
        if (paymentTypeId is not null) body["paymentTypeId"] = paymentTypeId;
        // The note is trimmed, and a note made only of whitespace is left out.
        if (note.Trim().Length > 0) body["note"] = note.Trim();
        return body;
    }

    /// <summary>Posts a deposit or a withdrawal; the command rides the URL.</summary>
    public static Task TransactAsync(this LedgerApi api, long accountId, string command,
        string date, long amount, long? paymentTypeId, string note)
        => api.PostAsync($"savingsaccounts/{accountId}/transactions?command={command}",
            TransactionBody(date, amount, paymentTypeId, note));

    // ------------------------------------------------------------- formatting

    /// <summary>Whole currency units for display; shillings carry no decimal places.</summary>
    internal static string Ugx(JsonElement? value)
        => value is { ValueKind: JsonValueKind.Number } v
            ? Math.Round(v.GetDecimal()).ToString("N0", CultureInfo.InvariantCulture)
            : "";

    /// <summary>
    /// Only a JSON true counts: the string "true" or the number 1 gives false.
    /// </summary>
    private static bool Flag(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string values, numbers included, give null, so callers can use ?? to fall back.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Numbers keep their raw JSON text, so 1200.50 stays "1200.50" and a numeric
    /// savings_account_id still parses in ToRow.
    /// </summary>
    private static string Text(Dictionary<string, JsonElement> row, string name)
        => row.TryGetValue(name, out var v) ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" } : "";

    // --- vocabulary ---

    /// <summary>The account statuses the search's drop-down offers, in its order. -1 means "All".</summary>
    public static readonly IReadOnlyList<Option> Statuses =
    [
        new(-1, "All"),
        new(100, "Submitted and pending approval"),
        new(200, "Approved"), new(300, "Active"),
        new(303, "Transfer in progress"), new(304, "Transfer on hold"),
        new(400, "Withdrawn by applicant"), new(500, "Rejected"), new(600, "Closed"),
    ];

    /// <summary>The account-owner choices the search offers.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> AccountFor =
        [("ALL", "All"), ("INDIVIDUAL", "Individual"), ("JOINT", "Joint"), ("GROUP", "Group")];
}
