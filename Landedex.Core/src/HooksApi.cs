/*
 * Reads, validates, builds and saves hook definitions through LedgerApi extension methods that
 * call the hooks endpoints. HookTemplateAsync and HookAsync fetch JSON and pass it to Template and
 * Read. These turn it into records, using empty strings, empty lists, false or 0 wherever a
 * property is missing or has the wrong JSON kind. To save, a caller checks input with Validate
 * against the chosen template and builds the request dictionary with Body. SaveHookAsync then
 * posts a new hook or puts an existing one.
 */
using System.Text.Json;

namespace Landedex.Core;

public sealed record HookGrouping(string Name, IReadOnlyList<(string Name, IReadOnlyList<string> Actions)> Entities);
public sealed record HookEvent(string Entity, string Action);
public sealed record Hook(long Id, string Name, string DisplayName, bool Active,
    IReadOnlyDictionary<string, string> Config, IReadOnlyList<HookEvent> Events);

public static class HooksApi
{
    // Trigger templates + the entity catalog.
    public static async Task<(IReadOnlyList<HookTemplate> Templates, IReadOnlyList<HookGrouping> Groupings)> HookTemplateAsync(this LedgerApi api)
    {
        var (templates, groupings) = (Template(await api.GetAsync("hooks/template")));
        return (templates, groupings);
    }

    internal static (IReadOnlyList<HookTemplate> Templates, IReadOnlyList<HookGrouping> Groupings) Template(JsonElement t)
    {
        // A schema field counts as optional only when "optional" is the JSON literal true. A
        // missing value, false or a string all make the field required.
        IReadOnlyList<HookTemplate> templates = t.TryGetProperty("templates", out var ts) && ts.ValueKind == JsonValueKind.Array
            ? ts.EnumerateArray().Select(x => new HookTemplate(S(x, "name"),
                x.TryGetProperty("schema", out var sc) && sc.ValueKind == JsonValueKind.Array
                    ? sc.EnumerateArray().Select(f => (S(f, "fieldName"), f.TryGetProperty("optional", out var o) && o.ValueKind == JsonValueKind.True)).ToList()
                    : new List<(string, bool)>())).ToList()
            : new List<HookTemplate>();

        // Action entries that are JSON null become empty strings, and an entity without an actions
        // array gets an empty action list.
        IReadOnlyList<HookGrouping> groupings = t.TryGetProperty("groupings", out var gs) && gs.ValueKind == JsonValueKind.Array
            ? gs.EnumerateArray().Select(g => new HookGrouping(S(g, "name"),
                g.TryGetProperty("entities", out var es) && es.ValueKind == JsonValueKind.Array
                    ? es.EnumerateArray().Select(e => (S(e, "name"),
                        (IReadOnlyList<string>)(e.TryGetProperty("actions", out var acs) && acs.ValueKind == JsonValueKind.Array
                            ? acs.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>()))).ToList()
                    : new List<(string, IReadOnlyList<string>)>())).ToList()
            : new List<HookGrouping>();

        return (templates, groupings);
    }

    public static async Task<Hook> HookAsync(this LedgerApi api, long id) => Read(await api.GetAsync($"hooks/{id}"));

    internal static Hook Read(JsonElement h)
    {
        // When several config entries share a fieldName, only the first one's fieldValue is kept,
        // so the duplicates never make ToDictionary throw.
        IReadOnlyDictionary<string, string> config = h.TryGetProperty("config", out var cs) && cs.ValueKind == JsonValueKind.Array
            ? cs.EnumerateArray().GroupBy(x => S(x, "fieldName")).ToDictionary(g => g.Key, g => S(g.First(), "fieldValue"))
            : new Dictionary<string, string>();
        IReadOnlyList<HookEvent> events = h.TryGetProperty("events", out var evs) && evs.ValueKind == JsonValueKind.Array
            ? evs.EnumerateArray().Select(x => new HookEvent(S(x, "entityName"), S(x, "actionName"))).ToList()
            : new List<HookEvent>();
        return new Hook(
            h.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
            S(h, "name"), S(h, "displayName"),
            h.TryGetProperty("isActive", out var act) && act.ValueKind == JsonValueKind.True, config, events);
    }

    public static Dictionary<string, object?> Body(string name, string displayName, bool active, IReadOnlyDictionary<string, string> config, IReadOnlyList<HookEvent> events)
    {
        // Config entries that are blank after trimming are dropped, and the rest are sent trimmed;
        // for example {url:" x ", token:"  "} becomes {url:"x"}.
        var c = config.Where(kv => kv.Value.Trim().Length > 0).ToDictionary(kv => kv.Key, kv => (object?)kv.Value.Trim());
        return new()
        {
            ["name"] = name,
            ["displayName"] = displayName.Trim(),
            ["isActive"] = active,
            ["config"] = c,
            ["events"] = events.Select(e => (object?)new Dictionary<string, object?> { ["entityName"] = e.Entity, ["actionName"] = e.Action }).ToArray(),
        };
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first one, and an empty result means the
    /// input passes. Only the template's non-optional fields are required, and a field missing from
    /// config counts as blank.
    /// </summary>
    public static IReadOnlyList<string> Validate(HookTemplate template, string displayName, IReadOnlyDictionary<string, string> config, IReadOnlyList<HookEvent> events)
    {
        var problems = new List<string>();
        if (displayName.Trim().Length == 0) problems.Add("Display Name is required.");
        foreach (var (field, optional) in template.Fields)
            if (!optional && config.GetValueOrDefault(field, "").Trim().Length == 0) problems.Add(field + " is required.");
        if (events.Count == 0) problems.Add("Add at least one event.");
        return problems;
    }

    public static async Task<long> SaveHookAsync(this LedgerApi api, long? id, Dictionary<string, object?> body)
    {
        var j = (id is { } i) ? (await api.PutAsync($"hooks/{i}", body)) : (await api.PostAsync("hooks", body));
        // The id comes from a numeric resourceId in the response. Without one, an update returns
        // the id that was passed in and a create returns 0.
        return j.TryGetProperty("resourceId", out var rid) && rid.ValueKind == JsonValueKind.Number ? rid.GetInt64() : (id ?? 0);
    }

    public static Task DeleteHookAsync(this LedgerApi api, long id) => api.DeleteAsync($"hooks/{id}");

    /// <summary>
    /// Returns "" unless e is an object whose property n is a JSON string, so numbers and nulls
    /// read as empty.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
}
