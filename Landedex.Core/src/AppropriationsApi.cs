using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The SACCO's appropriations of surplus (<c>sacco/appropriations</c>): the maker proposes a
/// split of a year's surplus, the checker posts it, and a proposal not yet posted can be deleted.
/// </summary>
public static class AppropriationsApi
{
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>How many year ends a new proposal offers: the template's own and the ones before it.</summary>
    private const int YearsOffered = 5;

    /// <summary>Every appropriation, in the order the server lists them.</summary>
    public static async Task<IReadOnlyList<Appropriation>> AppropriationsAsync(this LedgerApi api)
    {
        var list = await api.GetAsync("sacco/appropriations");
        // Anything but an array gives an empty list rather than an error.
        return list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().Select(Read).ToList() : [];
    }

    /// <summary>One appropriation.</summary>
    public static async Task<Appropriation> AppropriationAsync(this LedgerApi api, long id) =>
        Read(await api.GetAsync($"sacco/appropriations/{id}"));

    /// <summary>
    /// The figures for proposing a split of one year's surplus. With no year end the server
    /// answers for the latest year it offers.
    /// </summary>
    public static async Task<AppropriationTemplate> AppropriationTemplateAsync(this LedgerApi api, string? yearEnd)
    {
        var t = await api.GetAsync("sacco/appropriations/template" +
            (string.IsNullOrEmpty(yearEnd) ? "" : "?yearEnd=" + Uri.EscapeDataString(yearEnd)));
        var products = t.TryGetProperty("shareProductOptions", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "name"))).ToList()
            : [];
        return new AppropriationTemplate(
            Date(t, "yearEnd"), Amount(t, "surplus"),
            t.TryGetProperty("statutoryReservePercent", out var pc) && pc.ValueKind == JsonValueKind.Number ? pc.GetDecimal() : 0m,
            Amount(t, "minimumStatutoryReserve"), Amount(t, "maximumShareTransferFund"),
            t.TryGetProperty("alreadyAppropriated", out var done) && done.ValueKind == JsonValueKind.True,
            products);
    }

    /// <summary>
    /// The year ends a proposal can be for, as yyyy-MM-dd: the one given first, then the same day
    /// of each earlier year — "2024-12-31" gives 2024-12-31, 2023-12-31 … 2020-12-31. A text that
    /// is no date is the only choice.
    /// </summary>
    public static IReadOnlyList<string> YearEnds(string yearEnd)
    {
        if (!DateOnly.TryParseExact(yearEnd, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            return [yearEnd];
        // AddYears keeps the day where it can, so a 29 February end reads 28 February in other years.
        return Enumerable.Range(0, YearsOffered)
            .Select(i => end.AddYears(-i).ToString(DateFormat, CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>
    /// Why a proposed split cannot go, checked against the template: a year with a surplus not
    /// yet appropriated, no negative amount, the reserve at least its minimum, the transfer fund
    /// at most its cap, the four together within the surplus, a share product for a dividend,
    /// and the AGM resolution given.
    /// </summary>
    public static IReadOnlyList<string> Validate(AppropriationTemplate template, long reserve, long transfer,
        long education, long dividend, long? productId, string resolution)
    {
        var errors = new List<string>();
        if (template.AlreadyAppropriated) errors.Add("This year's surplus has already been appropriated.");
        else if (template.Surplus <= 0) errors.Add("There is no surplus to appropriate for this year.");
        if (reserve < 0 || transfer < 0 || education < 0 || dividend < 0)
            errors.Add("No amount can be negative.");
        if (reserve < template.MinimumStatutoryReserve)
            errors.Add($"The statutory reserve is at least UGX {template.MinimumStatutoryReserve:N0}.");
        if (transfer > template.MaximumShareTransferFund)
            errors.Add($"The share transfer fund is at most UGX {template.MaximumShareTransferFund:N0}.");
        if (reserve + transfer + education + dividend > template.Surplus)
            errors.Add($"The amounts add up to more than the surplus of UGX {template.Surplus:N0}.");
        if (dividend > 0 && productId is null) errors.Add("Choose the share product paying the dividend.");
        if (string.IsNullOrWhiteSpace(resolution)) errors.Add("Enter the AGM resolution.");
        return errors;
    }

    /// <summary>
    /// The proposal to send. The share product travels only when one is chosen, and the
    /// resolution trimmed.
    /// </summary>
    public static Dictionary<string, object?> Body(string year, long reserve, long transfer, long education,
        long dividend, long? productId, string resolution)
    {
        var body = new Dictionary<string, object?>
        {
            ["yearEnd"] = year,
            ["statutoryReserve"] = reserve,
            ["shareTransferFund"] = transfer,
            ["educationFund"] = education,
            ["dividend"] = dividend,
            ["resolution"] = resolution.Trim(),
            ["dateFormat"] = DateFormat,
            ["locale"] = "en",
        };
        if (productId is not null) body["shareProductId"] = productId.Value;
        return body;
    }

    /// <summary>Proposes the split; the new appropriation's id, or 0 when the answer names none.</summary>
    public static async Task<long> ProposeAsync(this LedgerApi api, Dictionary<string, object?> body)
    {
        var r = await api.PostAsync("sacco/appropriations", body);
        return r.TryGetProperty("resourceId", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0;
    }

    /// <summary>Posts an approved proposal: the journal entry moves the amounts out of retained earnings.</summary>
    public static Task PostAppropriationAsync(this LedgerApi api, long id) =>
        api.PostAsync($"sacco/appropriations/{id}?command=post", new Dictionary<string, object?>());

    /// <summary>Deletes a proposal that is not posted.</summary>
    public static Task DeleteAppropriationAsync(this LedgerApi api, long id) =>
        api.DeleteAsync($"sacco/appropriations/{id}");

    /// <summary>An appropriation as the server sends it; a missing text reads "", a missing amount 0.</summary>
    internal static Appropriation Read(JsonElement a) => new(
        a.GetProperty("id").GetInt64(),
        Date(a, "yearEnd"),
        Amount(a, "surplus"),
        Amount(a, "statutoryReserve"),
        Amount(a, "shareTransferFund"),
        Amount(a, "educationFund"),
        Amount(a, "dividend"),
        Id(a, "shareProductId"),
        S(a, "shareProductName"),
        S(a, "resolution"),
        S(a, "status"),
        S(a, "proposedBy"),
        S(a, "postedBy"),
        S(a, "journalTransactionId"),
        Id(a, "dividendId"));

    /// <summary>A date as yyyy-MM-dd, whether sent as Fineract's [2024, 12, 31] or as text; otherwise "".</summary>
    private static string Date(JsonElement e, string n)
    {
        if (!e.TryGetProperty(n, out var v)) return "";
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 3)
            return new DateOnly(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32())
                .ToString(DateFormat, CultureInfo.InvariantCulture);
        // A timestamp keeps only its date part.
        return v.ValueKind == JsonValueKind.String && v.GetString() is { } s ? (s.Length > 10 ? s[..10] : s) : "";
    }

    /// <summary>A whole-shilling amount; a fraction is dropped, and anything but a number is 0.</summary>
    private static long Amount(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDecimal() : 0;

    private static long? Id(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    private static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
