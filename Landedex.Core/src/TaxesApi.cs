/*
 * Wraps the ledger's tax component and tax group endpoints as extension methods on LedgerApi.
 * Loaders turn the JSON into form models and option lists, reading strings through S and dates
 * through ParseDate. Forms are checked with Validate or ValidateGroup, then turned into request
 * bodies by Payload or GroupPayload, and Create/Update send them. Whether the form is being
 * created or edited changes what a component body carries: account links go only on create, and
 * the start date goes on edit only when its day changed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Taxes and tax groups (Accounting → Taxes). Account links are the flat dropdowns the system account catalogue provides.</summary>
public static class TaxesApi
{
    /// <summary>
    /// Every payload sends this pattern as "dateFormat" and also uses it to format its date
    /// strings, so the two always agree.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>The tax component form's option lists (glAccountTypeOptions / glAccountOptions).</summary>
    public static async Task<TaxComponentTemplate> TaxComponentTemplateAsync(this LedgerApi api) =>
        ComponentTemplate(await api.GetAsync("taxes/component/template"));

    internal static TaxComponentTemplate ComponentTemplate(JsonElement t)
    {
        // A missing glAccountTypeOptions gives an empty list rather than an error.
        var types = t.TryGetProperty("glAccountTypeOptions", out var tp)
            ? tp.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), GlAccountsApi.Title(S(o, "value")))).ToList()
            : [];
        var byType = new Dictionary<long, IReadOnlyList<Option>>();
        if (t.TryGetProperty("glAccountOptions", out var go))
        {
            // byType is keyed by account type ids 1 to 5, so the form can look up the option list
            // for the chosen debit or credit type. Labels join code and name, e.g. glCode "4000"
            // and name "Sales" give "4000 - Sales". A missing or non-array key gives an empty
            // list, and a missing glAccountOptions leaves the dictionary empty.
            foreach (var (type, key) in new[] { (1L, "assetAccountOptions"), (2L, "liabilityAccountOptions"), (3L, "equityAccountOptions"), (4L, "incomeAccountOptions"), (5L, "expenseAccountOptions") })
                byType[type] = go.TryGetProperty(key, out var ao) && ao.ValueKind == JsonValueKind.Array
                    ? ao.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "glCode") + " - " + S(o, "name"))).ToList()
                    : [];
        }
        return new TaxComponentTemplate(types, byType);
    }

    /// <summary>
    /// Returns user-facing messages, and an empty list means the form passes. Account checks run
    /// only on create because Payload drops account fields when editing.
    /// </summary>
    public static IReadOnlyList<string> Validate(TaxComponentForm f, bool editing)
    {
        var e = new List<string>();
        if (string.IsNullOrWhiteSpace(f.Name)) e.Add("Name is required.");
        // A null Percentage matches neither relational pattern, so null fails just as 0 or 150 do,
        // while exactly 100 passes.
        if (f.Percentage is not (> 0 and <= 100)) e.Add("Percentage must be more than 0 and at most 100.");
        if (f.StartDate is null) e.Add("Start Date is required.");
        if (!editing)
        {
            if (f.DebitAccountType != null && f.DebitAccountId is null) e.Add("Choose the debit account.");
            if (f.CreditAccountType != null && f.CreditAccountId is null) e.Add("Choose the credit account.");
        }
        return e;
    }

    /// <summary>The create/edit payload. Account links only travel on create.</summary>
    public static Dictionary<string, object?> Payload(TaxComponentForm f, bool editing)
    {
        // Percentage! assumes Validate has passed; a null value throws here.
        var body = new Dictionary<string, object?>
        {
            ["name"] = f.Name.Trim(),
            ["percentage"] = f.Percentage!.Value,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en"
        };
        // When editing, startDate is sent only if the day differs from the loaded one, with the
        // time part ignored. On create it is always sent, and a null StartDate throws.
        if (!editing || f.StartDate?.Date != f.OriginalStartDate?.Date) body["startDate"] = f.StartDate!.Value.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (editing) return body;
        // An unset account type is sent as an empty string, while account ids are left out
        // entirely when unset.
        body["debitAccountType"] = f.DebitAccountType?.ToString() ?? "";
        body["creditAccountType"] = f.CreditAccountType?.ToString() ?? "";
        if (f.DebitAccountId is { } d) body["debitAccountId"] = d;
        if (f.CreditAccountId is { } c) body["creditAccountId"] = c;
        return body;
    }

    public static async Task<TaxComponentForm> TaxComponentForEditAsync(this LedgerApi api, long id)
    {
        var t = await api.GetAsync($"taxes/component/{id}");
        // OriginalStartDate is read from the same field so Payload can tell whether the user
        // changed it. Account types and ids are not loaded; only the credit account's label is
        // kept, for display.
        return new TaxComponentForm
        {
            Name = S(t, "name"),
            Percentage = t.TryGetProperty("percentage", out var p) ? p.GetDecimal() : null,
            StartDate = t.TryGetProperty("startDate", out var sd) ? ParseDate(sd) : null,
            OriginalStartDate = t.TryGetProperty("startDate", out var sd2) ? ParseDate(sd2) : null,
            CreditAccountName = t.TryGetProperty("creditAccount", out var ca) && ca.ValueKind == JsonValueKind.Object ? S(ca, "glCode") + " - " + S(ca, "name") : null
        };
    }

    /// <summary>Creates the component; returns the new id.</summary>
    public static async Task<long> CreateTaxComponentAsync(this LedgerApi api, TaxComponentForm f)
    {
        var r = await api.PostAsync("taxes/component", Payload(f, false));
        // If the response has no resourceId, 0 is returned instead of throwing.
        return r.TryGetProperty("resourceId", out var id) ? id.GetInt64() : 0;
    }

    public static Task UpdateTaxComponentAsync(this LedgerApi api, long id, TaxComponentForm f) => api.PutAsync($"taxes/component/{id}", Payload(f, true));

    // ——— tax groups ———

    /// <summary>The components a new group can include (group template → taxComponents).</summary>
    public static async Task<IReadOnlyList<Option>> TaxComponentChoicesAsync(this LedgerApi api)
    {
        var t = await api.GetAsync("taxes/group/template");
        return t.TryGetProperty("taxComponents", out var c) ? c.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "name"))).ToList() : [];
    }

    /// <summary>A group for editing: its name and its component assignments (each with its start/end dates and the association id).</summary>
    public static async Task<(string Name, List<TaxGroupLine> Lines)> TaxGroupForEditAsync(this LedgerApi api, long id)
    {
        var d = await api.GetAsync($"taxes/group/{id}");
        // GetProperty throws if an association lacks its id or its nested taxComponent.
        var lines = d.TryGetProperty("taxAssociations", out var ta)
            ? ta.EnumerateArray().Select(a => new TaxGroupLine
            {
                AssociationId = a.GetProperty("id").GetInt64(),
                ComponentId = a.GetProperty("taxComponent").GetProperty("id").GetInt64(),
                ComponentName = S(a.GetProperty("taxComponent"), "name"),
                StartDate = a.TryGetProperty("startDate", out var sd) ? ParseDate(sd) : null,
                EndDate = a.TryGetProperty("endDate", out var ed) ? ParseDate(ed) : null
            }).ToList()
            : [];
        return (S(d, "name"), lines);
    }

    /// <summary>
    /// A line with an AssociationId already exists on the server; any other line is new and must
    /// have a start date.
    /// </summary>
    public static IReadOnlyList<string> ValidateGroup(string name, IReadOnlyList<TaxGroupLine> lines)
    {
        var e = new List<string>();
        if (string.IsNullOrWhiteSpace(name)) e.Add("Name is required.");
        if (lines.Count == 0) e.Add("Add at least one tax component.");
        if (lines.Any(l => l.AssociationId is null && l.StartDate is null)) e.Add("Every new tax component needs a start date.");
        return e;
    }

    /// <summary>The create/edit payload (taxComponents: objects with id+endDate, or taxComponentId+startDate).</summary>
    public static Dictionary<string, object?> GroupPayload(string name, IReadOnlyList<TaxGroupLine> lines) => new()
    {
        ["name"] = name.Trim(),
        ["dateFormat"] = DateFormat,
        ["locale"] = "en",
        ["taxComponents"] = lines.Where(l => l.AssociationId is not null || l.StartDate is not null).Select(l => l.AssociationId is { } aid
            ? (object?)new Dictionary<string, object?> { ["id"] = aid, ["endDate"] = l.EndDate?.ToString(DateFormat, CultureInfo.InvariantCulture) }
            : new Dictionary<string, object?> { ["taxComponentId"] = l.ComponentId, ["startDate"] = l.StartDate!.Value.ToString(DateFormat, CultureInfo.InvariantCulture) }).ToArray()
    };

    /// <summary>Creates the group; returns the new id.</summary>
    public static async Task<long> CreateTaxGroupAsync(this LedgerApi api, string name, IReadOnlyList<TaxGroupLine> lines)
    {
        // GroupPayload sends existing lines as id plus endDate (null when unset) and new lines as
        // taxComponentId plus startDate. New lines without a start date are left out of the body.
        var r = await api.PostAsync("taxes/group", GroupPayload(name, lines));
        return r.TryGetProperty("resourceId", out var id) ? id.GetInt64() : 0;
    }

    public static Task UpdateTaxGroupAsync(this LedgerApi api, long id, string name, IReadOnlyList<TaxGroupLine> lines) => api.PutAsync($"taxes/group/{id}", GroupPayload(name, lines));

    /// <summary>
    /// Accepts a three-number [year, month, day] array or a string DateTime can parse; anything
    /// else gives null. Out-of-range array numbers make the DateTime constructor throw.
    /// </summary>
    internal static DateTime? ParseDate(JsonElement d) => d.ValueKind switch
    {
        JsonValueKind.Array when d.GetArrayLength() == 3 => new DateTime(d[0].GetInt32(), d[1].GetInt32(), d[2].GetInt32()),
        JsonValueKind.String when DateTime.TryParse(d.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var x) => x,
        _ => null
    };

    /// <summary>
    /// Missing, null or non-string properties all read as an empty string, so callers never see
    /// null.
    /// </summary>
    private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
