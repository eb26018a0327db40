/*
 * Reads datatable definitions and the rows one entity holds, and builds the JSON bodies used to
 * add or delete rows and to create, change or delete tables. Table turns each column header into a
 * DatatableColumn. EntriesAsync then depends on those columns: System hides key and bookkeeping
 * columns, and Values turns stored ids back into names. UpdateBody reuses TableBody to shape added
 * columns, so new columns are described the same way on create and on edit. ValidateTable and
 * ValidateUpdate return messages and send nothing; S reads a string property, or "" when it is
 * absent.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Fineract's generic forms - custom fields on any entity.</summary>
public static class DatatablesApi
{
    /// <summary>The entities that can carry custom fields (apptable names).</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> AppTables =
        [("m_client", "Client"), ("m_group", "Group"), ("m_center", "Center"), ("m_office", "Office"),
         ("m_loan", "Loan"), ("m_savings_account", "Savings Account"), ("m_product_loan", "Loan Product"),
         ("m_savings_product", "Savings Product"), ("m_share_product", "Share Product")];

    /// <summary>The column types a new column can have.</summary>
    public static readonly IReadOnlyList<string> ColumnTypes =
        ["String", "Number", "Decimal", "Boolean", "Date", "DateTime", "Text", "Dropdown"];

    /// <summary>
    /// With no appTable every datatable is listed; a given appTable is appended to the query
    /// unescaped.
    /// </summary>
    public static async Task<IReadOnlyList<Datatable>> DatatablesAsync(this LedgerApi api, string? appTable = null)
        => Tables(await api.GetAsync("datatables" + (appTable is null ? "" : "?apptable=" + appTable)));

    internal static IReadOnlyList<Datatable> Tables(JsonElement list)
    {
        // Any reply that is not an array yields an empty list rather than an error.
        if (list.ValueKind is not JsonValueKind.Array) return [];
        return list.EnumerateArray().Select(Table).ToList();
    }

    internal static Datatable Table(JsonElement t)
    {
        var columns = t.TryGetProperty("columnHeaderData", out var c) && c.ValueKind is JsonValueKind.Array
            ? c.EnumerateArray().Select(x =>
            {
                var name = S(x, "columnName");
                var type = S(x, "columnDisplayType");
                // A column counts as nullable unless isColumnNullable is literally false, so a
                // missing flag means optional; the primary key flag, in contrast, must be
                // literally true.
                var nullable = !x.TryGetProperty("isColumnNullable", out var n) || n.ValueKind is not JsonValueKind.False;
                var primary = x.TryGetProperty("isColumnPrimaryKey", out var p) && p.ValueKind is JsonValueKind.True;
                // Each allowed value must carry a numeric "id"; a missing value text becomes "".
                var values = x.TryGetProperty("columnValues", out var v) && v.ValueKind is JsonValueKind.Array
                    ? v.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "value"))).ToList()
                    : [];
                var code = S(x, "columnCode");
                // Only a length strictly between 0 and int.MaxValue is kept; zero, negative or
                // missing lengths leave it null.
                int? length = x.TryGetProperty("columnLength", out var l) && l.ValueKind is JsonValueKind.Number
                              && l.GetInt64() is > 0 and < int.MaxValue ? (int)l.GetInt64() : null;
                return new DatatableColumn(name, type, nullable, primary, values, code, length);
            }).ToList()
            : [];
        // A table flagged multi-row holds many rows per entity; so does one
        // with an entity subtype that keeps its own id column.
        var multiRow = t.TryGetProperty("multiRow", out var m) && m.ValueKind is JsonValueKind.True
                       || t.TryGetProperty("entitySubType", out _) && columns.Any(c => c.Name == "id");
        return new Datatable(S(t, "registeredTableName"), S(t, "applicationTableName"), multiRow, columns,
            S(t, "entitySubType"));
    }

    /// <summary>Each recorded row of a datatable on one entity, column name to readable text.</summary>
    public static async Task<IReadOnlyList<RecordCard>> EntriesAsync(this LedgerApi api, Datatable table, long entityId)
    {
        // genericResultSet asks for a column header list plus rows given as positional arrays,
        // which are matched to headers by index below.
        var result = await api.GetAsync($"datatables/{Uri.EscapeDataString(table.Name)}/{entityId}?genericResultSet=true");
        // A reply without column headers is taken as having no rows.
        if (!result.TryGetProperty("columnHeaders", out var headers)) return [];
        var names = headers.EnumerateArray().Select(x => S(x, "columnName")).ToList();
        var rows = new List<RecordCard>();
        foreach (var row in result.GetProperty("data").EnumerateArray())
        {
            var values = row.GetProperty("row").EnumerateArray().ToList();
            // The row id comes from the "id" column when present and numeric, otherwise 0;
            // DeleteEntryAsync sends no row id for 0.
            var rowId = names.IndexOf("id") is var idIndex && idIndex >= 0 && values[idIndex].ValueKind is JsonValueKind.Number
                ? values[idIndex].GetInt64() : 0;
            var pairs = new List<KeyValuePair<string, string>>();
            // Stopping at the shorter of headers and values keeps a short row from indexing past
            // its end.
            for (var i = 0; i < names.Count && i < values.Count; i++)
            {
                var col = table.Columns.FirstOrDefault(c => c.Name == names[i]);
                // Headers not found among the table's known columns, and system columns, are left
                // off the card.
                if (col is null || col.System) continue;
                var v = values[i];
                // For a column with a value list, a number is looked up as an option id, so 3 with
                // option {3, "Female"} reads "Female"; an id with no match falls back to the raw
                // number.
                var text = v.ValueKind switch
                {
                    JsonValueKind.Undefined or JsonValueKind.Null => "",
                    JsonValueKind.Array => Display.Date(v),
                    JsonValueKind.True => "Yes",
                    JsonValueKind.False => "No",
                    JsonValueKind.Number when col.Values.Count > 0
                        => col.Values.FirstOrDefault(o => o.Id == v.GetInt64())?.Name ?? v.GetRawText(),
                    JsonValueKind.Number => v.GetRawText(),
                    _ => v.GetString() ?? "",
                };
                // Blank values are left out, so a row with nothing filled in gives a card with no
                // pairs.
                if (text.Length > 0) pairs.Add(KeyValuePair.Create(Label(col.Name), text));
            }
            // Rows of a multi-row table are titled "Entry 1", "Entry 2" in reply order; a
            // single-row table's card takes the table's own label.
            rows.Add(new RecordCard(table.MultiRow ? $"Entry {rows.Count + 1}" : Label(table.Name), [], pairs, rowId));
        }
        return rows;
    }

    /// <summary>One values object as Fineract's genericResultSet wants it.
    /// Dates are written "yyyy-MM-dd" as the date format says; blanks are
    /// left out.</summary>
    public static Dictionary<string, object> EntryBody(IReadOnlyDictionary<string, object?> values)
    {
        // locale and dateFormat are always sent, even when every value is blank, and a value keyed
        // the same would overwrite them.
        var body = new Dictionary<string, object>
        {
            ["locale"] = "en", ["dateFormat"] = "yyyy-MM-dd",
        };
        foreach (var (k, v) in values)
        {
            // Only null and the empty string are dropped; a string of spaces is still sent.
            if (v is null || v is string s && s.Length == 0) continue;
            // A DateTime is written with the invariant culture to match the declared dateFormat;
            // any other value is passed through unchanged.
            body[k] = v is DateTime d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : v;
        }
        return body;
    }

    /// <summary>Either the one reading a single-row table keeps, or one more
    /// reading of a multiple-rows one.</summary>
    public static Task AddEntryAsync(this LedgerApi api, Datatable table, long entityId,
        IReadOnlyDictionary<string, object?> values)
        => api.PostAsync($"datatables/{Uri.EscapeDataString(table.Name)}/{entityId}?genericResultSet=true",
            EntryBody(values));

    /// <summary>
    /// The row id is added to the path only for a multi-row table with a positive id; otherwise the
    /// path names only the entity.
    /// </summary>
    public static Task DeleteEntryAsync(this LedgerApi api, Datatable table, long entityId, long rowId)
        => api.DeleteAsync($"datatables/{Uri.EscapeDataString(table.Name)}/{entityId}"
                           + (table.MultiRow && rowId > 0 ? $"/{rowId}" : "") + "?genericResultSet=true");

    /// <summary>Checks a new table before it is sent: simple names and a size per text column.</summary>
    public static IReadOnlyList<string> ValidateTable(string name, IReadOnlyList<NewColumn> columns)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(name)) errors.Add("Data Table Name is required.");
        else if (!System.Text.RegularExpressions.Regex.IsMatch(name.Trim(), "^[A-Za-z][A-Za-z0-9_ ]*$"))
            errors.Add("Use letters, numbers, spaces and underscores, starting with a letter.");
        if (columns.Count == 0) errors.Add("Add at least one column.");
        if (columns.Any(c => string.IsNullOrWhiteSpace(c.Name))) errors.Add("Every column needs a name.");
        // "is not > 0" catches a null, zero or negative length; only the "String" type is checked,
        // not "Text".
        if (columns.Any(c => c.Type == "String" && c.Length is not > 0)) errors.Add("Text columns need a length.");
        if (columns.Any(c => c.Type == "Dropdown" && string.IsNullOrWhiteSpace(c.Code)))
            errors.Add("Dropdown columns need a code.");
        return errors;
    }

    /// <summary>POST body: the app table says which entity the table belongs to.</summary>
    public static Dictionary<string, object> TableBody(string name, string appTable, bool multiRow,
        IReadOnlyList<NewColumn> columns, string entitySubType = "Person")
    {
        // The table name and each column name are trimmed here, while the type and code are sent
        // exactly as given.
        var body = new Dictionary<string, object>
        {
            ["datatableName"] = name.Trim(), ["apptableName"] = appTable,
            ["multiRow"] = multiRow,
            ["columns"] = columns.Select(c =>
            {
                var col = new Dictionary<string, object> { ["name"] = c.Name.Trim(), ["type"] = c.Type, ["mandatory"] = c.Mandatory };
                // A length is sent only for String columns and a code only for Dropdown columns,
                // so stray values on other types are dropped.
                if (c.Type == "String" && c.Length is { } n) col["length"] = n;
                if (c.Type == "Dropdown" && c.Code is { } code) col["code"] = code;
                return col;
            }).ToArray(),
        };
        // A client table names the kind of client it is for.
        if (appTable == "m_client") body["entitySubType"] = entitySubType;
        return body;
    }

    public static Task CreateDatatableAsync(this LedgerApi api, string name, string appTable,
        bool multiRow, IReadOnlyList<NewColumn> columns, string entitySubType = "Person")
        => api.PostAsync("datatables", TableBody(name, appTable, multiRow, columns, entitySubType));

    /// <summary>PUT body: kept columns with the new name / code / length /
    /// mandatory, dropped ones to delete, and the fresh ones to add.</summary>
    public static Dictionary<string, object> UpdateBody(
        string appTable, string entitySubType, IReadOnlyList<ColumnChange> changes,
        IReadOnlyList<NewColumn> added)
    {
        // apptableName is always sent, even when no columns change.
        var body = new Dictionary<string, object> { ["apptableName"] = appTable };
        // A client table names the kind of client it is for, edit or no.
        if (appTable == "m_client") body["entitySubType"] = entitySubType;
        var dropped = changes.Where(c => c.Drop)
            .Select(c => new Dictionary<string, object> { ["name"] = c.Column.Name }).ToArray();
        // Mandatory equal to Nullable means the flag changed: a nullable column now marked
        // mandatory gives true == true, so it is sent. A column that is neither renamed nor
        // changed in this way is left out.
        var edited = changes.Where(c => !c.Drop && (c.NewName.Trim() != c.Column.Name || c.Mandatory == c.Column.Nullable))
            .Select(c =>
            {
                var col = new Dictionary<string, object> { ["name"] = c.Column.Name, ["mandatory"] = c.Mandatory };
                if (c.NewName.Trim() != c.Column.Name) col["newName"] = c.NewName.Trim();
                // An existing code is sent as both code and newCode, unchanged, because this
                // method takes no new code.
                if (c.Column.Code.Length > 0) { col["code"] = c.Column.Code; col["newCode"] = c.Column.Code; }
                if (c.Column.Length is { } n) col["length"] = n;
                return col;
            }).ToArray();
        // TableBody is called with a placeholder name and single-row setting only so that the
        // added columns are shaped the same way as on creation; only its "columns" entry is used.
        var fresh = TableBody("x", appTable, false, added)["columns"];
        // Each of the three lists is included only when it is non-empty.
        if (dropped.Length > 0) body["dropColumns"] = dropped;
        if (edited.Length > 0) body["changeColumns"] = edited;
        if (added.Count > 0) body["addColumns"] = fresh;
        return body;
    }

    /// <summary>Checks the edited and the added columns before saving.</summary>
    public static IReadOnlyList<string> ValidateUpdate(IReadOnlyList<ColumnChange> changes, IReadOnlyList<NewColumn> added)
    {
        var errors = new List<string>();
        // Columns marked to drop may have any name, since they are only removed.
        if (changes.Any(c => !c.Drop && string.IsNullOrWhiteSpace(c.NewName)))
            errors.Add("Every column needs a name.");
        // The placeholder name meets the name rules, so ValidateTable adds only column messages
        // here.
        if (added.Count > 0) errors.AddRange(ValidateTable("x", added).Where(x => x != "Add at least one column."));
        return errors;
    }

    public static Task UpdateDatatableAsync(this LedgerApi api, string name, string appTable,
        string entitySubType, IReadOnlyList<ColumnChange> changes, IReadOnlyList<NewColumn> added)
        => api.PutAsync("datatables/" + Uri.EscapeDataString(name),
            UpdateBody(appTable, entitySubType, changes, added));

    public static Task DeleteDatatableAsync(this LedgerApi api, string name)
        => api.DeleteAsync("datatables/" + Uri.EscapeDataString(name));

    /// <summary>A column or table name as a heading on the screen.</summary>
    public static string Label(string column) => ReportsApi.Heading(column.Replace(' ', '_'));

    /// <summary>
    /// A property that is missing, or not a JSON string, reads as "" rather than null.
    /// </summary>
    static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var p) && p.ValueKind is JsonValueKind.String ? p.GetString() ?? "" : "";
}

/// <summary>One existing column with its new name, its mandatory flag, or marked to drop.</summary>
public sealed record ColumnChange(DatatableColumn Column, string NewName, bool Mandatory, bool Drop);
