using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>A prudential indicator for a date. Computed, never stored —
/// this is a view, not a form.</summary>
public sealed record PrudentialIndicator(
    string Name, decimal? Value, string Unit, string Status,
    decimal? Limit, string LimitType, string Note)
{
    /// <summary>The value as it is shown.</summary>
    public string Display => Value is not { } v ? "No Data" :
        Unit switch
        {
            "percent" => v.ToString("#,0.##", CultureInfo.InvariantCulture) + "%",
            "amount" => $"UGX {v:N0}",
            "flag" => v == 1 ? "Above Tier 4 Threshold" : "Within Tier 4",
            _ => v.ToString("#,0.##", CultureInfo.InvariantCulture)
        };

    /// <summary>The benchmark, where there is one.</summary>
    public string LimitText => Limit is not { } l ? "" :
        LimitType switch
        {
            "minimum" => $"Minimum {l:0.##}%",
            "maximum" => $"Benchmark at most {l:0.##}%",
            "threshold" => $"Threshold UGX {l:N0}",
            _ => ""
        };

    /// <summary>How the status is shaded.</summary>
    public string Tone => Status switch
    {
        "Met" or "Below BoU Threshold" or "Below BoU Thresholds"
            or "Below Threshold" or "Below Thresholds" => "good",
        "Above Benchmark" or "Below Minimum" => "bad",
        "Above BoU Threshold" or "BoU Licence Required"
            or "Above Threshold" or "Licence Required" => "watch",
        _ => ""
    };
}

/// <summary>The prudential indicators a SACCO reports, from its own figures.</summary>
public static class PrudentialApi
{
    /// <summary>The indicators for a date, in the order the report returns them.</summary>
    public static async Task<IReadOnlyList<PrudentialIndicator>> PrudentialIndicatorsAsync(
        this LedgerApi api, DateTime asOn)
    {
        // The report name is sent already percent-encoded, and the date is cut to yyyy-MM-dd, so
        // any time of day on asOn is dropped and the whole day is asked for. For example, a value
        // of half past three in the afternoon on any day gives just that day's date in R_asOn. The
        // genericResultSet flag is set to false in the query string alongside it.
        var rows = await api.GetAsync(
            "runreports/SACCO%20Prudential%20Indicators" +
            "?R_asOn=" + asOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&genericResultSet=false");
        // The parsing is kept out of the network call so the same mapping can be run on a literal
        // result without fetching anything.
        return Indicators(rows);
    }

    /// <summary>The indicators from a result — internal so a test can hand
    /// in a literal result and check the mapping.</summary>
    internal static IReadOnlyList<PrudentialIndicator> Indicators(JsonElement rows)
    {
        // Anything but a JSON array, such as an object, null or a missing result, gives an empty
        // list rather than an error, so callers need no null check and an empty page simply shows
        // no indicators.
        if (rows.ValueKind != JsonValueKind.Array) return new List<PrudentialIndicator>();
        // One indicator is made per row, in the row order of the report, and a row missing any of
        // the named properties still yields an indicator. A missing text property becomes an empty
        // string, and a missing or unparsable number becomes null, which Display shows as No Data
        // and LimitText shows as nothing.
        return rows.EnumerateArray().Select(r => new PrudentialIndicator(
            S(r, "indicator"), D(r, "value"), S(r, "unit"), S(r, "status"),
            D(r, "limit_value"), S(r, "limit_type"), S(r, "note"))).ToList();
    }

    // The figures travel as decimal numbers or as decimal strings; both land.
    private static decimal? D(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) switch
        {
            true when v.ValueKind == JsonValueKind.String &&
                      decimal.TryParse(v.GetString(), NumberStyles.Any,
                          CultureInfo.InvariantCulture, out var d) => d,
            true when v.ValueKind == JsonValueKind.Number => v.GetDecimal(),
            _ => null
        };

    /// <summary>
    /// Only JSON strings are read as text. A number, a boolean or a null in a text column becomes
    /// an empty string, so Status and Unit then fall through to the default arm of their switches,
    /// which gives no tone and the plain numeric format.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
