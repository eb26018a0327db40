using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>One global-search match - the entity's page (Section, Kind
/// and Id feed its route) with a name and a meta line.</summary>
public sealed record SearchHit(string Section, string Kind, long Id, string Title, string Detail);

/// <summary>The universal search behind the top bar - one question fanned
/// across customers, groups and centres, and the loan, savings, deposit
/// and share accounts. The query is asked as typed and in title case, so
/// a match in either spelling is met.</summary>
public static class GlobalSearch
{
    /// <summary>
    /// These section names must match Sections exactly, since Arrange orders groups by their
    /// position there.
    /// </summary>
    public const string Customers = "Customers";
    public const string Groups = "Groups";
    public const string Loans = "Loans";
    public const string Savings = "Savings and Deposits";
    public const string Shares = "Shares";

    /// <summary>
    /// Client identifiers are searched so a match on an identifier leads back to its client.
    /// </summary>
    private const string Resources = "clients,clientIdentifiers,groups,loans,savings,shares";

    /// <summary>The sections in display order.</summary>
    public static readonly string[] Sections =
        ["Customers", "Groups", "Loans", "Savings and Deposits", "Shares"];

    /// <summary>Search the client directory once and the text search in
    /// each spelling, all at the same time; a source that fails answers
    /// empty.</summary>
    public static async Task<IReadOnlyList<SearchHit>> GlobalSearchAsync(
        this LedgerApi api, string text, int perSection = 4,
        CancellationToken ct = default)
    {
        // one question, two spellings - the typed query and its title
        // case, which is how names are stored
        var questions = new[] { text, CultureInfo.InvariantCulture
            .TextInfo.ToTitleCase(text.ToLowerInvariant()) }.Distinct();
        // The client directory search runs once, with the text as typed; only the text search is
        // repeated per spelling.
        IEnumerable<Task<IEnumerable<SearchHit>>> customers =
            [CustomersAsync()];
        // A failing directory search answers empty so the other sources still return.
        async Task<IEnumerable<SearchHit>> CustomersAsync()
        {
            try
            {
                var page = await ClientsApi.SearchAsync(api,
                    new ClientFilters(-1, -1, text, "", ""), 0, perSection, ct);
                return page.Rows.Select(r => new SearchHit(Customers, "client",
                    r.ClientId, r.Name, GlobalSearch.Meta(r.CustomerNo, r.Status, r.Office)));
            }
            catch (ApiException) { return []; }
        }
        // Each spelling is a separate request; an API failure answers empty instead of failing the
        // whole search.
        async Task<IEnumerable<SearchHit>> Search(string query)
        {
            try
            {
                return Parse(await api.GetAsync(
                    $"search?query={Uri.EscapeDataString(query)}" +
                    $"&resource={Resources}&exactMatch=false", ct)).ToList();
            }
            catch (ApiException) { return []; }
        }
        // All sources run together; the directory results come first, so Arrange keeps its copy of
        // a client found by several sources.
        var lists = await Task.WhenAll(customers.Concat(questions.Select(Search)));
        return Arrange(lists.SelectMany(l => l).ToList(), perSection);
    }

    /// <summary>Keep the first few of each section, sections in their
    /// display order. A record met by several sources or spellings is
    /// kept once, first in result order.</summary>
    public static IReadOnlyList<SearchHit> Arrange(
        IEnumerable<SearchHit> hits, int perSection)
        => hits
            .DistinctBy(h => (h.Kind, h.Id))
            .GroupBy(h => h.Section)
            .OrderBy(g => Array.IndexOf(Sections, g.Key))
            .SelectMany(g => g.Take(perSection))
            .ToList();

    /// <summary>Read the text search's reply, in reply order. Each row
    /// is named for the kind of record it holds; a client's identifier
    /// is the client that owns it, savings answer as the family or
    /// deposit their subtype names.</summary>
    internal static IEnumerable<SearchHit> Parse(JsonElement reply)
    {
        // A reply that is not an array yields no hits.
        if (reply.ValueKind != JsonValueKind.Array) yield break;
        foreach (var h in reply.EnumerateArray())
        {
            // Absent string fields read as empty and absent numbers as 0.
            var type = S(h, "entityType");
            var id = N(h, "entityId");
            var parentId = N(h, "parentId");
            var name = S(h, "entityName");
            var no = S(h, "entityAccountNo");
            var status = h.TryGetProperty("entityStatus", out var st) && st.ValueKind == JsonValueKind.Object
                ? S(st, "value") : "";
            var parent = S(h, "parentName");
            // Entity types not listed here are skipped.
            switch (type)
            {
                case "CLIENT":
                    yield return new SearchHit(Customers, "client", id, name,
                        Meta(no, status, parent));
                    break;
                // An identifier hit is shown as its owning client; one with no parent id cannot
                // route and is dropped.
                case "CLIENTIDENTIFIER":
                    // Because it shares Kind and Id with a client hit, Arrange folds it into one
                    // row when both appear.
                    if (parentId <= 0) break;
                    yield return new SearchHit(Customers, "client", parentId, parent,
                        Meta("ID " + name, no));
                    break;
                case "GROUP":
                    yield return new SearchHit(Groups, "group", id, name,
                        Meta(no, status, parent));
                    break;
                case "CENTER":
                    yield return new SearchHit(Groups, "center", id, name,
                        Meta("Centre", no, status, parent));
                    break;
                case "LOAN":
                    yield return new SearchHit(Loans, "loan",
                        id, (name + " " + no).Trim(), Meta(parent, status));
                    break;
                // The subtype is matched by suffix; anything not a fixed or recurring deposit
                // counts as a plain savings account.
                case "SAVING":
                    var sub = S(h, "subEntityType");
                    var productKind = sub.EndsWith("fixedDeposit", StringComparison.Ordinal) ? "fixeddeposit"
                        : sub.EndsWith("recurringDeposit", StringComparison.Ordinal) ? "recurringdeposit"
                        : "savingsaccount";
                    yield return new SearchHit(Savings, productKind, id,
                        (name + " " + no).Trim(), Meta(parent, status));
                    break;
                case "SHARE":
                    yield return new SearchHit(Shares, "shareaccount", id,
                        (name + " " + no).Trim(), Meta(parent, status));
                    break;
            }
        }
    }

    // the meta line's parts, blanks dropped, joined under a dot
    internal static string Meta(params string[] parts)
        => string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// A missing or non-number field reads as 0.
    /// </summary>
    private static long N(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    private static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
