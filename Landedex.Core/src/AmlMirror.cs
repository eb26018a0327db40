/*
 * Wraps the ledger's AML endpoints as extension methods on LedgerApi: it reads suspicious reports,
 * past exports and a client's transactions into display records, downloads CTR and goAML STR
 * files, and files new suspicious reports. Each list reader returns an empty list when the
 * response is not a JSON array, and absent fields read through N and S come back as 0 or an empty
 * string. A new report is checked by ValidateReport, shaped by ReportBody and sent by
 * ReportSuspiciousAsync.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// A posted savings ("S") or loan ("L") transaction of a client, as offered
/// when a suspicious activity report is filed.
/// </summary>
public sealed record AmlTransaction(string Source, long Id, string Label);

public static class AmlApi
{
    public static async Task<IReadOnlyList<SuspiciousReport>> SuspiciousReportsAsync(this LedgerApi api)
    {
        var list = await api.GetAsync("sacco/aml/suspicious-reports");

        return Reports(list);
    }

    internal static IReadOnlyList<SuspiciousReport> Reports(JsonElement list)
    {
        // Only the exact status "EXPORTED" marks a report as exported; any other or missing status
        // reads as not exported.
        return list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(r => new SuspiciousReport(
                    N(r, "id"),
                    r.TryGetProperty("reportedOn", out var d) ? Display.Date(d) : "",
                    N(r, "clientId"),
                    S(r, "clientName"),
                    S(r, "reason"),
                    S(r, "reportedBy"),
                    S(r, "status") == "EXPORTED")).ToList()
            : [];
    }

    public static async Task<IReadOnlyList<AmlExport>> AmlExportsAsync(this LedgerApi api)
    {
        var list = await api.GetAsync("sacco/aml/exports");

        return list.ValueKind != JsonValueKind.Array
            ? []
            : list.EnumerateArray().Select(e => new AmlExport(
                    e.TryGetProperty("exportedOn", out var d) ? Display.Date(d) : "",
                    S(e, "entityReference"),
                    N(e, "transactions"),
                    e.TryGetProperty("totalAmount", out var t) && t.ValueKind == JsonValueKind.Number
                        ? t.GetDecimal().ToString("N0")
                        : "",
                    S(e, "exportedBy"))).ToList();
    }

    // Last calendar month for the CTR screening, as a date range, the shape the
    // endpoint wants: ?fromDate=yyyy-MM-dd&toDate=yyyy-MM-dd.
    public static (DateTime From, DateTime To) LastMonth(DateTime today)
    {
        // Building from year and month alone drops the time of day. For any day in March of a leap
        // year, From is 1 February and To is 29 February. In January, AddMonths(-1) rolls back to
        // 1 December of the previous year.
        var firstOfThis = new DateTime(today.Year, today.Month, 1);
        var from = firstOfThis.AddMonths(-1);

        return (from, from.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Invariant culture keeps the dates as plain yyyy-MM-dd whatever the thread's culture, whose
    /// calendar or digits could otherwise change the query.
    /// </summary>
    public static Task<byte[]> CtrAsync(this LedgerApi api, DateTime from, DateTime to) =>
        api.DownloadAsync($"sacco/aml/ctr?fromDate={from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&toDate={to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");

    public static Task<byte[]> StrAsync(this LedgerApi api, long reportId) =>
        api.DownloadAsync($"sacco/aml/suspicious-reports/{reportId}/goaml");

    public static async Task<IReadOnlyList<AmlTransaction>> AmlTransactionsAsync(this LedgerApi api, long clientId)
    {
        var list = await api.GetAsync($"sacco/aml/clients/{clientId}/transactions");

        return list.ValueKind != JsonValueKind.Array
            ? []
            : list.EnumerateArray().Select(t =>
            {
                var src = S(t, "source");
                var id = N(t, "id");
                // Gives "date: description UGX 1,500 (accountNo)"; a missing part leaves a blank
                // but keeps its separators.
                var label = $"{(t.TryGetProperty("date", out var d) ? Display.Date(d) : "")}: {S(t, "description")} UGX {(t.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal().ToString("N0") : "")} ({S(t, "accountNo")})";

                return new AmlTransaction(src, id, label);
            }).ToList();
    }

    /// <summary>
    /// An empty result means the input passes. Blankness is judged on the trimmed reason, but the
    /// 4,000 limit on the untrimmed text, so padding counts toward the limit even though ReportBody
    /// trims it away.
    /// </summary>
    public static IReadOnlyList<string> ValidateReport(string reason, string actionTaken)
    {
        var problems = new List<string>();

        if (reason.Trim().Length == 0)
        {
            problems.Add("Say why the activity is suspicious.");
        }
        else if (reason.Length > 4000)
        {
            problems.Add("The reason is at most 4,000 characters.");
        }

        if (actionTaken.Length > 1000)
        {
            problems.Add("Action Taken is at most 1,000 characters.");
        }

        return problems;
    }

    // Built as a dictionary on purpose, not a record, so a missing transaction
    // goes out as a null field. A client with no posted transactions yet must
    // still be reportable.
    public static Dictionary<string, object?> ReportBody(long clientId, AmlTransaction? t, string reason, string actionTaken)
    {
        return new Dictionary<string, object?>
        {
            ["clientId"] = clientId,
            ["savingsTransactionId"] = t?.Source == "S" ? t.Id : null,
            ["loanTransactionId"] = t?.Source == "L" ? t.Id : null,
            ["reason"] = reason.Trim(),
            ["actionTaken"] = actionTaken.Trim(),
        };
    }

    public static Task ReportSuspiciousAsync(this LedgerApi api, Dictionary<string, object?> body) =>
        api.PostAsync("sacco/aml/suspicious-reports", body);

    /// <summary>
    /// Returns 0 when the property is absent or not a JSON number.
    /// </summary>
    private static long N(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0L;

    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
