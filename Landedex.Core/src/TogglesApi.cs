using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The settings screens built from three list/save calls. Each loads what the call
/// returns, keeps the original as the baseline, and writes back only what the user
/// changed — so selections you never touched are never resent.
/// </summary>
public static class TogglesApi
{
    internal static string Words(string code)
    {
        // Codes with underscores become title-cased words, e.g. "MAKER_CHECKER" gives "Maker
        // Checker"; empty pieces from doubled or edge underscores are dropped, so no empty word
        // reaches w[0].
        if (code.Contains('_'))
            return string.Join(' ', code.Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
        // Codes without underscores lose a trailing "BusinessEvent" before the catalog label
        // lookup; a code that is exactly that suffix leaves an empty stem.
        var stem = code.EndsWith("BusinessEvent", StringComparison.Ordinal)
            ? code[..^"BusinessEvent".Length]
            : code;
        return ProductCatalog.Label(stem);
    }

    /// <summary>
    /// Anything but an array, including the default element passed when a role response lacks
    /// permissionUsageData, yields an empty list rather than throwing.
    /// </summary>
    private static IReadOnlyList<ToggleItem> Permissions(JsonElement list) =>
        list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(p => new ToggleItem(
                S(p, "code"), Words(S(p, "code")), Words(S(p, "grouping")),
                p.TryGetProperty("selected", out var v) && v.ValueKind == JsonValueKind.True)).ToList()
            : [];

    /// <summary>What the user left alone can be left alone — only toggles that
    /// disagree with their baseline go back up, and each value is what the user
    /// asked for, never a copy of whatever the call handed us.</summary>
    public static IReadOnlyDictionary<string, bool> Changes(IReadOnlyList<ToggleItem> before,
        IReadOnlyDictionary<string, bool> now)
        => before
            .Where(b => now.TryGetValue(b.Key, out var on) && on != b.On)
            .ToDictionary(b => b.Key, b => now[b.Key]);

    /// <summary>
    /// A missing or non-string property reads as an empty string, so labels and keys never come
    /// back null.
    /// </summary>
    private static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    public static readonly ToggleSpec ExternalEvents = new(
        "External Events", "UPDATE_EXTERNAL_EVENT_CONFIGURATION",
        async (api, _) =>
        {
            var doc = await api.GetAsync("externalevents/configuration");
            // The group is the first word of the label, e.g. a type labelled "Loan Approved" is
            // grouped under "Loan".
            return doc.TryGetProperty("externalEventConfiguration", out var list)
                ? list.EnumerateArray().Select(x => new ToggleItem(
                    S(x, "type"), Words(S(x, "type")), Words(S(x, "type")).Split(' ')[0],
                    x.TryGetProperty("enabled", out var v) && v.ValueKind == JsonValueKind.True)).ToList()
                : [];
        },
        (api, _, changes) => api.PutAsync("externalevents/configuration",
            new { externalEventConfigurations = changes }),
        Scoped: false);

    /// <summary>
    /// The save goes to the same makerCheckerable query the load used, so the filter applies on
    /// both calls.
    /// </summary>
    public static readonly ToggleSpec MakerChecker = new(
        "Maker Checker Tasks Configuration", "PERMISSIONS_ROLE",
        async (api, _) => Permissions(await api.GetAsync("permissions?makerCheckerable=true")),
        (api, _, changes) => api.PutAsync("permissions?makerCheckerable=true",
            new { permissions = changes }));

    /// <summary>Role Permissions is the same screen for one chosen role.</summary>
    public static readonly ToggleSpec RolePermissions = new(
        "Role Permissions", "PERMISSIONS_ROLE",
        async (api, role) => Permissions(
            (await api.GetAsync($"roles/{role}/permissions")).TryGetProperty("permissionUsageData", out var p) ? p : default),
        (api, role, changes) => api.PutAsync($"roles/{role}/permissions",
            new { permissions = changes }),
        Scoped: true);
}
