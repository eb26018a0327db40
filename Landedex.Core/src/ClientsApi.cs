using System.Text.Json;

namespace Landedex.Core;

/// <summary>
///     Everything the clients screen reads out of Fineract: the list report, its
///     count, the filter options, the client overview and the Excel/PDF export.
///     <para>
///         List and export share one report (<c>Clients Search</c>) through one
///         query builder, so what an operator sees in the table is exactly what
///         the file contains.
///     </para>
/// </summary>
public static class ClientsApi
{
    /// <summary>Status values the filter dropdown offers: "All" (-1) selects every client.</summary>
    public static readonly IReadOnlyList<Option> Statuses =
    [
        new(-1, "All"),
        new(100, "Pending"),
        new(300, "Active"),
        new(303, "Transfer in progress"),
        new(304, "Transfer on hold"),
        new(600, "Closed"),
        new(700, "Rejected"),
        new(800, "Withdrawn")
    ];

    /// <summary>One page of the list plus its unpaginated count, fetched in parallel.</summary>
    public static async Task<ClientPage> SearchAsync(this LedgerApi api, ClientFilters filters,
        int page, int pageSize, CancellationToken ct = default)
    {
        // The offset is page times pageSize, so page is zero-based: page 2 of 25 starts at row 50.
        var rowsTask = api.GetAsync($"runreports/Clients%20Search?{Query(filters, pageSize, page * pageSize)}", ct);
        // The count query reuses the same filters as the page query with offset 0, so the total
        // matches the rows being paged over.
        var countTask = api.GetAsync($"runreports/Clients%20Search%20Count?{Query(filters, 5000, 0)}", ct);
        // Both requests must finish before either Result is read; a failure in either faults the
        // whole search.
        await Task.WhenAll(rowsTask, countTask);

        // A missing, non-numeric or empty count report yields 0 instead of failing the search.
        var count = Table(countTask.Result)
            .Select(r => long.TryParse(Text(r, "total_count"), out var total) ? total : 0)
            .FirstOrDefault();
        return new ClientPage(
            Table(rowsTask.Result).Select(ToRow).ToList(),
            count);
    }

    /// <summary>The Excel or PDF file for the filtered report.</summary>
    public static Task<byte[]> ExportAsync(this LedgerApi api, ClientFilters filters, bool pdf,
        CancellationToken ct = default)
        => api.DownloadAsync($"runreports/Clients%20Search?{(pdf ? "exportPDF" : "exportExcel")}=true&{Query(filters, 5000, 0)}", ct);

    /// <summary>The offices the filter offers, each with its id and name.</summary>
    public static async Task<IReadOnlyList<Option>> OfficesAsync(this LedgerApi api, CancellationToken ct = default)
    {
        var offices = await api.GetAsync("offices", ct);
        return offices.EnumerateArray()
            .Select(o => new Option(o.GetProperty("id").GetInt64(), o.GetProperty("name").GetString() ?? ""))
            .ToList();
    }

    /// <summary>The client overview as the detail header consumes it: display name,
    /// status, account and the fields the overview card shows. Values are Fineract's
    /// own and pass through <see cref="Display"/> where they need formatting.</summary>
    public static async Task<ClientDetails> ClientAsync(this LedgerApi api, long id,
        CancellationToken ct = default)
    {
        var client = await api.GetAsync($"clients/{id}", ct);
        return new ClientDetails(
            id,
            Get(client, "displayName") ?? "",
            client.TryGetProperty("status", out var status) ? Get(status, "value") ?? "" : "",
            Get(client, "accountNo") ?? "",
            Get(client, "officeName"),
            Get(client, "staffName"),
            client.TryGetProperty("activationDate", out var activated) ? Display.Date(activated) : null,
            Get(client, "mobileNo"),
            Get(client, "emailAddress"),
            client.TryGetProperty("staffId", out var staff) && staff.ValueKind == JsonValueKind.Number
                && staff.GetInt64() > 0
                ? staff.GetInt64()
                : null);
    }

    internal static string Query(ClientFilters f, int maxResults, int offset)
    {
        // Only the search text is escaped and trimmed; the other filter values are written into
        // the query as they are.
        var q = $"R_officeId={f.OfficeId}&R_status={f.Status}" +
            $"&R_search={Uri.EscapeDataString(f.Search.Trim())}&R_fromDate={f.FromDate}&R_toDate={f.ToDate}" +
            $"&R_maxResults={maxResults}&R_offsetRows={offset}";
        return q;
    }

    internal static IReadOnlyList<Dictionary<string, JsonElement>> Table(JsonElement report)
    {
        // Report runs return a columnHeaders/data shape whose rows are positional cell arrays;
        // each row is paired with the header names by index.
        if (report.ValueKind is JsonValueKind.Object &&
            report.TryGetProperty("columnHeaders", out var columns) &&
            report.TryGetProperty("data", out var data))
        {
            var names = columns.EnumerateArray().Select(h => h.GetProperty("columnName").GetString() ?? "").ToList();
            return data.EnumerateArray()
                .Select(d => d.GetProperty("row").EnumerateArray().ToList())
                .Select(cells => names.Zip(cells).ToDictionary(p => p.First, p => p.Second))
                .ToList();
        }

        // A plain array of objects is also accepted; any other shape gives an empty list.
        return report.ValueKind is JsonValueKind.Array
            ? report.EnumerateArray().Select(o => o.EnumerateObject().ToDictionary(p => p.Name, p => p.Value)).ToList()
            : [];
    }

    internal static ClientRow ToRow(Dictionary<string, JsonElement> r) => new(
        long.TryParse(Text(r, "client_id"), out var id) ? id : 0,
        Text(r, "customer_no"),
        Text(r, "client_name"),
        Text(r, "id_no"),
        Display.Phone(Text(r, "mobile_no")),
        Text(r, "status"),
        Text(r, "office_name"),
        r.TryGetValue("submitted_date", out var submitted) ? Display.Date(submitted) : "");

    /// <summary>
    /// Numbers are kept as their raw JSON text so ids parse back without floating-point rounding;
    /// nulls, booleans and missing cells give "".
    /// </summary>
    private static string Text(Dictionary<string, JsonElement> row, string name) => row.TryGetValue(name, out var v)
        ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => ""
        }
        : "";

    private static string? Get(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
