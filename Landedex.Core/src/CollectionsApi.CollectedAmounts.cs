using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>What one staff member collected on the day.</summary>
public sealed record CollectionStaff(string Name, decimal Total);

/// <summary>A day's collections in an office, staff member by staff member.</summary>
public sealed record CollectedAmounts(IReadOnlyList<CollectionStaff> Staff)
{
    /// <summary>Everything collected: the staff totals added up.</summary>
    public decimal Total => Staff.Sum(s => s.Total);
}

public static partial class CollectionsApi
{
    /// <summary>
    /// The amounts collected in an office on a date, from the "Collected Amounts" report
    /// (<c>runreports/Collected Amounts</c>, one row per staff member with <c>staff_name</c> and
    /// <c>collected_amount</c>). No staff id asks for every staff member, sent as the reports' "All"
    /// value, -1.
    /// </summary>
    public static async Task<CollectedAmounts> CollectedAmountsAsync(
        this LedgerApi api, long officeId, DateTime date, long? staffId)
    {
        var rows = await api.GetAsync("runreports/Collected%20Amounts" +
            $"?R_officeId={officeId}&R_date={date.ToString(DateFormat, CultureInfo.InvariantCulture)}" +
            $"&R_staffId={staffId ?? -1}&genericResultSet=false");
        return Collected(rows);
    }

    /// <summary>The report's rows; anything but an array is no collections.</summary>
    internal static CollectedAmounts Collected(JsonElement rows) =>
        new(rows.ValueKind != JsonValueKind.Array ? [] : rows.EnumerateArray()
            .Select(r => new CollectionStaff(S(r, "staff_name"), Collected(r, "collected_amount"))).ToList());

    /// <summary>An amount the report gives as a number or as decimal text; anything else is 0.</summary>
    private static decimal Collected(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String &&
        decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d : Amount(e, n);
}
