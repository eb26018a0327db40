namespace Landedex.Core;

using System.Text;
using System.Text.Json;

public sealed record ReportParam(string Name, string Variable, string Label, string DisplayType, string Default, bool SelectAll,
    string Parent = "") {
    /// <summary>The query-string name the parameter is sent under: R_, then the variable.</summary>
    public string Input => "R_" + Variable;
}

/// <summary>A report's result, as a table — columns from runreports' columnHeaders, one list of cells
/// per data row, values already formatted.</summary>
public sealed record ReportTable(IReadOnlyList<string> Columns, IReadOnlyList<IReadOnlyList<string>> Rows);

public static class ReportsApi {
    /// <summary>The reports in use, for the catalogue behind "Reports". Those with useReport off are
    /// left out; only Table and Pentaho reports are kept, ordered by category, then name.</summary>
    public static async Task<IReadOnlyList<ReportEntry>> ReportsAsync(this LedgerApi api) =>
        Catalogue(await api.GetAsync("reports"));

    internal static IReadOnlyList<ReportEntry> Catalogue(JsonElement list) =>
        list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(r => !r.TryGetProperty("useReport", out var u) || u.ValueKind != JsonValueKind.False)
                  .Select(r => new ReportEntry(r.GetProperty("id").GetInt64(), S(r, "reportName"), S(r, "reportType"),
                      CategoryLabel(S(r, "reportCategory")), S(r, "description")))
                  .Where(r => r.Type is "Table" or "Pentaho")
                  .OrderBy(r => r.Category).ThenBy(r => r.Name)
                  .ToList()
            : [];

    /// <summary>"Client" is the database's word for who this is about; everywhere else calls them
    /// customers.</summary>
    public static string CategoryLabel(string category) => category == "Client" ? "Customer" : category;

    /// <summary>The parameters a report declares, in order. The report name goes in single quotes.</summary>
    public static async Task<IReadOnlyList<ReportParam>> ReportParamsAsync(this LedgerApi api, string report)
        => Params(await api.GetAsync(
            $"runreports/FullParameterList?R_reportListing={Uri.EscapeDataString("'" + report + "'")}&parameterType=true"));

    internal static IReadOnlyList<ReportParam> Params(JsonElement reply) => [.. ClientsApi.Table(reply)
        .Select(r => {
            var v = r.Values.ToList();
            string S(int i) => v.ElementAtOrDefault(i).ValueKind == JsonValueKind.String ? v.ElementAt(i).GetString() ?? "" : "";
            // The positions follow the FullParameterList columns: 0 name, 1 variable, 2 label, 3
            // display type, 5 default, 7 select-all flag, 8 parent. Columns 4 and 6 are not used,
            // and any missing or non-string cell reads as an empty string.
            return new ReportParam(S(0), S(1), S(2), S(3), S(5), S(7) == "Y", S(8));
        })];

    /// <summary>One parameter's choices, as the server gives them. A cascading one names its parent and
    /// the value chosen for it, which is passed along. Each row is read as value, then name; a parameter
    /// that allows all gets an "All" option first.</summary>
    public static async Task<IReadOnlyList<Option>> ParamOptionsAsync(this LedgerApi api, ReportParam p,
        (string Parameter, string Value)? parent = null) {
        // Only the parent's value is escaped; the parent's parameter name goes into the query as
        // it stands.
        var scope = parent is { } par ? $"&{par.Parameter}={Uri.EscapeDataString(par.Value)}" : "";
        var options = ClientsApi
            .Table(await api.GetAsync($"runreports/{Uri.EscapeDataString(p.Name)}?parameterType=true" + scope))
            .Select(r => {
                var cells = r.Values.ToList();
                // A first cell that is not a whole number gives the option the value 0, and a row
                // with fewer than two cells gets an empty name.
                return new Option(cells.Count > 0 && long.TryParse(cells[0].ToString(), out var n) ? n : 0,
                    cells.Count > 1 ? cells[1].ToString() : "");
            })
            .ToList();
        // The "All" option takes -1 as its value so it cannot collide with a real choice read from
        // the first cell as a whole number. It is inserted first so it leads the list.
        if (p.SelectAll) options.Insert(0, new Option(-1, "All"));
        return options;
    }

