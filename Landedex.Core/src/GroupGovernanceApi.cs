using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Group governance above the account: the group's type and legal capacity,
/// and its committee — the officers who control it. A <em>different</em>
/// officer concept from staff client-assignment, which this API does not touch.</summary>
public static class GroupGovernanceApi
{
    /// <summary>The group types a group can be.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> GroupTypes =
    [
        ("VSLA", "Village Savings and Loan Association"),
        ("LENDING_GROUP", "Borrowing Group"),
        ("ASSOCIATION", "Association"),
        ("OTHER", "Other"),
    ];

    /// <summary>The group's legal capacity.</summary>
    public static readonly IReadOnlyList<(string Code, string Label)> LegalCapacities =
    [
        ("UNREGISTERED", "Unregistered"),
        ("REGISTERED", "Registered with Local Government"),
        ("INCORPORATED", "Incorporated"),
    ];

    /// <summary>The label for a code, or the code itself when the list does not hold it.</summary>
    public static string Label(IReadOnlyList<(string Code, string Label)> list, string code) =>
        list.FirstOrDefault(x => x.Code == code).Label ?? code;

    /// <summary>The group's governance, the seeded values (type <c>VSLA</c>, capacity
    /// <c>UNREGISTERED</c>) when none is recorded yet.</summary>
    public static async Task<Governance> GovernanceAsync(this LedgerApi api, long groupId) =>
        Read(await api.GetAsync($"groups/{groupId}/governance"));

    /// <summary>Reads a governance payload.</summary>
    internal static Governance Read(JsonElement g)
    {
        DateTime? D(string n)
        {
            // Dates may arrive as a [year, month, day] array or as a string; anything else, or a
            // wrong-length array, reads as no date.
            if (g.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 3)
                return new DateTime(e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32());
            return g.TryGetProperty(n, out var v)
                && v.ValueKind == JsonValueKind.String
                && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null;
        }
        // Empty type or capacity falls back to the seeded VSLA and UNREGISTERED, so a group with
        // nothing recorded still shows a valid code.
        var gt = S(g, "groupType"); var lc = S(g, "legalCapacity");
        return new Governance(
            gt.Length > 0 ? gt : "VSLA",
            lc.Length > 0 ? lc : "UNREGISTERED",
            S(g, "registeringAuthority"), S(g, "registrationReference"),
            D("registrationDate"), D("renewalDate"),
            S(g, "constitutionReference"), S(g, "resolutionReference"));
    }

    /// <summary>Field-level validation. The required registration number is tied to a
    /// group being registered.</summary>
    public static IReadOnlyList<string> Validate(Governance g)
    {
        var issues = new List<string>();
        // Registration fields are required only when Registered holds; the length limits below
        // apply whatever the capacity.
        if (g.Registered && g.RegisteringAuthority.Trim().Length == 0)
            issues.Add("Enter the registering authority.");
        if (g.Registered && g.RegistrationReference.Trim().Length == 0)
            issues.Add("Enter the registration certificate number.");
        // Lengths are checked untrimmed, while Body sends trimmed text, so padding can fail a
        // limit the sent value would pass.
        if (g.RegisteringAuthority.Length > 150) issues.Add("The registering authority is at most 150 characters.");
        if (g.RegistrationReference.Length > 100) issues.Add("The certificate number is at most 100 characters.");
        // Both references share one message, so one issue is added even when both are too long.
        if (g.ConstitutionReference.Length > 255 || g.ResolutionReference.Length > 255)
            issues.Add("References are at most 255 characters.");
        return issues;
    }

    /// <summary>The amend-governance command body, built here and nowhere else.</summary>
    public static Dictionary<string, object?> Body(Governance g) => new()
    {
        ["groupType"] = g.GroupType,
        ["legalCapacity"] = g.LegalCapacity,
        ["registeringAuthority"] = g.RegisteringAuthority.Trim(),
        ["registrationReference"] = g.RegistrationReference.Trim(),
        ["registrationDate"] = g.RegistrationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["renewalDate"] = g.RenewalDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["constitutionReference"] = g.ConstitutionReference.Trim(),
        ["resolutionReference"] = g.ResolutionReference.Trim(),
        ["dateFormat"] = "yyyy-MM-dd",
        ["locale"] = "en",
    };

