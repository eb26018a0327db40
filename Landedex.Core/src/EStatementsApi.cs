using System.Linq;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// E-Statement Dispatches — the stored report the operator runs each month,
/// and whose unsent rows they requeue.
/// </summary>
public sealed record StatementDispatch(
    long DispatchId, long ClientId, string Client, string AccountNo,
    string Product, string Month, string Email, string Status, string Attempts, string Reason)
{
    /// <summary>
    /// Whether the engine's requeue accepts this row's status.
    /// </summary>
    public bool CanRequeue => EStatementsApi.Requeueable.Contains(Status);
}

/// <summary>
/// The paging helpers take the year and month as given; DaysInMonth throws for a month outside
/// 1–12.
/// </summary>
public static class EStatementsApi
{
    /// <summary>
    /// The count query uses this name with " Count" appended, so a rename has to change both
    /// reports.
    /// </summary>
    public const string Report = "E-Statement Dispatches Search";

    /// <summary>
    /// The status options, in dropdown order.
    /// </summary>
    public static readonly IReadOnlyList<string> Statuses = new[]
    {
        "Waiting", "Preparing", "Sending", "Sent",
        "Failed – Will Retry", "Email Bounced", "Unsubscribed",
        "Not Sent (After the 5th)",
    };

    /// <summary>The statuses the engine's requeue will accept.</summary>
    public static readonly IReadOnlyList<string> Requeueable = new[]
    {
        "Failed – Will Retry", "Not Sent (After the 5th)",
    };

    /// <summary>
    /// The report's inputs — the month's first and last day as ISO dates,
    /// then the filters.
    /// </summary>
    public static Dictionary<string, string> Params(int year, int month, long officeId, string clientName, string status) =>
        new()
        {
            ["R_startDate"] = $"{year:D4}-{month:D2}-01",
            ["R_endDate"] = $"{year:D4}-{month:D2}-{DateTime.DaysInMonth(year, month):D2}",
            ["R_officeId"] = officeId.ToString(),
            ["R_clientName"] = clientName.Trim(),
            ["R_status"] = status,
        };

    /// <summary>
    /// Only the values are escaped; the keys are the fixed R_ names and go in as they stand.
    /// Example: page 2 with a pageSize of 50 sends R_maxResults=50&amp;R_offsetRows=100.
    /// </summary>
    private static string Query(IReadOnlyDictionary<string, string> values, int max, int offset) =>
        string.Join("&", values
            .Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}")
            .Append($"R_maxResults={max}")
            .Append($"R_offsetRows={offset}"));

    /// <summary>
    /// The tab's table: one page of rows, and the count report's total
    /// alongside (queried with a cap of 5000).
    /// </summary>
    public static async Task<(IReadOnlyList<StatementDispatch> Rows, long Total)> DispatchesAsync(
        this LedgerApi api, Dictionary<string, string> values, int page, int pageSize)
    {
        // Both reports start before either is awaited, so the page and its total load in parallel;
        // Task.WhenAll rethrows if either fails, and no partial result is returned.
        var rows = api.GetAsync($"runreports/{Uri.EscapeDataString(Report)}?{Query(values, pageSize, page * pageSize)}");
        var count = api.GetAsync($"runreports/{Uri.EscapeDataString(Report + " Count")}?{Query(values, 5000, 0)}");
        await Task.WhenAll(rows, count);

        // The total is the first row's total_count; with no rows, or a value that is missing or
        // does not parse, it falls back to 0. Example: a count row of {"total_count": "137"} gives
        // 137.
        var total = ClientsApi.Table(count.Result)
            .Select(r => r.TryGetValue("total_count", out var v) && long.TryParse(v.ToString(), out var n) ? n : 0L)
            .FirstOrDefault();
        return (ClientsApi.Table(rows.Result).Select(Row).ToList(), total);
    }

    internal static StatementDispatch Row(Dictionary<string, JsonElement> r)
    {
        // Report cells may arrive as strings or numbers; numbers keep their raw JSON text, so 42
        // reads as "42", and any other kind (null, bool) reads as empty.
        string T(string k) => r.TryGetValue(k, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" }
            : "";
        // An id that is missing or not a whole number becomes 0 rather than throwing, so a
        // malformed row still renders.
        long L(string k) => long.TryParse(T(k), out var n) ? n : 0;
        return new StatementDispatch(
            L("dispatch_id"), L("client_id"), T("client_name"), T("account_no"),
            T("product_name"), T("month"), T("email_address"), T("status"), T("attempts"), T("reason"));
    }

    /// <summary>
    /// The whole run, exported — a generated file for the operator to open.
    /// </summary>
    public static Task<byte[]> ExportDispatchesAsync(
        this LedgerApi api, Dictionary<string, string> values, bool pdf) =>
        api.DownloadAsync($"runreports/{Uri.EscapeDataString(Report)}?{(pdf ? "exportPDF" : "exportExcel")}=true&"
            + string.Join("&", values
                .Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}")
                .Append("R_maxResults=5000")
                .Append("R_offsetRows=0")));

    /// <summary>
    /// Puts one dispatch back in the queue; the response is not read.
    /// </summary>
    public static Task RequeueAsync(this LedgerApi api, long dispatchId) =>
        // The `requeue` command, with an empty body.
        api.PostAsync($"estatement-dispatches/{dispatchId}?command=requeue", new Dictionary<string, object?>());
}
