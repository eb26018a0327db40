/*
 * Wraps the ledger's message-template and entity-datatable-check endpoints as extension methods on
 * LedgerApi. Responses are parsed into records, and missing or mistyped fields fall back to 0, an
 * empty string or an empty list through the S and Name helpers. For writes, callers build a body
 * with TemplateBody or CheckBody and pass it to the matching create or update method. EntityId and
 * TypeId turn display names into the numeric codes those bodies carry.
 */
using System.Linq;
using System.Text.Json;

namespace Landedex.Core;

// ── message templates ────────────────────────────────
public static partial class SystemExtrasApi
{
    public static async Task<IReadOnlyList<MessageTemplate>> TemplatesAsync(this LedgerApi api)
    {
        var j = await api.GetAsync("templates");
        // Any response that is not a JSON array yields an empty list instead of throwing.
        return j.ValueKind == JsonValueKind.Array ? j.EnumerateArray().Select(Template).ToList() : [];
    }

    /// <summary>
    /// A missing id becomes 0, and a mapper order that is absent or not a number becomes 0. Entity
    /// and type go through Name, so either an object with name/value or a plain string is accepted.
    /// </summary>
    internal static MessageTemplate Template(JsonElement t) =>
        new(t.TryGetProperty("id", out var i) ? i.GetInt64() : 0, S(t, "name"), Name(t, "entity"),
            Name(t, "type"), S(t, "text"),
            t.TryGetProperty("mappers", out var ms) && ms.ValueKind == JsonValueKind.Array
                ? ms.EnumerateArray().Select(x => new TemplateMapper(
                    x.TryGetProperty("mapperorder", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0,
                    S(x, "mapperkey"), S(x, "mappervalue"))).ToList()
                : []);

    /// <summary>
    /// Any nonzero entity selects the loan mapper. The doubled braces in the interpolated string
    /// emit a literal {{loanId}}, so tenant "default" gives
    /// "loans/{{loanId}}?associations=all&amp;tenantIdentifier=default".
    /// </summary>
    public static TemplateMapper DefaultMapper(long entity, string tenant) =>
        entity != 0 ? new(0, "loan", $"loans/{{{{loanId}}}}?associations=all&tenantIdentifier={tenant}")
                    : new(0, "client", $"clients/{{{{clientId}}}}?tenantIdentifier={tenant}");

    public static Dictionary<string, object> TemplateBody(string name, long entity, long type, string text,
        IReadOnlyList<TemplateMapper> mappers) => new()
        {
            ["name"] = name.Trim(), ["entity"] = entity, ["type"] = type, ["text"] = text,
            ["mappers"] = mappers.Select((m, i) => (object)new Dictionary<string, object>
            {
                ["mappersorder"] = i, ["mapperskey"] = m.Key, ["mappersvalue"] = m.Value
            }).ToArray()
        };

    public static Task CreateTemplateAsync(this LedgerApi api, Dictionary<string, object> body) =>
        api.PostAsync("templates", body);
    public static Task UpdateTemplateAsync(this LedgerApi api, long id, Dictionary<string, object> body) =>
        api.PutAsync($"templates/{id}", body);
    public static Task DeleteTemplateAsync(this LedgerApi api, long id) =>
        api.DeleteAsync($"templates/{id}");

    /// <summary>
    /// Only "loan", in any letter case, gives 1; every other name, including unknown ones, maps to
    /// 0, the client code in TemplateEntities.
    /// </summary>
    public static long EntityId(string name) => name.Equals("loan", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
    /// <summary>
    /// "email" and "e-mail" give 1 and "sms" gives 2. Anything else, including "Document", falls to
    /// 0, matching the codes in TemplateTypes.
    /// </summary>
    public static long TypeId(string name) => name.ToUpperInvariant() switch { "EMAIL" or "E-MAIL" => 1L, "SMS" => 2L, _ => 0L };
}

// ── entity data checks ───────────────────────────────
/// <summary>An "entity data check": a datatable whose rows must be supplied
/// when clients / loans / groups / savings transition to a status.</summary>
public sealed record EntityCheck(long Id, string Entity, string Status, string Datatable, string? Product, bool SystemDefined);

public sealed record EntityCheckTemplate(
    IReadOnlyDictionary<string, IReadOnlyList<Option>> Statuses,
    IReadOnlyList<(string Entity, string DataTableName)> Datatables,
    IReadOnlyList<Option> LoanProducts,
    IReadOnlyList<Option> SavingsProducts);

public static partial class SystemExtrasApi
{
    /// <summary>
    /// EntityLabel uses these pairs to map table names to display labels, and CheckTemplate keys
    /// its status lists by the same table names.
    /// </summary>
    public static readonly IReadOnlyList<(string Table, string Label)> CheckEntities = [
        ("m_client", "Client"),
        ("m_loan", "Loan"),
        ("m_group", "Group"),
        ("m_savings_account", "Savings Account")];

    public static async Task<IReadOnlyList<EntityCheck>> EntityChecksAsync(this LedgerApi api)
    {
        // limit=-1 asks for every row. The reply may be a paged object holding pageItems or a bare
        // array, and the next line accepts both.
        var j = await api.GetAsync("entityDatatableChecks?offset=0&limit=-1");
        var list = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("pageItems", out var pg) ? pg : j;
        return list.ValueKind != JsonValueKind.Array ? [] : list.EnumerateArray().Select(c =>
        {
            // Unlike the other fields, id is read with GetProperty, so a check without a numeric
            // id throws.
            var id = c.GetProperty("id").GetInt64();
            var entity = EntityLabel(S(c, "entity"));
            var status = c.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Object
                ? S(s, "value") : "";
            var datatable = S(c, "datatableName");
            var product = S(c, "productName");
            // An empty product name is stored as null. SystemDefined is true only when the JSON
            // value is literally true.
            return new EntityCheck(id, entity, status, datatable, product is { Length: > 0 } ? product : null,
                c.TryGetProperty("systemDefined", out var sd) && sd.ValueKind == JsonValueKind.True);
        }).ToList();
    }

    /// <summary>
    /// For an unknown table, FirstOrDefault returns a default tuple whose Label is null, so the raw
    /// name is kept; "m_office" stays "m_office".
    /// </summary>
    public static string EntityLabel(string table) =>
        CheckEntities.FirstOrDefault(e => e.Table == table).Label ?? table;

    /// <summary>Loads the options a check can be built from: the statuses per
    /// entity, the registered datatables and the loan / savings products.</summary>
    public static async Task<EntityCheckTemplate> EntityCheckTemplateAsync(this LedgerApi api) =>
        CheckTemplate(await api.GetAsync("entityDatatableChecks/template"));

    internal static EntityCheckTemplate CheckTemplate(JsonElement t)
    {
        // A status without a numeric code gets code 0.
        IReadOnlyList<Option> Statuses(string n) =>
            t.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(s => new Option(
                    s.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number
                        ? c.GetInt64() : 0L, S(s, "name"))).ToList()
                : [];
        IReadOnlyList<Option> Products(string n) =>
            t.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(s => new Option(
                    s.GetProperty("id").GetInt64(), S(s, "name"))).ToList()
                : [];
        // The entity here stays a table name and is not converted to a label.
        var datatables = t.TryGetProperty("datatables", out var d) && d.ValueKind == JsonValueKind.Array
            ? d.EnumerateArray().Select(x => (S(x, "entity"), S(x, "dataTableName"))).ToList()
            : new List<(string, string)>();
        // The dictionary keys match the table names in CheckEntities, so callers can look up
        // statuses by the selected entity.
        return new EntityCheckTemplate(
            new Dictionary<string, IReadOnlyList<Option>>
            {
                ["m_client"] = Statuses("statusClient"),
                ["m_loan"] = Statuses("statusLoans"),
                ["m_group"] = Statuses("statusGroup"),
                ["m_savings_account"] = Statuses("statusSavings")
            },
            datatables, Products("loanProductDatas"), Products("savingsProductDatas"));
    }

    public static Dictionary<string, object> CheckBody(string entity, long status, string datatable, long? productId)
    {
        var body = new Dictionary<string, object>
        {
            ["entity"] = entity, ["status"] = status, ["datatableName"] = datatable
        };
        // A product id is sent only for loan and savings-account checks and is dropped for the
        // other entities.
        if ((entity == "m_loan" || entity == "m_savings_account") && productId is { } pid)
            body["productId"] = pid;
        return body;
    }

    public static Task CreateEntityCheckAsync(this LedgerApi api, Dictionary<string, object> body) =>
        api.PostAsync("entityDatatableChecks", body);
    public static Task DeleteEntityCheckAsync(this LedgerApi api, long id) =>
        api.DeleteAsync($"entityDatatableChecks/{id}");
}
