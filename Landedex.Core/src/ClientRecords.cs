/*
 * Turns four client sub-resources from the ledger API (identifiers, family members, documents and
 * notes) into lists of display cards, each with a title, badges, labelled fields and a numeric id.
 * Each public async method fetches one path and passes the JSON to a matching internal mapper. The
 * mappers read properties through small helpers that return null for missing or wrong-typed
 * values. Badges and Fields then drop those nulls, so a card shows only the data that is present.
 * A response that is not a JSON array yields an empty list.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The identity documents, next of kin, documents and notes tabs of a client's detail.
/// </summary>
public static class ClientRecords
{
    public static async Task<IReadOnlyList<RecordCard>> IdentitiesAsync(
        this LedgerApi api, long clientId, CancellationToken ct = default) =>
        Identities(await api.GetAsync($"clients/{clientId}/identifiers", ct));

    public static async Task<IReadOnlyList<RecordCard>> NextOfKinAsync(
        this LedgerApi api, long clientId, CancellationToken ct = default) =>
        NextOfKin(await api.GetAsync($"clients/{clientId}/familymembers", ct));

    public static async Task<IReadOnlyList<RecordCard>> DocumentsAsync(
        this LedgerApi api, long clientId, CancellationToken ct = default) =>
        Documents(await api.GetAsync($"clients/{clientId}/documents", ct));

    public static async Task<IReadOnlyList<RecordCard>> NotesAsync(
        this LedgerApi api, long clientId, CancellationToken ct = default) =>
        Notes(await api.GetAsync($"clients/{clientId}/notes", ct));

    /// <summary>
    /// The title falls back to "Identity" when documentType is absent or is an object with neither
    /// a name nor a value string. The status code is cut down to its capitalised last dotted
    /// segment.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Identities(JsonElement list) => Items(list).Select(i =>
        new RecordCard(
            Title: Named(i, "documentType") ?? "Identity",
            Badges: Badges(StatusLabel(Text(i, "status"))),
            Fields: Fields(("ID Number", Text(i, "documentKey")), ("Description", Text(i, "description"))),
            Id: RecordId(i))).ToList();

    /// <summary>
    /// The title joins only the non-blank name parts with single spaces, so a missing middle name
    /// leaves no double space, and no parts give "". The Dependent badge appears only when
    /// isDependent is the JSON literal true. Coded fields accept either a code-value object or a
    /// plain string.
    /// </summary>
    internal static IReadOnlyList<RecordCard> NextOfKin(JsonElement list) => Items(list).Select(m =>
        new RecordCard(
            Title: string.Join(' ', new[] { Text(m, "firstName"), Text(m, "middleName"), Text(m, "lastName") }
                .Where(n => !string.IsNullOrWhiteSpace(n))),
            Badges: Badges(
                Named(m, "relationship") ?? Text(m, "relationship"),
                m.TryGetProperty("isDependent", out var dep) && dep.ValueKind == JsonValueKind.True ? "Dependent" : null),
            Fields: Fields(
                ("Mobile Number", Display.Phone(Text(m, "mobileNumber"))),
                ("Gender", Named(m, "gender") ?? Text(m, "gender")),
                ("Date Of Birth", m.TryGetProperty("dateOfBirth", out var b) ? Display.Date(b) : null),
                ("Age", Raw(m, "age")),
                ("Marital Status", Named(m, "maritalStatus") ?? Text(m, "maritalStatus")),
                ("Profession", Named(m, "profession") ?? Text(m, "profession")),
                ("Educational Qualification", Text(m, "qualification"))),
            Id: RecordId(m)))
        .ToList();

    internal static IReadOnlyList<RecordCard> Documents(JsonElement list) => Items(list).Select(d =>
        new RecordCard(
            Title: Text(d, "name") ?? Text(d, "fileName") ?? "Document",
            Badges: Array.Empty<string>(),
            Fields: Fields(("File", Text(d, "fileName")), ("Description", Text(d, "description"))),
            Id: RecordId(d))).ToList();

    /// <summary>
    /// A numeric createdOn is read as Unix milliseconds and formatted as a UTC date before
    /// Display.Date sees it; for example, 86400000 becomes "1970-01-02". A string is passed as is,
    /// and any other kind gives null, which drops the field.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Notes(JsonElement list) => Items(list).Select(n =>
        new RecordCard(
            Title: Text(n, "note") ?? "",
            Badges: Array.Empty<string>(),
            Fields: Fields(
                ("Created By", Text(n, "createdByUsername")),
                ("Created On", n.TryGetProperty("createdOn", out var c)
                    ? Display.Date(c.ValueKind == JsonValueKind.Number
                        ? DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(c.GetInt64()).UtcDateTime).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : c.ValueKind == JsonValueKind.String ? c.GetString() : null)
                    : null)),
            Id: RecordId(n))).ToList();

    /// <summary>"activeOnImportHaving.identification.received" → "Received".</summary>
    internal static string? StatusLabel(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // With no dot, LastIndexOf gives -1, so the slice starts at 0 and keeps the whole code;
        // "a.b.received" gives "received".
        var last = code[(code.LastIndexOf('.') + 1)..];
        // A code ending in a dot leaves an empty segment, which yields null instead of indexing
        // past the end.
        return last.Length == 0 ? null : char.ToUpperInvariant(last[0]) + last[1..];
    }

    /// <summary>
    /// A missing or non-numeric id becomes 0. GetInt64 throws if the number has a fraction or does
    /// not fit in a long.
    /// </summary>
    private static long RecordId(JsonElement e) =>
        e.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    private static IEnumerable<JsonElement> Items(JsonElement list) =>
        list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static IReadOnlyList<string> Badges(params string?[] values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).ToList();

    /// <summary>
    /// Keeps the labels in argument order and removes entries whose value is null or whitespace.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Fields(params (string, string?)[] fields) =>
        fields.Where(f => !string.IsNullOrWhiteSpace(f.Item2))
              .Select(f => KeyValuePair.Create(f.Item1, f.Item2!)).ToList();

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns the number's JSON text unchanged, so 42 becomes "42" without being parsed.
    /// </summary>
    private static string? Raw(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;

    /// <summary>A Fineract code value arrives as {"id":…, "name":…} or {"id":…, "value":…}.</summary>
    private static string? Named(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? (Text(v, "name") ?? Text(v, "value")) : null;
}