    /// <summary>Amends the group's governance.</summary>
    public static Task UpdateGovernanceAsync(this LedgerApi api, long groupId, Governance g) =>
        api.PutAsync($"groups/{groupId}/governance", Body(g));

    /// <summary>The group with its committee roster (<c>groupRoles</c>) and what can
    /// fill it — active members of the group and the available officer roles.</summary>
    public static async Task<(IReadOnlyList<GroupRole> Roster,
        IReadOnlyList<Option> Members, IReadOnlyList<Option> Roles)> CommitteeAsync(
        this LedgerApi api, long groupId)
    {
        // associations=all and template=true ask for the roster and the option lists; without them
        // those arrays are omitted and come back empty.
        var g = await api.GetAsync($"groups/{groupId}?associations=all&template=true");
        // A role without a name object gives an empty role name rather than failing.
        var roster = Items("groupRoles", ref g)
            .Select(r => new GroupRole(N(r, "id"), N(r, "clientId"), S(r, "clientName"),
                r.TryGetProperty("role", out var role) ? S(role, "name") : ""))
            .ToList();
        var members = Items("activeClientMembers", ref g)
            .Select(m => new Option(N(m, "id"), S(m, "displayName"))).ToList();
        var roles = Items("availableRoles", ref g)
            .Select(a => new Option(N(a, "id"), S(a, "name"))).ToList();
        return (roster, members, roles);
    }

    /// <summary>Appoints a committee member to an officer role — the
    /// <c>assignRole</c> command on the group.</summary>
    public static Task AssignRoleAsync(this LedgerApi api, long groupId, long clientId, long roleId) =>
        api.PostAsync($"groups/{groupId}?command=assignRole",
            new Dictionary<string, object?> { ["clientId"] = clientId, ["role"] = roleId });

    /// <summary>Moves a committee member out of the role.</summary>
    public static Task UnassignRoleAsync(this LedgerApi api, long groupId, long roleId) =>
        api.PostAsync($"groups/{groupId}?command=unassignRole&roleId={roleId}",
            new Dictionary<string, object?>());

    /// <summary>The group's loan and savings accounts, as cards.</summary>
    public static async Task<IReadOnlyList<RecordCard>> GroupAccountsAsync(this LedgerApi api, long groupId)
    {
        var a = await api.GetAsync($"groups/{groupId}/accounts");
        var cards = new List<RecordCard>();
        foreach (var (list, kind) in new[] { ("loanAccounts", "Loan"), ("savingsAccounts", "Savings") })
        {
            // A missing or non-array list is skipped, so a group with no loans still yields its
            // savings cards.
            if (!a.TryGetProperty(list, out var arr) || arr.ValueKind != JsonValueKind.Array) continue;
            cards.AddRange(arr.EnumerateArray().Select(x =>
            {
                // Both kinds use productName; with no product the title is just the account
                // number, and with neither it is empty.
                var title = (S(x, kind == "Loan" ? "productName" : "productName") + " " + S(x, "accountNo")).Trim();
                // The status chip is empty when the status object is absent, and the kind chip
                // always follows it.
                var chips = new List<string> { x.TryGetProperty("status", out var st) ? S(st, "value") : "", kind };
                // Loans read loanBalance, savings read accountBalance; a missing or non-numeric
                // balance gives a card with no facts.
                var facts = x.TryGetProperty(kind == "Loan" ? "loanBalance" : "accountBalance", out var bal)
                            && bal.ValueKind == JsonValueKind.Number
                    ? (IReadOnlyList<KeyValuePair<string, string>>)
                        new[] { KeyValuePair.Create("Balance (UGX)", bal.GetDecimal().ToString("N0")) }
                    : Array.Empty<KeyValuePair<string, string>>();
                // The card's id is 0 when the account carries no numeric id.
                return new RecordCard(title, chips, facts, N(x, "id"), "");
            }));
        }
        return cards;
    }

    /// <summary>
    /// A missing or non-numeric field reads as 0, so callers cannot tell an absent id from a real
    /// 0.
    /// </summary>
    private static long N(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Only an object with a string field yields text; null, numbers or a non-object element read
    /// as "".
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>A body array, or nothing — Fineract omits an association or an option
    /// list it has not been asked for.</summary>
    private static IEnumerable<JsonElement> Items(string n, ref JsonElement a) =>
        a.TryGetProperty(n, out var e) && e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray() : [];
}
