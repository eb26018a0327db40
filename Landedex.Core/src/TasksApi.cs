/*
 * Describes each task screen as a TaskSpec. A screen loads its list with a GET through LedgerApi
 * and maps each item to a RecordCard keyed by the item's "id". Its one or two actions then POST a
 * command for the chosen id. Items, S and Fields shape each reply into cards. Dated builds the
 * request body from today's date. Loan approval and loan disbursal share Loans and differ only in
 * the status number they send.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// One Tasks-to-do screen, described as data. List it through <see cref="Load"/>;
/// <see cref="Action"/> and <see cref="Second"/> run against the path <see cref="Run"/> builds
/// and are gated by their permission.
/// </summary>
public sealed record TaskSpec(
    string Title,
    string Empty,
    Func<LedgerApi, Task<IReadOnlyList<RecordCard>>> Load,
    string Action,
    string Permission,
    Func<LedgerApi, long, Task> Run,
    string? Second = null,
    string? SecondPermission = null,
    Func<LedgerApi, long, Task>? RunSecond = null);

public static class TasksApi
{
    /// <summary>
    /// Read from the local clock on each access. The invariant culture keeps the text in the same
    /// pattern that Dated declares in "dateFormat", whatever the user's culture.
    /// </summary>
    private static string Today => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Builds a body with three keys: the given field set to today, plus the format and locale the
    /// server needs to parse it. For example, Dated("approvedOnDate") yields approvedOnDate,
    /// dateFormat and locale.
    /// </summary>
    private static Dictionary<string, object?> Dated(string field) =>
        new() { [field] = Today, ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en" };
    /// <summary>
    /// Accepts either a paged object, from which it reads the "pageItems" array, or a bare array.
    /// Any other value, including an object without "pageItems", gives no items, so the screen
    /// shows its empty message.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("pageItems", out var page)
            ? page.EnumerateArray()
            : reply.ValueKind == JsonValueKind.Array ? reply.EnumerateArray() : [];
    /// <summary>
    /// Keeps the given order but drops pairs whose text is null, empty or whitespace. A card
    /// therefore lists only the values the reply actually carried.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Fields(params (string Label, string? Text)[] f) =>
        [.. f.Where(x => !string.IsNullOrWhiteSpace(x.Text)).Select(x => KeyValuePair.Create(x.Label, x.Text!))];
    /// <summary>
    /// The status is sent as a number. LoanApproval passes 100 and LoanDisbursal passes 200. The
    /// request asks for up to 1000 loans in one page.
    /// </summary>
    private static async Task<IReadOnlyList<RecordCard>> Loans(LedgerApi api, int status)
    {
        // The title joins client name and product name with ", ", so it still shows the comma when
        // either name is missing. The principal appears only when it is a JSON number and is
        // grouped with N0 in the current culture.
        var page = await api.GetAsync($"loans?limit=1000&status={status}");
        return [.. Items(page).Select(l => new RecordCard(
            S(l, "clientName") + ", " + S(l, "loanProductName"), [],
            Fields(("Loan Number", S(l, "accountNo")),
                   ("Principal (UGX)", l.TryGetProperty("principal", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal().ToString("N0") : null),
                   ("Submitted On", l.TryGetProperty("timeline", out var t) && t.TryGetProperty("submittedOnDate", out var s) ? Display.Date(s) : null)),
            l.GetProperty("id").GetInt64(), ""))];
    }
    /// <summary>
    /// Returns "" when e is not an object, when the property is absent, or when its value is not a
    /// string. A numeric "accountNo", for instance, would show as "".
    /// </summary>
    private static string S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Requests waiting for checker approval.</summary>
    public static readonly TaskSpec CheckerInbox = new(
        "Checker Inbox", "Nothing is waiting for approval.",
        async api =>
        {
            var page = await api.GetAsync("makercheckers");
            // "madeOnDate" is shown only when it is a number, read as epoch time. "resourceId" is
            // shown through ToString whatever its JSON kind.
            return [.. Items(page).Select(m => new RecordCard(
                S(m, "actionName") + " " + S(m, "entityName"), [],
                Fields(("Made By", S(m, "maker")),
                       ("Made On", m.TryGetProperty("madeOnDate", out var d) && d.ValueKind == JsonValueKind.Number ? Display.EpochTime(d) : null),
                       ("Office", S(m, "officeName")),
                       ("Resource", m.TryGetProperty("resourceId", out var r) ? r.ToString() : null)),
                m.GetProperty("id").GetInt64(), ""))];
        },
        Action: "Approve", Permission: "CHECKER_SUPER_USER",
        Run: (api, id) => api.PostAsync($"makercheckers/{id}?command=approve", new { }),
        Second: "Reject", SecondPermission: "CHECKER_SUPER_USER",
        RunSecond: (api, id) => api.PostAsync($"makercheckers/{id}?command=reject", new { }));

    /// <summary>Pending customers, activated as of today.</summary>
    public static readonly TaskSpec ClientApproval = new(
        "Client Approval", "No customers are waiting for activation.",
        async api =>
        {
            // Unlike Loans, this filters by the text status PENDING. Its action sends
            // "activationDate" set to today.
            var page = await api.GetAsync("clients?limit=1000&status=PENDING");
            return [.. Items(page).Select(c => new RecordCard(
                S(c, "displayName"), [],
                Fields(("Customer Number", S(c, "accountNo")), ("Office", S(c, "officeName")),
                       ("Submitted On", c.TryGetProperty("timeline", out var t) && t.TryGetProperty("submittedOnDate", out var d) ? Display.Date(d) : null)),
                c.GetProperty("id").GetInt64(), ""))];
        },
        Action: "Activate", Permission: "ACTIVATE_CLIENT",
        Run: (api, id) => api.PostAsync($"clients/{id}?command=activate", Dated("activationDate")));

    /// <summary>Loans awaiting approval, approved as of today.</summary>
    public static readonly TaskSpec LoanApproval = new(
        "Loan Approval", "No loans are waiting for approval.",
        api => Loans(api, 100),
        Action: "Approve", Permission: "APPROVE_LOAN",
        Run: (api, id) => api.PostAsync($"loans/{id}?command=approve", Dated("approvedOnDate")));

    /// <summary>Approved loans waiting for money to move.</summary>
    public static readonly TaskSpec LoanDisbursal = new(
        "Loan Disbursal", "No approved loans are waiting for disbursal.",
        api => Loans(api, 200),
        Action: "Disburse", Permission: "DISBURSE_LOAN",
        Run: (api, id) => api.PostAsync($"loans/{id}?command=disburse", Dated("actualDisbursementDate")));

    /// <summary>Rescheduling requests waiting for approval, approved or rejected as of today.</summary>
    public static readonly TaskSpec Reschedules = new(
        "Reschedule Requests", "No loan reschedule requests are pending.",
        async api =>
        {
            var page = await api.GetAsync("rescheduleloans?command=pending");
            // The reason is the "name" inside a nested object. If that value is not an object, S
            // returns "" and Fields drops the line.
            return [.. Items(page).Select(r => new RecordCard(
                S(r, "clientName") + ", " + S(r, "loanAccountNumber"), [],
                Fields(("Reason", r.TryGetProperty("rescheduleReasonCodeValue", out var v) ? S(v, "name") : null),
                       ("Reschedule From", r.TryGetProperty("rescheduleFromDate", out var d) ? Display.Date(d) : null)),
                r.GetProperty("id").GetInt64(), ""))];
        },
        Action: "Approve", Permission: "APPROVE_RESCHEDULELOAN",
        Run: (api, id) => api.PostAsync($"rescheduleloans/{id}?command=approve", Dated("approvedOnDate")),
        Second: "Reject", SecondPermission: "REJECT_RESCHEDULELOAN",
        RunSecond: (api, id) => api.PostAsync($"rescheduleloans/{id}?command=reject", Dated("rejectedOnDate")));
}
