using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Landedex.Core;

/// <summary>
/// Metadata-driven editors / viewers for Fineract resources. The screen specs
/// are inert data, and the engine renders, reads, validates and saves any of them.
/// </summary>
public static class ProductForms
{
    /// <summary>Fields whose When predicate says so <em>right now</em>.</summary>
    public static IEnumerable<FieldSpec> Shown(FormSpec spec, FormValues v)
        => spec.Fields.Where(f => f.When?.Invoke(v) ?? true);

    /// <summary>
    /// The picklist for a choice/account field. Options resolve against the
    /// product's own template - its lookup lists and its GL accounts - so a
    /// field never carries a literal list the server already owns.
    /// </summary>
    public static IReadOnlyList<Option> Choices(JsonElement template, FieldSpec f)
    {
        if (f.Fixed is { } fixed0) return fixed0;

        if (f.Kind == FieldKind.Account)
        {
            var map = template.TryGetProperty("accountingMappingOptions", out var m)
                ? m : default;
            // A template with no accounting mappings, or no list for this field, gives an empty
            // picklist rather than an error.
            if (map.ValueKind != JsonValueKind.Object ||
                !map.TryGetProperty($"{f.Options}AccountOptions", out var list))
                return [];
            return list.EnumerateArray()
                .Select(a => new Option(a.GetProperty("id").GetInt64(),
                    $"{S(a, "glCode")} - {S(a, "name")}"))
                .ToList();
        }

        // A '.*' suffix joins every array-valued property of a group,
        // one option per id.
        var key = f.Kind == FieldKind.Charges ? "chargeOptions" : f.Options!;
        if (key.EndsWith(".*", StringComparison.Ordinal))
        {
            // key[..^2] drops the ".*", so "x.*" looks up property "x".
            if (!template.TryGetProperty(key[..^2], out var group) ||
                group.ValueKind != JsonValueKind.Object)
                return [];
            return group.EnumerateObject()
                .Where(p => p.Value.ValueKind == JsonValueKind.Array)
                .SelectMany(p => p.Value.EnumerateArray())
                .GroupBy(o => o.GetProperty("id").GetInt64())
                .Select(g => new Option(g.Key, S(g.First(), "value")))
                .ToList();
        }

        // A '+' joins independent arrays.
        var arrays = key.Split('+')
            .SelectMany(k => template.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray() : Enumerable.Empty<JsonElement>())
            .ToList();
        // When no plain array matches, the key may name a paged response; its pageItems become the
        // options.
        if (arrays.Count == 0 && template.TryGetProperty(key, out var obj) &&
            obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty("pageItems", out var page))
            arrays = page.EnumerateArray().ToList();
        if (arrays.Count == 0) return [];
        // An item without a numeric id takes its position as the id, so a list of bare labels
        // still yields distinct options, 0, 1, 2 and so on.
        return arrays.Select((o, i) => new Option(
                o.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                    ? id.GetInt64() : i,
                S(o, "value") is { Length: > 0 } value ? value
                    : S(o, "name") is { Length: > 0 } name ? name
                    : S(o, "displayLabel") is { Length: > 0 } l2 ? l2
                    : S(o, "displayName") is { Length: > 0 } l3 ? l3
                    : S(o, "classification") is { Length: > 0 } l4 ? l4
                    : S(o, "description") is { Length: > 0 } l5 ? l5
                    : S(o, "code")))
            .ToList();
    }

    /// <summary>
    /// The code picklist for a field: its fixed codes, or the codes of the
    /// template array it names.
    /// </summary>
    public static IReadOnlyList<string> Codes(JsonElement template, FieldSpec f)
    {
        if (f.FixedCodes is { } fixed0) return fixed0;
        if (!template.TryGetProperty(f.Options!, out var list) ||
            list.ValueKind != JsonValueKind.Array) return [];
        return list.EnumerateArray().Select(o => S(o, "code")).ToList();
    }

    /// <summary>The product's own currency choices, falling back to UGX
    /// when the template offers none.</summary>
    public static IReadOnlyList<string> Currencies(JsonElement template) =>
        template.TryGetProperty("currencyOptions", out var list)
            ? list.EnumerateArray().Select(c => S(c, "code")).ToList()
            : ["UGX"];

