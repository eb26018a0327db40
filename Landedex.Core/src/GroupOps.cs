using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Whether a record is a group or a centre — the same kind of record on two
/// endpoints (<c>groups</c>, <c>centers</c>), so everything is one capability
/// interpreted by the kind.</summary>
public sealed record GroupKind(string Kind)
{
    public static readonly GroupKind Group = new("group");
    public static readonly GroupKind Centre = new("centre");
    /// <summary>
    /// Kind is compared as plain text, so any value other than "centre" behaves as a group.
    /// </summary>
    public bool IsCentre => Kind == "centre";
    /// <summary>
    /// The kind's spelling "centre" differs from the endpoint path "centers"; only Path is sent to
    /// the server.
    /// </summary>
    public string Path => IsCentre ? "centers" : "groups";
    public string Noun => IsCentre ? "Centre" : "Group";
    /// <summary>A centre's roster is its groups; a group's is its clients.</summary>
    public string MembersField => IsCentre ? "groupMembers" : "clientMembers";
}

public sealed class NewGroup
{
    public string Name { get; set; } = "";
    public long? OfficeId { get; set; }
    public long? StaffId { get; set; }
    public DateTime SubmittedOn { get; set; } = DateTime.Today;
    public bool Active { get; set; }
    public DateTime ActivationDate { get; set; } = DateTime.Today;
    public List<long> Members { get; } = [];
}

/// <summary>Groups and centres: creation, roster and the staff, activation, closure
/// and deletion lifecycle.</summary>
public static class GroupOps
{
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>On-device validation: the name must start with a letter, Office is
    /// required, and no date may lie in the future.</summary>
    public static IReadOnlyList<string> Validate(NewGroup g, DateTime today)
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(g.Name)) issues.Add("Name is required.");
        else if (!char.IsAsciiLetter(g.Name.Trim()[0])) issues.Add("Name must start with a letter.");
        if (g.OfficeId is null) issues.Add("Office is required.");
        // Dates are compared by day only, so a time of day on either side does not matter.
        if (g.SubmittedOn.Date > today.Date) issues.Add("Submitted On cannot be in the future.");
        if (g.Active && g.ActivationDate.Date > today.Date) issues.Add("Activation Date cannot be in the future.");
        // The activation checks run only for an active group; an inactive one's ActivationDate is
        // ignored.
        if (g.Active && g.ActivationDate.Date < g.SubmittedOn.Date) issues.Add("Activation Date cannot be before Submitted On.");
        return issues;
    }

    /// <summary>The create payload, built here and nowhere else.</summary>
    public static Dictionary<string, object?> Payload(NewGroup g, GroupKind kind)
    {
        var p = new Dictionary<string, object?>
        {
            ["name"] = g.Name.Trim(),
            ["officeId"] = g.OfficeId!.Value,
            ["submittedOnDate"] = g.SubmittedOn.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["active"] = g.Active,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en",
            [kind.MembersField] = g.Members.ToArray(),
        };
        // staffId is left out rather than sent as null when no staff is chosen.
        if (g.StaffId is { } staff) p["staffId"] = staff;
        // activationDate goes only with active=true, matching the rule that only an active group
        // needs one.
        if (g.Active) p["activationDate"] = g.ActivationDate.ToString(DateFormat, CultureInfo.InvariantCulture);
        return p;
    }

    /// <summary>Creates the group or centre and returns its id — what the detail
    /// screen opens on.</summary>
    public static async Task<long> CreateGroupAsync(this LedgerApi api, NewGroup g, GroupKind kind)
    {
        var t = await api.PostAsync(kind.Path, Payload(g, kind));
        // Returns 0 when the response has no resourceId.
        return t.TryGetProperty("resourceId", out var id) ? id.GetInt64() : 0;
    }

    /// <summary>Staff an office offers, as options.</summary>
    public static async Task<IReadOnlyList<Option>> GroupStaffAsync(this LedgerApi api, long officeId, GroupKind kind) =>
        Options(await api.GetAsync($"{kind.Path}/template?officeId={officeId}&staffInSelectedOfficeOnly=true"), "staffOptions", "displayName");

    /// <summary>Closure reasons.</summary>
    public static async Task<IReadOnlyList<Option>> ClosureReasonsAsync(this LedgerApi api, GroupKind kind) =>
        Options(await api.GetAsync(kind.Path + "/template?command=close"), "closureReasons", "name");

    /// <summary>runs a capability command.</summary>
    public static Task CommandAsync(this LedgerApi api, GroupKind kind, long id, string command, object body) =>
        api.PostAsync($"{kind.Path}/{id}?command={command}", body);

    /// <summary>Activates a pending group or centre on a date.</summary>
    public static Task ActivateGroupAsync(this LedgerApi api, GroupKind kind, long id, string date) =>
        CommandAsync(api, kind, id, "activate", new Dictionary<string, object?>
        {
            ["activationDate"] = date,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en",
        });

    /// <summary>Closes a group or centre on a date with a reason.</summary>
    public static Task CloseGroupAsync(this LedgerApi api, GroupKind kind, long id, string date, long reasonId) =>
        CommandAsync(api, kind, id, "close", new Dictionary<string, object?>
        {
            ["closureDate"] = date,
            ["closureReasonId"] = reasonId,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en",
        });

    /// <summary>Assigns or unassigns staff by staff id.</summary>
    public static Task AssignGroupStaffAsync(this LedgerApi api, GroupKind kind, long id, long staffId) =>
        CommandAsync(api, kind, id, "assignStaff", new { staffId });

    public static Task UnassignGroupStaffAsync(this LedgerApi api, GroupKind kind, long id, long staffId) =>
        CommandAsync(api, kind, id, "unassignStaff", new { staffId });

    /// <summary>Adds or removes a member — a client on a group, a group on a centre.</summary>
    public static Task MembersAsync(this LedgerApi api, GroupKind kind, long id, long memberId, bool add) =>
        CommandAsync(api, kind, id, (add ? "associate" : "disassociate") + (kind.IsCentre ? "Groups" : "Clients"),
            new Dictionary<string, object?> { [kind.MembersField] = new[] { memberId } });

    /// <summary>Deletes the group or centre.</summary>
    public static Task DeleteGroupAsync(this LedgerApi api, GroupKind kind, long id) =>
        api.DeleteAsync($"{kind.Path}/{id}");

    /// <summary>Groups an office can take as members of a centre — top-level groups
    /// (<c>orphansOnly</c>) of that office.</summary>
    public static async Task<IReadOnlyList<Option>> FreeGroupsAsync(this LedgerApi api, long officeId)
    {
        var t = await api.GetAsync($"groups?officeId={officeId}&orphansOnly=true&limit=200");
        // The list may come paged under pageItems or as a bare array; anything else yields no
        // options.
        var arr = t.ValueKind == JsonValueKind.Object && t.TryGetProperty("pageItems", out var p) ? p : t;
        // Each group must carry an id, or GetProperty throws; only the first 200 are asked for.
        return arr.ValueKind != JsonValueKind.Array ? [] : arr.EnumerateArray()
            .Select(g => new Option(g.GetProperty("id").GetInt64(),
                g.TryGetProperty("name", out var n) ? n.GetString() ?? "" : ""))
            .ToList();
    }

    /// <summary>
    /// Each option must carry an id, or GetProperty throws; a missing name field reads as "".
    /// </summary>
    private static IReadOnlyList<Option> Options(JsonElement t, string field, string nameField) =>
        t.TryGetProperty(field, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(),
                o.TryGetProperty(nameField, out var n) ? n.GetString() ?? "" : "")).ToList()
            : [];
}
