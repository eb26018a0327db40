using System.Net.Http.Json;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Chart of accounts read and maintenance - the template
/// resource serves the account-type and usage cascades the creation
/// form needs, and account maintenance is endpoint for endpoint the
/// dialogs of a Fineract account detail page.</summary>
public static class GlAccountsApi
{
    // the tag-taxonomy keys run assets, liabilities, equity,
    // income, expenses - in the catalogue's id order
    private static readonly (long Id, string Key, string Tags)[] Keys =
    [
        (1, "assetHeaderAccountOptions", "allowedAssetsTagOptions"),
        (2, "liabilityHeaderAccountOptions", "allowedLiabilitiesTagOptions"),
        (3, "equityHeaderAccountOptions", "allowedEquityTagOptions"),
        (4, "incomeHeaderAccountOptions", "allowedIncomeTagOptions"),
        (5, "expenseHeaderAccountOptions", "allowedExpensesTagOptions"),
    ];

    /// <summary>Account-type catalogue: the five general-ledger account
    /// types, each carrying the account allowed as its header account
    /// and the tag taxonomy its sub-accounts are tagged from - one
    /// request drives the creation form's whole type cascade. The wire
    /// carries type names shouted; words already cased come through.</summary>
    public static async Task<GlTemplate> GlTemplateAsync(this LedgerApi api)
        => Template(await api.GetAsync("glaccounts/template"));

