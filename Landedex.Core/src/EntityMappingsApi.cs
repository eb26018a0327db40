/*
 * Extension methods on LedgerApi wrap the backend's entitytoentitymapping endpoints: listing
 * mapping types, loading one side's entities as options, listing existing mappings, and creating,
 * updating or deleting one. Reads go through small JSON helpers that return null, zero or ""
 * instead of failing on absent or mistyped fields. Writes share the body built by Body, which
 * sends dates as yyyy-MM-dd strings along with matching dateFormat and locale fields. Validate is
 * a separate client-side check; the create and update methods don't call it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
namespace Landedex.Core;
/// <summary>One mapping classification as the backend reports it. The server doesn't expose
/// the type's label in the list, so the known types (Offices/Roles × products/fees) are
/// pre-seeded by code and the id is resolved from what the server returns.</summary>
public sealed record MappingType(long Id, string Code, string Label, string FromLabel, string FromPath, string ToLabel, string ToPath);
/// <summary>One from→to link.</summary>
public sealed record EntityMapping(long MapId, long FromId, long ToId, string FromEntity, string ToEntity, System.DateTime? StartDate, System.DateTime? EndDate);
/// <summary>The backend's entity-to-entity mapping endpoints — live data,
/// nothing hard-coded beyond the known type codes and the fixed `yyyy-MM-dd` date format the
/// backend parses mapping dates in.</summary>
public static class EntityMappingsApi
{
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// The seeded ids 1–5 are only placeholders: Types replaces each with the server's id and drops
    /// any entry the server doesn't list.
    /// </summary>
    private static readonly IReadOnlyList<MappingType> Known = new List<MappingType>
    {
        new(1, "office_access_to_loan_products", "Offices Loan Products", "Office", "offices", "Loan Products", "loanproducts"),
        new(2, "office_access_to_savings_products", "Offices Savings Products", "Office", "offices", "Saving Products", "savingsproducts"),
        new(3, "office_access_to_fees/charges", "Offices Charges/Fees", "Office", "offices", "Charges", "charges"),
        new(4, "role_access_to_loan_products", "Roles Loan Products", "Role", "roles", "Loan Products", "loanproducts"),
        new(5, "role_access_to_savings_products", "Roles Savings Products", "Role", "roles", "Saving Products", "savingsproducts")
    };

    /// <summary>The mapping classifications, resolved to live ids from the backend's list.</summary>
    public static async Task<IReadOnlyList<MappingType>> MappingTypesAsync(this LedgerApi api)
    {
        JsonElement list = await api.GetAsync("entitytoentitymapping");
        return Types(list);
    }
    internal static IReadOnlyList<MappingType> Types(JsonElement list)
    {
        if (list.ValueKind == JsonValueKind.Array)
        {
            // Each server element is matched to a Known entry by its "mappingTypes" code. A
            // missing or non-string code reads as "", which matches nothing. An element with an
            // unknown code or a non-numeric id becomes null, and OfType removes it. The result
            // keeps the server's order.
            return list.EnumerateArray().Select(t => { MappingType? m = Known.FirstOrDefault(k => k.Code == S(t, "mappingTypes")); long? id = N(t, "id"); return m is not null && id is not null ? m with { Id = id.Value } : null; }).OfType<MappingType>().ToList();
        }
        return new List<MappingType>();
    }

    /// <summary>One side's entity rows — the backend pages them, so unwrap pageItems first.</summary>
    public static async Task<IReadOnlyList<Option>> MappingSideAsync(this LedgerApi api, string path)
    {
        JsonElement res = await api.GetAsync(path);
        // The response may be a paged object with pageItems or a bare array. Anything else falls
        // through and yields an empty list on the next line.
        JsonElement arr = res.ValueKind == JsonValueKind.Object && res.TryGetProperty("pageItems", out JsonElement p) ? p : res;
        // Non-object rows are skipped, and a row without a string name gets "" as its label.
        return arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(x => new Option(N(x, "id")!.Value, S(x, "name"))).ToList() : (List<Option>)[];
    }

    /// <summary>The existing mappings of a type between a from/to pair.</summary>
    public static async Task<IReadOnlyList<EntityMapping>> EntityMappingsAsync(this LedgerApi api, long typeId, long fromId, long toId)
    {
        JsonElement list = await api.GetAsync($"entitytoentitymapping/{typeId}/{fromId}/{toId}");
        return Mappings(list);
    }
    internal static IReadOnlyList<EntityMapping> Mappings(JsonElement list)
    {
        if (list.ValueKind == JsonValueKind.Array)
        {
            // Missing ids fall back to 0, and dates that are absent or unparseable stay null. This
            // means callers can't tell a missing id from a real 0.
            return list.EnumerateArray().Select(m => new EntityMapping(N(m, "mapId") ?? 0, N(m, "fromId") ?? 0, N(m, "toId") ?? 0, S(m, "fromEntity"), S(m, "toEntity"), Day(m, "startDate"), Day(m, "endDate"))).ToList();
        }
        return new List<EntityMapping>();
    }

    /// <summary>Client-side pre-check of a mapping's inputs.</summary>
    public static IReadOnlyList<string> Validate(long? fromId, long? toId, System.DateTime? start, System.DateTime? end, string fromLabel, string toLabel)
    {
        List<string> e = new List<string>();
        if (fromId is null) e.Add($"{fromLabel} is required.");
        if (toId is null) e.Add($"{toLabel} is required.");
        // Only the date parts are compared, so an end later on the same day as the start still
        // passes. If either date is null, the check is skipped entirely.
        if (start is { } s && end is { } en && en.Date < s.Date) e.Add("End Date cannot be before Start Date.");
        return e;
    }

    /// <summary>The POST/PUT body for create/update.</summary>
    public static Dictionary<string, object?> Body(long fromId, long toId, System.DateTime? start, System.DateTime? end)
    {
        Dictionary<string, object?> body = new()
        {
            ["fromId"] = fromId,
            ["toId"] = toId,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en"
        };
        // A null date is left out of the body rather than sent as null. The invariant culture
        // keeps the digits and separators exactly as the yyyy-MM-dd format declared in dateFormat.
        if (start is { } s) body["startDate"] = s.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (end is { } en) body["endDate"] = en.ToString(DateFormat, CultureInfo.InvariantCulture);
        return body;
    }

    /// <summary>
    /// Create addresses the mapping type, while update and delete address the individual mapping by
    /// its mapId.
    /// </summary>
    public static Task CreateEntityMappingAsync(this LedgerApi api, long typeId, long fromId, long toId, System.DateTime? start, System.DateTime? end)
        => api.PostAsync($"entitytoentitymapping/{typeId}", Body(fromId, toId, start, end));
    public static Task UpdateEntityMappingAsync(this LedgerApi api, long mapId, long fromId, long toId, System.DateTime? start, System.DateTime? end)
        => api.PutAsync($"entitytoentitymapping/{mapId}", Body(fromId, toId, start, end));
    public static Task DeleteEntityMappingAsync(this LedgerApi api, long mapId)
        => api.DeleteAsync($"entitytoentitymapping/{mapId}");

    /// <summary>
    /// Day relies on Display.Date rendering the value in "d MMM yyyy" form with English month
    /// abbreviations. An empty result, or text in any other shape, gives null.
    /// </summary>
    private static System.DateTime? Day(JsonElement e, string n) => e.TryGetProperty(n, out JsonElement d) && Display.Date(d) is { Length: > 0 } t && System.DateTime.TryParseExact(t, "d MMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out System.DateTime h) ? h : (System.DateTime?)null;
    /// <summary>
    /// N returns null for a non-object element, a missing property, or a non-number value, so
    /// callers can pick their own default.
    /// </summary>
    private static long? N(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
    /// <summary>
    /// S never returns null: a missing, non-string or null value gives "".
    /// </summary>
    private static string S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