    /// <summary>The record's own values, keyed by the form's fields.</summary>
    public static FormValues Read(FormSpec spec, JsonElement e)
    {
        var v = new FormValues();
        foreach (var f in spec.Fields)
        {
            // Read, when set, overrides the field's Key as the path into the record; the value is
            // still stored under Key.
            var raw = ProductCatalog.At(e, f.Read ?? f.Key);
            v[f.Key] = f.Kind switch
            {
                // 'currencyCode' reads the record's currency code, whatever the field kind.
                _ when f.Key == "currencyCode" =>
                    ProductCatalog.At(e, "currency.code") is { ValueKind: JsonValueKind.String } cc
                        ? cc.GetString() : f.Default ?? "UGX",
                FieldKind.Integer => raw.ValueKind == JsonValueKind.Number ? raw.GetInt64() : f.Default,
                FieldKind.Decimal or FieldKind.Money => raw.ValueKind == JsonValueKind.Number
                    ? raw.GetDecimal() : f.Default,
                FieldKind.Bool => raw.ValueKind == JsonValueKind.True ||
                    (raw.ValueKind != JsonValueKind.False && f.Default is true),
                FieldKind.Choice or FieldKind.Account => raw.ValueKind switch
                {
                    JsonValueKind.Object => raw.TryGetProperty("id", out var id) &&
                        id.ValueKind == JsonValueKind.Number ? id.GetInt64() : f.Default,
                    JsonValueKind.Number => raw.GetInt64(),
                    _ => f.Default,
                },
                FieldKind.Ids => raw.ValueKind == JsonValueKind.Array
                    ? raw.EnumerateArray().Select(x => x.GetProperty("id").GetInt64()).ToList() : new List<long>(),
                FieldKind.Charges => raw.ValueKind == JsonValueKind.Array
                    ? raw.EnumerateArray().Select(x => x.GetProperty("id").GetInt64()).ToList() : new List<long>(),
                FieldKind.Date => TaxesApi.ParseDate(raw) is { } d ? d
                    : f.Required ? DateTime.Today : (DateTime?)null,
                FieldKind.Code => raw.ValueKind switch
                {
                    // An enumeration value reads out as id+code+value; the
                    // form tracks just the code, its wire form.
                    JsonValueKind.Object => S(raw, "code") is { Length: > 0 } c ? c : null,
                    JsonValueKind.String => raw.GetString(),
                    _ => f.Default,
                },
                _ => raw.ValueKind == JsonValueKind.String ? raw.GetString() : f.Default,
            };
        }

        // OnRead runs after every field has been read, so it can adjust or derive values from the
        // full set.
        spec.OnRead?.Invoke(v, e);
        return v;
    }

    /// <summary>
    /// The client-side checks: required fields, maximum lengths and
    /// non-negative numbers.
    /// </summary>
    public static IReadOnlyList<string> Validate(FormSpec spec, FormValues v)
    {
        var errors = new List<string>();
        foreach (var f in Shown(spec, v))
        {
            var value = v.GetValueOrDefault(f.Key);
            // A whitespace-only string or an empty id list counts as missing, just as null does.
            if (f.Required && (value is null || value is string r && string.IsNullOrWhiteSpace(r)
                    || value is List<long> { Count: 0 }))
                errors.Add($"{f.Label} is required.");
            // Length is measured after trimming, which matches the trimmed string that Payload
            // sends.
            if (f.MaxLength is { } max && value is string s && s.Trim().Length > max)
                errors.Add($"{f.Label} can be at most {max} characters.");
            // Every shown numeric field is checked, required or not, so no decimal or long value
            // may go out negative.
            if (value is decimal d && d < 0 || value is long n && n < 0)
                errors.Add($"{f.Label} cannot be negative.");
        }
        return errors;
    }

