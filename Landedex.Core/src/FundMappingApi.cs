using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Fund mapping: loans grouped by office and product whose outstanding amount, or its share of
/// what is to be repaid, meets a condition — Fineract's ad hoc loan search
/// (<c>GET search/template</c>, <c>POST search/advance</c>).
/// </summary>
public static class FundMappingApi
{
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>The comparisons the search accepts, "between" first; the text is sent as it is.</summary>
    public static readonly IReadOnlyList<string> Conditions = ["between", "<=", ">=", "<", ">", "="];

    /// <summary>The loan statuses the search accepts, each with its label; "all" drops the status filter.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> Statuses =
    [
        ("all", "All"),
        ("active", "Active"),
        ("overpaid", "Overpaid"),
        ("closed", "Closed (Obligations Met)"),
        ("writeoff", "Closed (Written-Off)"),
    ];

    /// <summary>Which of a loan's dates the from–to range applies to.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> DateOptions =
    [
        ("approvalDate", "Approval Date"),
        ("createdDate", "Creation Date"),
        ("disbursalDate", "Disbursement Date"),
    ];

    /// <summary>The offices and loan products to search among.</summary>
    public static async Task<(IReadOnlyList<Option> Offices, IReadOnlyList<Option> Products)> FundMappingTemplateAsync(
        this LedgerApi api)
    {
        var t = await api.GetAsync("search/template");
        return (Options(t, "offices"), Options(t, "loanProducts"));
    }

    /// <summary>
    /// Why the query cannot be sent: the from date after the to date, or a ticked condition
    /// missing its value — one value, or a minimum and a maximum for "between" — or with a negative
    /// value or a minimum above its maximum.
    /// </summary>
    public static IReadOnlyList<string> Validate(FundMappingQuery query)
    {
        var errors = new List<string>();
        if (query.From.Date > query.To.Date) errors.Add("The from date is after the to date.");
        if (query.ByPercentage)
            Check(errors, "percentage", query.PercentageCondition, query.Percentage, query.MinPercentage, query.MaxPercentage);
        if (query.ByAmount)
            Check(errors, "amount", query.AmountCondition, query.Amount, query.MinAmount, query.MaxAmount);
        return errors;
    }

    private static void Check(List<string> errors, string what, string condition, decimal? value, decimal? min, decimal? max)
    {
        if (condition == "between")
        {
            if (min is null || max is null) errors.Add($"Enter the minimum and maximum outstanding {what}.");
            else if (min < 0 || max < 0) errors.Add($"The outstanding {what} cannot be negative.");
            else if (min > max) errors.Add($"The minimum outstanding {what} is above the maximum.");
        }
        else if (value is null) errors.Add($"Enter the outstanding {what}.");
        else if (value < 0) errors.Add($"The outstanding {what} cannot be negative.");
    }

    /// <summary>The loans meeting the query, one row per office and product.</summary>
    public static async Task<IReadOnlyList<FundMappingRow>> FundMappingAsync(this LedgerApi api, FundMappingQuery query)
    {
        var rows = await api.PostAsync("search/advance", Body(query));
        return rows.ValueKind == JsonValueKind.Array
            ? rows.EnumerateArray().Select(r => new FundMappingRow(
                S(r, "officeName"), S(r, "loanProductName"),
                r.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : 0,
                SavingsApi.Ugx(r.TryGetProperty("loanOutStanding", out var o) ? o : null),
                r.TryGetProperty("percentage", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetDecimal().ToString("0.##", CultureInfo.InvariantCulture) + "%" : "")).ToList()
            : [];
    }

    /// <summary>
    /// The search body. Empty status, product and office lists are left out, since the server
    /// refuses an empty list, and leaving one out puts no limit on it; an unticked condition
    /// sends only its flag.
    /// </summary>
    internal static Dictionary<string, object?> Body(FundMappingQuery q)
    {
        var body = new Dictionary<string, object?>
        {
            ["entities"] = new[] { "loans" },
            ["loanDateOption"] = q.DateOption,
            ["loanFromDate"] = q.From.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["loanToDate"] = q.To.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["includeOutStandingAmountPercentage"] = q.ByPercentage,
            ["includeOutstandingAmount"] = q.ByAmount,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en",
        };
        if (q.Statuses.Count > 0) body["loanStatus"] = q.Statuses;
        if (q.Products.Count > 0) body["loanProducts"] = q.Products;
        if (q.Offices.Count > 0) body["offices"] = q.Offices;
        if (q.ByPercentage)
        {
            body["outStandingAmountPercentageCondition"] = q.PercentageCondition;
            if (q.PercentageCondition == "between")
            {
                body["minOutStandingAmountPercentage"] = q.MinPercentage;
                body["maxOutStandingAmountPercentage"] = q.MaxPercentage;
            }
            else body["outStandingAmountPercentage"] = q.Percentage;
        }
        if (q.ByAmount)
        {
            body["outstandingAmountCondition"] = q.AmountCondition;
            if (q.AmountCondition == "between")
            {
                body["minOutstandingAmount"] = q.MinAmount;
                body["maxOutstandingAmount"] = q.MaxAmount;
            }
            else body["outstandingAmount"] = q.Amount;
        }
        return body;
    }

    private static IReadOnlyList<Option> Options(JsonElement e, string name) =>
        e.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "name"))).ToList()
            : [];

    private static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
