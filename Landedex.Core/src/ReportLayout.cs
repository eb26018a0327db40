using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>The canonical runReports reply, turned into rows of display text.</summary>
public sealed record ReportLayout(
    IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<ReportRow> Rows,
    bool Statement);

/// <summary>Turns a runReports reply into something worth displaying — one place, so a report
/// reads the same wherever it is shown.</summary>
public static class ReportLayouts
{
    /// <summary>Back-office bookkeeping columns that mean nothing to a reader.</summary>
    private static readonly string[] HiddenIds =
        ["client_id", "savings_account_id", "loan_account_id", "share_account_id",
         "group_id", "standing_instruction_id", "dispatch_id"];

    /// <summary>Columns that only tell a report's renderer how to draw it.</summary>
    private static readonly string[] StatementColumns =
        ["row_style", "indent", "current_heading", "comparative_heading"];

    /// <summary>A statement's two money columns are called by their numbers; the reply names
    /// the period each covers, so the heading follows them.</summary>
    private static readonly Dictionary<string, string> HeadingColumns = new()
    {
        ["current_heading"] = "current_amount",
        ["comparative_heading"] = "comparative_amount",
    };

    /// <summary>Column headings that read better than the names they were given.</summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        // Journal Entries
        ["Transaction Date"] = "Date",
        ["Transaction Type"] = "Type",
        // Loan Book
        ["Client Name"] = "Customer",
        ["Office Name"] = "Office",
        ["Product Name"] = "Product",
        ["Account No"] = "Account No.",
        ["External Id"] = "External ID",
        ["Date Of Birth"] = "DOB",
        ["Customer No"] = "Customer No.",
        ["Id No"] = "ID No.",
        ["Group No"] = "Group No.",
        ["Centre No"] = "Centre No.",
        ["Mobile No"] = "Mobile No.",
        ["National Id"] = "National ID",
        ["Id Document"] = "ID Document",
        ["Par 30 Percent"] = "PAR 30 %",
        ["Provision Percent"] = "Provision %",
        ["Collection Rate Percent"] = "Collection Rate %",
        ["Youth 18 To 30"] = "Youth (18-30)",
        // Send Sms / Email
        ["Message Date"] = "Date",
        ["Delivered Date"] = "Delivered",
        ["Email Address"] = "Email",
        ["Email Type"] = "Type",
        // Statements
        ["Line"] = "Description",
        ["Current Amount"] = "Current",
        ["Wallet Amount"] = "Amount",
        ["Comparative Amount"] = "Comparative",
        // Trial Balance / General Ledger
        ["Gl Code"] = "Code",
        ["Opening Balance"] = "Opening",
        ["Entry Date"] = "Date",
        ["Transaction Id"] = "Transaction",
        ["Regulatory Credit Risk Reserve"] = "Regulatory Reserve",
        ["Entry Id"] = "Entry ID",
        ["Gl Account Name"] = "GL Account",
        ["Resource Id"] = "Resource ID",
        ["Balance Of Loan"] = "Balance of Loan",
        // SMS Report / All Notifications
        ["Request Id"] = "Request ID",
        ["Requested On"] = "Date",
        ["Message Id"] = "Message ID",
        ["Sent On"] = "Sent",
        ["Started On"] = "Date",
        ["Session Id"] = "Session ID",
        ["Duration Seconds"] = "Duration (s)",
        ["Registered On"] = "Registered",
        // Member Report
        ["Member No"] = "Member No.",
        ["Member Name"] = "Member",
        ["Period From"] = "From",
        ["Period To"] = "To",
    };

    /// <summary>"external_id" → "External Id" — turns a column name into its heading.</summary>
    public static string TitleCase(string column)
    {
        // "id" is an acronym, so it reads "ID" rather than being capitalised with the rest.
        if (column.Trim().Equals("id", StringComparison.OrdinalIgnoreCase))
            return "ID";

        // Repeated, leading or trailing underscores and spaces produce no empty words, so "__a__b"
        // becomes "A B". Each word after the first letter is lowered, so "GL_code" becomes "Gl
        // Code".
        return string.Join(' ', column.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>Readable column names — a shorter alias replaces a heading unless another
    /// column already carries that alias.</summary>
    public static IReadOnlyList<string> Headings(IReadOnlyList<string> columns)
    {
        // The full set of titles is gathered before any alias is chosen. That way an alias is
        // refused even when the column already using that text comes later in the list. If two
        // columns share one alias, the first one gets it and the second keeps its own title.
        var taken = new List<string>();
        var set = new HashSet<string>();
        foreach (var h in columns)
        {
            var title = TitleCase(h);
            taken.Add(title);
            set.Add(title);
        }

        // Where another column already says it, the shorter heading would be one column's name
        // carrying another's numbers — keep the name the report used.
        return taken.Select(h => Aliases.TryGetValue(h, out var shorter) && set.Add(shorter) ? shorter : h).ToList();
    }

    /// <summary>Runs a report and lays its rows out for display — the hidden columns and the
    /// renderer's styling columns are left out, as is a statement amount column whose period
    /// has no heading, and the column's declared type drives the formatting.</summary>
    public static async Task<ReportLayout> RunReportLayoutAsync(
        this LedgerApi api,
        string report, IReadOnlyDictionary<string, string> values)
    {
        var reply = await api.GetAsync(
            $"runreports/{Uri.EscapeDataString(report)}?genericResultSet=true&{ReportsApi.Query(values)}", CancellationToken.None);
        return Read(reply);
    }

    /// <summary>Lays out a canonical report reply.</summary>
    public static ReportLayout Read(JsonElement reply)
    {
        // A reply with no columnHeaders gives an empty layout that is not a statement. There is
        // nothing to lay the rows against.
        if (!reply.TryGetProperty("columnHeaders", out var headerArray))
            return new ReportLayout(Array.Empty<ReportColumn>(), Array.Empty<ReportRow>(), false);

        var headers = headerArray.EnumerateArray().Select(h => (Name: Str(h, "columnName"),
            Type: Str(h, "columnDisplayType").ToUpperInvariant())).ToList();
        var lower = headers.Select(h => h.Name.ToLowerInvariant()).ToList();

        // The reply's rows carry no headings — each is its cells in column order.
        var rows = reply.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
            ? data.EnumerateArray().Select(r => r.TryGetProperty("row", out var cells)
                ? cells.EnumerateArray().ToList() : []).ToList()
            : [];

        // A statement is recognised only by the presence of a row_style column. That one flag
        // turns on bracketed negatives and the row style and indent read-outs.
        var statement = lower.Contains("row_style");

        // The statement's two money columns are called by their numbers; the reply names the
        // period each one is, so the heading follows them (read off the first row).
        var dated = new Dictionary<string, string>();
        foreach (var (id, heading) in HeadingColumns)
        {
            // The period heading comes from the first row only. A heading cell that is missing
            // from a short first row reads as empty, which hides that amount column.
            var index = lower.IndexOf(id);
            if (index >= 0 && rows.Count > 0)
                dated[heading] = Text(index < rows[0].Count ? rows[0][index] : default).Trim();
        }

        // A statement amount column drops out only when its period heading was read and came back
        // blank. With no rows, dated stays empty and every amount column stays visible under its
        // ordinary heading.
        var visible = headers.Select((h, i) => (Header: h, At: i))
            .Where(x => !HiddenIds.Contains(lower[x.At]) && !StatementColumns.Contains(lower[x.At])
                && !(dated.TryGetValue(lower[x.At], out var d) && d.Length == 0))
            .ToList();

        // Headings and columns are both built from visible in the same order, so headings[i]
        // belongs to the i-th visible column.
        var headings = ReportLayouts.Headings(visible.Select(x => x.Header.Name).ToList());
        var columns = visible
            .Select((x, i) => new ReportColumn(x.Header.Name,
                dated.TryGetValue(lower[x.At], out var d) && d.Length > 0 ? d : headings[i],
                ReportLayouts.Kind(x.Header.Name, x.Header.Type)))
            .ToList();

        var body = rows.Select(cells =>
        {
            // Reading off the chosen columns and formatting by their declared type means the rest
            // are never even produced, let alone left over to drop.
            JsonElement Cell(int at) => at < 0 || at >= cells.Count ? default : cells[at];

            var shown = visible.Select((x, c) => Cell(x.At)).ToList();

            // Link reads each id column by name, not by visible position, so it still finds ids
            // that HiddenIds keeps off the screen. A missing column gives index -1, Cell turns
            // that into an empty value, and the id reads as zero.
            var (entityType, entityId) = ReportLayouts.Link(name => (long)(ReportLayouts.Number(Cell(lower.IndexOf(name))) ?? 0));
            var formatted = shown.Select((v, c) =>
                ReportLayouts.Format(v, columns[c].Kind, statement)).ToList();

            // Row style and indent are read off the hidden statement columns by name. Outside a
            // statement they default to "" and 0.
            return new ReportRow(formatted, statement ? Text(Cell(lower.IndexOf("row_style"))) : "",
                statement ? (int)(ReportLayouts.Number(Cell(lower.IndexOf("indent"))) ?? 0) : 0,
                entityType, entityId,
                shown.Select((v, c) => columns[c].Kind is ReportColumnKind.Number or ReportColumnKind.Percent ? ReportLayouts.Number(v) : null).ToList());
        }).ToList();
        return new ReportLayout(columns, body, statement);
    }

    /// <summary>
    /// An integer or decimal column whose name contains "percent" or "rate" in any case is treated
    /// as a percent. This means a name like "interest_rate" formats with up to two decimals and no
    /// rounding to whole units.
    /// </summary>
    private static ReportColumnKind Kind(string name, string displayType) => displayType switch
    {
        "DATE" or "DATETIME" => ReportColumnKind.Date,
        "DECIMAL" or "INTEGER" when !name.Contains("percent", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("rate", StringComparison.OrdinalIgnoreCase) => ReportColumnKind.Number,
        "DECIMAL" or "INTEGER" => ReportColumnKind.Percent,
        _ => ReportColumnKind.Text,
    };

    /// <summary>A cell as a reader sees it — by the column's declared type: a number column
    /// shows whole units with thousands separators, a percent column up to two decimals, and
    /// a statement shows negatives in brackets.</summary>
    internal static string Format(JsonElement v, ReportColumnKind kind, bool statement)
    {
        // A cell past the end of a short row arrives as a default JsonElement, which is Undefined,
        // and shows as blank just as a null cell does.
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return "";

        if (kind == ReportColumnKind.Date)
            return v.ValueKind == JsonValueKind.Array
                ? Display.Date(v) : Display.Date(v.GetString());

        // A number or percent cell that won't parse as a decimal does not fail. It falls through
        // and is shown as its raw text below.
        if (kind is ReportColumnKind.Number or ReportColumnKind.Percent
                && ReportLayouts.Number(v) is { } n)
        {
            // The sign comes off before formatting and is added back just after. For example,
            // -1234.5 becomes "(1,235)" in a number column of a statement and "-1,235" elsewhere.
            // In a percent column, 12.345 becomes "12.35" and 5 becomes "5".
            var text = Math.Abs(n).ToString(kind == ReportColumnKind.Percent ? "#,##0.##" : "#,##0", CultureInfo.InvariantCulture);
            return n >= 0 ? text : statement ? $"({text})" : $"-{text}";
        }

        return v.ValueKind switch
        {
            // A boolean cell reads as the words, not the literals.
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            JsonValueKind.Number => v.GetRawText(),
            JsonValueKind.Array => Display.Date(v),
            JsonValueKind.String => v.GetString() ?? "",
            _ => "",
        };
    }

    /// <summary>A report's numbers as the reply wrote them — JSON numbers, or strings parsed
    /// in the invariant culture.</summary>
    private static decimal? Number(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => decimal.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null,
        JsonValueKind.Number => v.GetDecimal(),
        _ => null,
    };

    /// <summary>
    /// Text gives "" for anything other than a string or a number, such as a boolean or an array.
    /// </summary>
    private static string Text(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        _ => "",
    };

    /// <summary>Where a report row points the user next — a loan account, a client's savings
    /// or share account, a client, or a group — worked out from the ids the row fills in.</summary>
    /// <param name="id">Reads one of a row's cells as a whole number; zero when it isn't one.</param>
    public static (string Type, long Id) Link(Func<string, long> id)
    {
        // A row can carry several of these id columns, so which one reads first decides whether
        // it opens the account or the person — the account first.
        if (id("loan_account_id") is > 0 and var l)
            return id("client_id") > 0 || id("group_id") > 0 ? ("Loan", l) : ("", 0);
        // Savings and share accounts link only when the row also has a client. Without one, the
        // row falls through to the client and group checks.
        if (id("savings_account_id") is > 0 and var s && id("client_id") > 0)
            return ("Savings", s);
        if (id("share_account_id") is > 0 and var sh && id("client_id") > 0)
            return ("Shares", sh);
        // Client and group types are lower case, unlike the account types above. Callers match on
        // these exact strings.
        if (id("client_id") is > 0 and var c) return ("client", c);
        if (id("group_id") is > 0 and var g) return ("group", g);
        return ("", 0);
    }

    private static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