    /// <summary>The month the organisation's financial year begins — the
    /// <c>financial-year-beginning-month</c> configuration when enabled and valid, otherwise January.</summary>
    public static async Task<int> FinancialYearStartMonthAsync(this LedgerApi api) {
        try {
            var c = await api.GetAsync("configurations/name/financial-year-beginning-month");
            return c.TryGetProperty("enabled", out var on) && on.ValueKind == JsonValueKind.True
                && c.TryGetProperty("value", out var v) && v.TryGetInt32(out var m) && m is >= 1 and <= 12 ? m : 1;
        } catch (ApiException) {
            // A missing or unreadable configuration falls back to January rather than failing the
            // caller.
            return 1;
        }
    }

    /// <summary>A date parameter's opening value: the financial year's start for "fyStartDateSelect",
    /// the month's first day for a start date, otherwise today.</summary>
    public static DateTime DefaultDate(ReportParam p, DateTime today, int fyStartMonth) {
        if (p.Name == "fyStartDateSelect") {
            // The current financial year's start, already passed — so Year-to-date means to date.
            var start = new DateTime(today.Year, fyStartMonth, 1);
            // With a year starting in April and today in February 2024, the start would be April
            // 2024, which is still ahead, so April 2023 is used instead.
            return start > today ? start.AddYears(-1) : start;
        }
        // The check is on the variable here, not the name, unlike the financial-year case above.
        return p.Variable == "startDate" ? new DateTime(today.Year, today.Month, 1) : today.Date;
    }

    /// <summary>A report's values, as the query string takes them — values separate with "&".</summary>
    internal static string Query(IReadOnlyDictionary<string, string> values) =>
        string.Join("&", values.Select(v => (v.Key.StartsWith("R_", StringComparison.Ordinal) ? v.Key : "R_" + v.Key) + "=" + Uri.EscapeDataString(v.Value)));

    /// <summary>The report itself, as a table, with its values sent as
    /// R_parameter=value&amp;R_parameter=value.</summary>
    public static async Task<ReportTable> RunReportAsync(this LedgerApi api, string report,
        IReadOnlyDictionary<string, string> values)
        => Table(await api.GetAsync($"runreports/{Uri.EscapeDataString(report)}?genericResultSet=true&{Query(values)}"));

    /// <summary>The report as a file, for Export — PDF when pdf, otherwise Excel.</summary>
    public static Task<byte[]> ExportReportAsync(this LedgerApi api, string report, IReadOnlyDictionary<string, string> values, bool pdf)
        => api.DownloadAsync($"runreports/{Uri.EscapeDataString(report)}?{(pdf ? "exportPDF" : "exportExcel")}=true&{Query(values)}");

    /// <summary>The header names the report gives back, and every value as `genericResultSet=true`
    /// returns it, each row a list of cells by position.</summary>
    internal static ReportTable Table(JsonElement reply) {
        // A reply without columnHeaders, such as an error body, yields an empty table. Once
        // headers are present, though, "data" and each "row" are required, and a missing one
        // throws.
        if (!reply.TryGetProperty("columnHeaders", out var headers))
            return new ReportTable([], []);
        var all = headers.EnumerateArray().Select(h => h.GetProperty("columnName").GetString() ?? "").ToList();
        // Key columns — an "id" and each related record's own "…_id" — are not shown.
        var shown = all.Select((c, i) => (c, i)).Where(x => x.c is not "id" && !x.c.EndsWith("_id", StringComparison.Ordinal)).ToList();
        var rows = reply.GetProperty("data").EnumerateArray()
            .Select(d => {
                var cells = d.GetProperty("row").EnumerateArray().ToList();
                // A row shorter than the header list gets a default element for the missing cells,
                // and Format turns that into an empty string, so every row keeps one cell per
                // shown column.
                return shown.Select(x => Format(x.i < cells.Count ? cells[x.i] : default)).ToList();
            })
            .Cast<IReadOnlyList<string>>().ToList();
        return new ReportTable(shown.Select(x => Heading(x.c)).ToList(), rows);
    }

    /// <summary>A report's header, as a column heading would take it — "previous_period_start_date"
    /// reads "Previous Period Start Date".</summary>
    internal static string Heading(string column) =>
        string.Join(' ', column.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));

    private static string Format(JsonElement v) => v.ValueKind switch {
        // Whole numbers under 1000 are shown as they come; any other number is shown as money.
        JsonValueKind.Number => v.GetDecimal() % 1 == 0 && Math.Abs(v.GetDecimal()) < 1000 ? v.GetRawText() : SavingsApi.Ugx(v),
        JsonValueKind.Array => Display.Date(v),
        JsonValueKind.String => Display.Date(v.GetString()) is var d && d != v.GetString() ? d : v.GetString() ?? "",
        JsonValueKind.True => "Yes", JsonValueKind.False => "No", _ => ""
    };

    private static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
