/*
 * Fetches group, centre and share-account details from the ledger API and turns the JSON into view
 * records. Each async extension method makes one GetAsync call and hands the result to an internal
 * projection, Group or Share. The projections read values through the S and N helpers, which
 * return null when a property is missing or has the wrong JSON kind. Status text comes from a
 * nested status.value. Fields then drops blank entries, so cards list only the values that are
 * present.
 */
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Detail views for a group or centre and for a share account.
/// </summary>
public sealed record GroupView(long Id, string Name, string Status, string AccountNo, string Office, string? ActivationDate,
    IReadOnlyList<RecordCard> Members, long OfficeId = 0, long? StaffId = null, string? Staff = null, bool Active = false);

/// <summary>
/// Approved and Pending hold the raw JSON number text and fall back to "0", not null.
/// </summary>
public sealed record ShareView(long Id, string AccountNo, string Product, string Status, string Customer,
    string Approved, string Pending, IReadOnlyList<RecordCard> Transactions,
    ShareStage Stage = ShareStage.Other, decimal? UnitPrice = null, long? ClientId = null);

public static class GroupsAndShares
{
    /// <summary>A group or centre: number, name, status, office, staff, active,
    /// and the member/client roster.</summary>
    public static async Task<GroupView> GroupAsync(this LedgerApi api, long id, GroupKind? kind = null)
    {
        // A null kind falls back to GroupKind.Group for both the path and the members association.
        var k = kind ?? GroupKind.Group; long entered = id;
        var g = await api.GetAsync($"{k.Path}/{id}?associations={k.MembersField}");
        // The view keeps the requested id rather than any id in the response.
        return Group(entered, g);
    }

    /// <summary>Projects a raw detail document into the view.</summary>
    internal static GroupView Group(long id, JsonElement g)
    {
        // The members array name decides the number label: "groupMembers" gives "Group Number",
        // and anything else reads "clientMembers" and gives "Client Number".
        var field = g.TryGetProperty("groupMembers", out _) ? "groupMembers" : "clientMembers";
        // A missing or non-array roster gives an empty list. Each card's title tries displayName,
        // then name, then "". Its status becomes a one-item tag list or no tags.
        var members = g.TryGetProperty(field, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(m =>
                new RecordCard(S(m, "displayName") ?? S(m, "name") ?? "",
                    m.TryGetProperty("status", out var s) && S(s, "value") is { } st ? new[] { st } : [],
                    Fields((field == "groupMembers" ? "Group Number" : "Client Number", S(m, "accountNo")),
                        ("Mobile Number", Display.Phone(S(m, "mobileNo")))),
                    m.TryGetProperty("id", out var cid) ? cid.GetInt64() : 0)).ToList()
            : new List<RecordCard>();
        // Missing status and number become "", while a missing office name stays null. A
        // non-numeric officeId gives 0 and staffId gives null. Active is true only for a JSON true
        // literal, so the string "true" gives false.
        return new GroupView(id, S(g, "name") ?? "", g.TryGetProperty("status", out var s) ? S(s, "value") ?? "" : "",
            S(g, "accountNo") ?? "", S(g, "officeName"),
            g.TryGetProperty("activationDate", out var a) ? Display.Date(a) : null, members,
            g.TryGetProperty("officeId", out var oid) && oid.ValueKind == JsonValueKind.Number ? oid.GetInt64() : 0,
            g.TryGetProperty("staffId", out var sid) && sid.ValueKind == JsonValueKind.Number ? sid.GetInt64() : null,
            S(g, "staffName"),
            g.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.True);
    }

    /// <summary>A share account and its ledger: product, status, approved and pending
    /// totals, and the purchased-shares journal.</summary>
    public static async Task<ShareView> ShareAccountAsync(this LedgerApi api, long id)
    {
        long entered = id;
        var a = await api.GetAsync($"accounts/share/{id}");
        return Share(entered, a);
    }

    internal static ShareView Share(long id, JsonElement a)
    {
        // With no summary this is a default element whose kind is Undefined, so both totals below
        // become "0".
        var sum = a.TryGetProperty("summary", out var v) ? v : default;
        // A card title with no type and no date reads "Transaction, ". The price and amount are
        // formatted by SavingsApi.Ugx.
        var lines = a.TryGetProperty("purchasedShares", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(t => new RecordCard(
                ((t.TryGetProperty("type", out var k) ? S(k, "value") : null) ?? "Transaction") + ", " +
                    (t.TryGetProperty("purchasedDate", out var d) ? Display.Date(d) : ""),
                t.TryGetProperty("status", out var s) && S(s, "value") is { } st ? new[] { st } : [],
                Fields(("Shares", N(t, "numberOfShares")),
                    ("Price (UGX)", t.TryGetProperty("purchasedPrice", out var p) ? SavingsApi.Ugx(p) : null),
                    ("Amount (UGX)", t.TryGetProperty("amount", out var amt) ? SavingsApi.Ugx(amt) : null)),
                t.TryGetProperty("id", out var tid) ? tid.GetInt64() : 0)).ToList()
            : new List<RecordCard>();
        // Stage is Other when there is no status. Market price and client id are null unless they
        // are JSON numbers.
        return new ShareView(id, S(a, "accountNo") ?? "", S(a, "productName") ?? "",
            a.TryGetProperty("status", out var s) ? S(s, "value") ?? "" : "", S(a, "clientName"),
            sum.ValueKind == JsonValueKind.Object ? N(sum, "totalApprovedShares") ?? "0" : "0",
            sum.ValueKind == JsonValueKind.Object ? N(sum, "totalPendingForApprovalShares") ?? "0" : "0", lines,
            a.TryGetProperty("status", out var st) ? SharesApi.StageOf(st) : ShareStage.Other,
            a.TryGetProperty("currentMarketPrice", out var price) && price.ValueKind == JsonValueKind.Number ? price.GetDecimal() : null,
            a.TryGetProperty("clientId", out var cid) && cid.ValueKind == JsonValueKind.Number ? cid.GetInt64() : null);
    }

    /// <summary>
    /// Keeps the input order: ("Shares","10") and ("Price (UGX)",null) give one pair.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Fields(params (string, string?)[] f) =>
        f.Where(x => !string.IsNullOrWhiteSpace(x.Item2)).Select(x => KeyValuePair.Create(x.Item1, x.Item2!)).ToList();
    /// <summary>
    /// Returns null for non-string values, so a numeric accountNo yields null.
    /// </summary>
    private static string? S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns the number's exact source text, so 12.50 stays "12.50".
    /// </summary>
    private static string? N(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
}