    /// <summary>
    /// The HTTP body for one submission. Null values and blank optional
    /// strings are left out; fields the companion saves are skipped.
    /// </summary>
    public static Dictionary<string, object?> Payload(FormSpec spec, FormValues v)
    {
        var body = new Dictionary<string, object?>();
        if (spec.Locale) body["locale"] = "en";
        foreach (var f in Shown(spec, v))
        {
            if (spec.Companion?.Keys.Contains(f.Key) == true) continue;   // the sub-form posts these
            var value = v.GetValueOrDefault(f.Key);
            switch (value)
            {
                case null: continue;
                // A blank required string is still sent, so the server sees the field as blank
                // instead of absent.
                case string s when s.Trim().Length == 0 && !f.Required: continue;
                // Every date goes out as, for example, 2024-03-05, together with a matching
                // dateFormat entry, so the server parses it the same way.
                case DateTime d: body[f.Key] = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); body["dateFormat"] = "yyyy-MM-dd"; continue;
                case List<long> ids when f.Kind == FieldKind.Ids:
                    body[f.Key] = ids.ToArray(); continue;
                case List<long> ids when f.Kind == FieldKind.Charges:
                    // The wire entry is an object, not a bare id.
                    body[f.Key] = ids.Select(id => (object)new { id }).ToArray(); continue;
                // Codes and other strings reach this case only when they are not blank, or are
                // required.
                case string code:
                    // Strings go out trimmed.
                    body[f.Key] = code.Trim(); continue;
                default:
                    body[f.Key] = value; continue;
            }
        }
        // Shape may rewrite the body or replace it; a null result falls back to the unshaped body.
        return spec.Shape?.Invoke(body, v) ?? body;
    }

    /// <summary>
    /// A screen load: the record (or the template for a new one), overlaid
    /// with the template's entries an edit's record lacks, plus every
    /// '@'-named option endpoint under its own key.
    /// </summary>
    public static async Task<(JsonElement Template, FormValues Values)> LoadFormAsync(
        this LedgerApi api, FormSpec spec, long? id)
    {
        // On a single-record screen, the endpoint serves as both record and template, and no id is
        // used.
        var path = spec.Single ? spec.Endpoint
            : id is { } key ? $"{spec.Endpoint}/{key}?template=true"
            : spec.Template == ""                      // an empty template path: nothing to load
                ? null : $"{spec.Template ?? spec.Endpoint + "/template"}";
        // With no template to load, an empty object stands in, so every field reads its default.
        var record = path is null
            ? JsonDocument.Parse("{}").RootElement
            : await api.GetAsync(path);
        var node = Wrap(record);
        // Only an edit or a single-record screen overlays the separate template; a create already
        // loaded it as the record itself. Record entries win, since ??= fills only missing or null
        // keys.
        if ((id is not null || spec.Single) && spec.Template is { Length: > 0 } ctPath)
            foreach (var e in Wrap(await api.GetAsync(ctPath)))
                node[e.Key] ??= e.Value?.DeepClone();
        // Each '@'-named endpoint is fetched once, even if several fields name it, and is stored
        // under its full '@' key, so Choices can look it up by that same key.
        foreach (var o in spec.Fields.Select(f => f.Options)
                     .Where(o => o?.StartsWith('@') ?? false).Distinct())
            node[o!] = JsonNode.Parse((await api.GetAsync(o![1..])).GetRawText());
        // The merged node is serialised and parsed back so that callers get a JsonElement like the
        // one the engine reads elsewhere.
        var template = JsonDocument.Parse(node.ToJsonString()).RootElement;
        // Values come from the raw record, not the merged template, so template defaults never
        // show up as saved values.
        var values = Read(spec, record);
        if (id is { } recordId && spec.Companion is { } companion)
            await companion.Read(api, recordId, values);
        return (template, values);
    }

    /// <summary>A response as a JSON object: a bare array goes under
    /// "options", anything else is taken verbatim.</summary>
    static JsonObject Wrap(JsonElement e) => e.ValueKind == JsonValueKind.Array
        ? new JsonObject { ["options"] = JsonNode.Parse(e.GetRawText()) }
        : JsonNode.Parse(e.GetRawText())!.AsObject();

    /// <summary>Save a form: a single-record screen is PUT to its endpoint,
    /// an edit is PUT to the record, a create is POSTed and its resourceId
    /// returned. The companion then saves its part.</summary>
    public static async Task<long> SaveFormAsync(this LedgerApi api, FormSpec spec, FormValues v, long? id)
    {
        if (spec.Single)
        {
            await api.PutAsync(spec.Endpoint, Payload(spec, v));
            // A single-record screen has no record id, so 0 is returned and no companion save
            // runs.
            return 0;
        }
        long saved;
        if (id is { } key)
        {
            await api.PutAsync($"{spec.Endpoint}/{key}", Payload(spec, v));
            saved = key;
        }
        else
        {
            var r = await api.PostAsync(spec.Endpoint, Payload(spec, v));
            // A missing resourceId leaves saved at 0, and the companion is then skipped because it
            // needs a real id.
            saved = r.TryGetProperty("resourceId", out var rid) ? rid.GetInt64() : 0;
        }
        if (spec.Companion is { } companion && saved > 0)
            await companion.Save(api, saved, v);
        return saved;
    }

    static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
}