    /// <summary>
    /// The four lists are read in one pass; a key that is absent or not an array yields an empty
    /// list, so the form shows no options rather than failing.
    /// </summary>
    internal static GlTemplate Template(JsonElement t)
    {
        // Every option must carry a numeric id; an element without one throws.
        IReadOnlyList<Option> Items(string key, Func<JsonElement, string> name) =>
            t.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), name(o))).ToList()
                : new List<Option>();
        // Header and tag lists are keyed by account-type id 1 to 5 from Keys, so the form can look
        // up a cascade directly from the chosen type.
        return new GlTemplate(
            Items("accountTypeOptions", o => Title(S(o, "value"))),
            Items("usageOptions", o => Title(S(o, "value"))),
            Keys.ToDictionary(k => k.Id, k => Items(k.Key, o => S(o, "glCode") + " - " + S(o, "name"))),
            Keys.ToDictionary(k => k.Id, k => Items(k.Tags, o => S(o, "name"))));
    }

    /// <summary>One account's full detail - its row only (the page's
    /// template load is skipped), whose canEdit/canDisable/canDelete
    /// grants and closing balance drive the header actions. The type
    /// and usage carry their display names directly, cased;
    /// manualEntriesAllowed is absent for a header account.</summary>
    public static async Task<GlAccountDetail> GlAccountAsync(this LedgerApi api, long id)
        => Detail(await api.GetAsync($"glaccounts/{id}?template=false"));

    /// <summary>
    /// Missing strings read as empty and missing flags as false, so a sparse row still yields a
    /// detail.
    /// </summary>
    internal static GlAccountDetail Detail(JsonElement a)
    {
        // An absent type or usage reads as id 0 with an empty name.
        var type = IdName(a, "type");
        var usage = IdName(a, "usage");
        // a tag reads as an id/name object; a non-positive id means none
        var tag = a.TryGetProperty("tagId", out var g) && g.ValueKind == JsonValueKind.Object
            && g.TryGetProperty("id", out var gi) && gi.GetInt64() > 0
                ? g : default;
        // The parent is kept only when the wire gives a number; anything else reads as no parent.
        return new(a.GetProperty("id").GetInt64(), S(a, "name"), S(a, "glCode"),
            type.Id, type.Name, usage.Id, usage.Name,
            a.TryGetProperty("parentId", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : null,
            tag.ValueKind == JsonValueKind.Object ? tag.GetProperty("id").GetInt64() : null,
            tag.ValueKind == JsonValueKind.Object ? S(tag, "name") : null,
            a.TryGetProperty("manualEntriesAllowed", out var m) && m.ValueKind == JsonValueKind.True,
            S(a, "description"),
            a.TryGetProperty("disabled", out var d) && d.ValueKind == JsonValueKind.True);
    }

    /// <summary>The editable form pre-filled from an account, keyed off
    /// the detail's catalogue ids.</summary>
    public static GlForm FormFor(GlAccountDetail a) => new()
    {
        TypeId = a.TypeId, Name = a.Name, UsageId = a.UsageId,
        GlCode = a.Code, ParentId = a.ParentId, TagId = a.TagId,
        ManualEntries = a.ManualEntries, Description = a.Description,
    };

    /// <summary>The create flow's validation, one reason per message:
    /// type, name, usage and code are required.</summary>
    public static IReadOnlyList<string> Validate(GlForm f)
    {
        // All four checks run, so the user sees every missing field at once rather than one per
        // attempt.
        var issues = new List<string>();
        if (f.TypeId is null) issues.Add("Account Type is required.");
        if (string.IsNullOrWhiteSpace(f.Name)) issues.Add("Account Name is required.");
        if (f.UsageId is null) issues.Add("Account Usage is required.");
        if (string.IsNullOrWhiteSpace(f.GlCode)) issues.Add("GL Code is required.");
        return issues;
    }

    /// <summary>The JSON body a create or modify posts: type, name,
    /// usage, code, tag, manual entries and description always - an
    /// unset tag goes as an empty string; the parent only when there
    /// is one.</summary>
    public static Dictionary<string, object> Payload(GlForm f)
    {
        // Type and usage are dereferenced unchecked, so Validate must pass first or this throws;
        // the text fields are trimmed, and a null Name, GlCode or Description would throw.
        var body = new Dictionary<string, object>
        {
            ["type"] = f.TypeId!.Value,
            ["name"] = f.Name.Trim(),
            ["usage"] = f.UsageId!.Value,
            ["glCode"] = f.GlCode.Trim(),
            ["tagId"] = f.TagId?.ToString() ?? "",
            ["manualEntriesAllowed"] = f.ManualEntries,
            ["description"] = f.Description.Trim(),
        };
        // The parent key is left out rather than sent as null when the form has none.
        if (f.ParentId is { } p) body["parentId"] = p;
        return body;
    }

    /// <summary>Open a new general-ledger account; the wire answers
    /// resourceId, the account id.</summary>
    public static async Task<long> CreateGlAccountAsync(this LedgerApi api, GlForm f)
    {
        // A reply without resourceId yields 0, which callers can treat as no id.
        var reply = await api.PostAsync("glaccounts", Payload(f));
        return reply.TryGetProperty("resourceId", out var id) ? id.GetInt64() : 0;
    }

    /// <summary>Update an account; the same body an add sends.</summary>
    public static Task UpdateGlAccountAsync(this LedgerApi api, long id, GlForm f)
        => api.PutAsync($"glaccounts/{id}", Payload(f));

    /// <summary>Disable or re-enable - a one-field modify.</summary>
    public static Task SetGlAccountDisabledAsync(this LedgerApi api, long id, bool disabled)
        => api.PutAsync($"glaccounts/{id}", new { disabled });

    /// <summary>Delete an account.</summary>
    public static Task DeleteGlAccountAsync(this LedgerApi api, long id)
        => api.DeleteAsync($"glaccounts/{id}");

    /// <summary>Case an all-caps word the wire shouts: the first letter
    /// stays, the rest goes lower; words already cased come through
    /// unchanged.</summary>
    internal static string Title(string s)
        => s.Length > 1 && s.All(c => !char.IsLower(c))
            ? s[0] + s[1..].ToLowerInvariant() : s;

    /// <summary>
    /// A missing or non-string property reads as empty, never null.
    /// </summary>
    private static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>An account's type or usage reads as an id/value object
    /// whose name comes shouted - reduced here to the pair the detail
    /// and its header need.</summary>
    internal static (long Id, string Name) IdName(JsonElement a, string n)
        => a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Object
            ? (v.GetProperty("id").GetInt64(), Title(S(v, "value")))
            : (0, "");
}
