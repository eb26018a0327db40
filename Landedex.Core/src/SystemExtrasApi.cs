/*
 * Supplies the shared JSON string readers and the fixed template entity and type option lists that
 * the parsing and body-building code relies on.
 */
using System.Text.Json;

namespace Landedex.Core;

public static partial class SystemExtrasApi
{
    /// <summary>
    /// For an object value, a non-empty "name" wins, then "value". A string value is returned as
    /// is, and a missing field or any other kind gives "".
    /// </summary>
    private static string Name(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) ? v.ValueKind == JsonValueKind.Object ? S(v, "name") is { Length: > 0 } nm ? nm : S(v, "value")
                     : v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "" : "";

    /// <summary>
    /// These codes are the ones EntityId and TypeId return.
    /// </summary>
    public static readonly IReadOnlyList<Option> TemplateEntities = new Option[] { new(0, "Client"), new(1, "Loan") };
    public static readonly IReadOnlyList<Option> TemplateTypes = new Option[] { new(0, "Document"), new(1, "E-Mail"), new(2, "SMS") };

    // single-value string field, tolerating null / missing / non-string
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
