/*
 * Runs the savings-account lifecycle. StageOf turns a status object's boolean flags into a stage.
 * ActionsFor picks that stage's fixed action table and keeps only the entries whose permission
 * passes the caller's check. RunAsync then posts the chosen action, with a body that CommandBody
 * builds from its date, note and payment type. Closing, deleting, opening, product lookup and
 * charges are separate LedgerApi extensions, each building its own path and body. Every dated body
 * sends dateFormat "yyyy-MM-dd" and locale "en", so date strings must already be in that form.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Landedex.Core;

// A command a savings account can take, shown while it's in that stage. The DateField/
// DateLabel pair names the date the command records and how it is labelled.
public sealed record SavingsAction(string Label, string Permission, string Command,
    string? DateField, string? DateLabel, bool Danger = false, bool AsksNote = false, bool AsksPaymentType = false);

public static class SavingsOps
{
    /// <summary>
    /// All three pending commands record a date and accept a note. Reject and Withdrawn by Client
    /// are the two flagged Danger.
    /// </summary>
    private static readonly SavingsAction[] PendingActions =
    {
        new("Approve", "APPROVE_SAVINGSACCOUNT", "approve", "approvedOnDate", "Approved On", AsksNote: true),
        new("Reject", "REJECT_SAVINGSACCOUNT", "reject", "rejectedOnDate", "Rejected On", Danger: true, AsksNote: true),
        new("Withdrawn by Client", "WITHDRAW_SAVINGSACCOUNT", "withdrawnByApplicant", "withdrawnOnDate", "Withdrawn On", Danger: true, AsksNote: true),
    };

    /// <summary>
    /// Undo Approval has no date field, so its body holds at most a note. Activate sends its date
    /// and a payment type but never a note.
    /// </summary>
    private static readonly SavingsAction[] ApprovedActions =
    {
        new("Activate", "ACTIVATE_SAVINGSACCOUNT", "activate", "activatedOnDate", "Activated On", AsksPaymentType: true),
        new("Undo Approval", "APPROVALUNDO_SAVINGSACCOUNT", "undoapproval", null, null, Danger: true, AsksNote: true),
    };

    /// <summary>
    /// None of these records a date or asks for input, so CommandBody gives each of them an empty
    /// body.
    /// </summary>
    private static readonly SavingsAction[] ActiveActions =
    {
        new("Post Interest", "POSTINTEREST_SAVINGSACCOUNT", "postInterest", null, null),
        new("Calculate Interest", "CALCULATEINTEREST_SAVINGSACCOUNT", "calculateInterest", null, null),
        new("Block Account", "BLOCK_SAVINGSACCOUNT", "block", null, null, Danger: true),
        new("Block Deposit", "BLOCKDEPOSIT_SAVINGSACCOUNT", "blockCredit", null, null, Danger: true),
        new("Block Withdrawal", "BLOCKWITHDRAWAL_SAVINGSACCOUNT", "blockDebit", null, null, Danger: true),
    };

    /// The detail page's action row, filtered by what the signed-in user may actually do.
    public static IReadOnlyList<SavingsAction> ActionsFor(SavingsStage stage, Func<string, bool> can)
        => (stage switch { SavingsStage.Pending => PendingActions, SavingsStage.Approved => ApprovedActions, SavingsStage.Active => ActiveActions, _ => System.Array.Empty<SavingsAction>() })
            .Where(a => can(a.Permission)).ToList();

    /// <summary>
    /// Any stage not matched here, including Closed, gets no actions from ActionsFor.
    /// </summary>
    public static SavingsStage StageOf(JsonElement status)
    {
        // Only a literal JSON true counts. A missing flag, false, or the string "true" reads as
        // false, and a non-object status makes every check false.
        bool F(string n) => status.ValueKind == JsonValueKind.Object && status.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        // The order matters because the first true flag wins. A status with both approved and
        // active true yields Approved.
        return F("submittedAndPendingApproval") ? SavingsStage.Pending
             : F("approved") ? SavingsStage.Approved
             : F("active") ? SavingsStage.Active
             : F("closed") ? SavingsStage.Closed
             : SavingsStage.Other;
    }

    // The request body for one action.
    internal static Dictionary<string, object?> CommandBody(SavingsAction action, string date, string note, long? paymentTypeId = null)
    {
        var body = new Dictionary<string, object?>();
        // The payment type is added only when the action asks for one and a value was passed. An
        // id passed with Approve is dropped.
        if (action.AsksPaymentType && paymentTypeId is { } pt) body["paymentTypeId"] = pt; // activate's only input
        // The date string is copied without parsing. Actions without a DateField ignore it, so the
        // body carries no dateFormat or locale.
        if (action.DateField is not null)
        {
            body[action.DateField] = date;
            body["dateFormat"] = "yyyy-MM-dd";
            body["locale"] = "en";
        }
        // The note is trimmed first, so a blank or whitespace-only note is left out. A note passed
        // to an action that doesn't ask for one is dropped.
        if (action.AsksNote && note.Trim().Length > 0) body["note"] = note.Trim();
        return body;
    }

    /// One lifecycle command.
    public static Task RunAsync(this LedgerApi api, long accountId, SavingsAction action, string date, string note, long? paymentTypeId = null)
        => api.PostAsync($"savingsaccounts/{accountId}?command={action.Command}", CommandBody(action, date, note, paymentTypeId));

    // Close's own shape, not a SavingsAction: a close date, a "withdraw the balance" flag and an
    // optional note.
    internal static Dictionary<string, object?> CloseBody(string date, bool withdrawBalance, string note)
    {
        // Close always sends the date and the flag, whatever the note is.
        var body = new Dictionary<string, object?>
        {
            ["closedOnDate"] = date,
            ["withdrawBalance"] = withdrawBalance,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        // Uses the same trim rule as CommandBody, so "  " adds no note.
        if (note.Trim().Length > 0) body["note"] = note.Trim();
        return body;
    }

    public static Task CloseAsync(this LedgerApi api, long accountId, string date, bool withdrawBalance, string note)
        => api.PostAsync($"savingsaccounts/{accountId}?command=close", CloseBody(date, withdrawBalance, note));

    /// Delete of the whole account.
    public static Task DeleteSavingsAsync(this LedgerApi api, long accountId) => api.DeleteAsync($"savingsaccounts/{accountId}");

    /// The product dropdown on the new-savings form, and the productId that goes into the POST.
    public static async Task<IReadOnlyList<Option>> SavingsProductsAsync(this LedgerApi api, long clientId)
    {
        var t = await api.GetAsync($"savingsaccounts/template?clientId={clientId}");
        // A missing or non-array productOptions gives an empty list. An entry without id or name
        // makes GetProperty throw, and a null name becomes "".
        return t.TryGetProperty("productOptions", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), o.GetProperty("name").GetString() ?? "")).ToList()
            : [];
    }

    /// POST savingsaccounts. The product dropdown's id is the only product input; the new
    /// account's id comes back.
    public static async Task<long> OpenSavingsAsync(this LedgerApi api, long clientId, long productId, string submittedOn)
    {
        var r = await api.PostAsync("savingsaccounts", new Dictionary<string, object?>
        {
            ["clientId"] = clientId, ["productId"] = productId,
            ["submittedOnDate"] = submittedOn, ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en", ["monthDayFormat"] = "dd MMMM",
        });
        // Prefers savingsId and falls back to resourceId. If the response has neither, GetProperty
        // throws KeyNotFoundException.
        return r.TryGetProperty("savingsId", out var s) ? s.GetInt64() : r.GetProperty("resourceId").GetInt64();
    }

    public static async Task<IReadOnlyList<ChargeOption>> SavingsChargeOptionsAsync(this LedgerApi api, long accountId)
    {
        var t = await api.GetAsync($"savingsaccounts/{accountId}/charges/template");
        // A template without a chargeOptions array yields no options.
        if (!t.TryGetProperty("chargeOptions", out var o) || o.ValueKind != JsonValueKind.Array) return [];
        // Only id is required. A missing name gives "", and a missing or non-number amount gives
        // 0. The due-date flag is true only when chargeTimeType.value is exactly "Specified due
        // date".
        return o.EnumerateArray().Select(c => new ChargeOption(
            c.GetProperty("id").GetInt64(),
            c.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
            c.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal() : 0m,
            c.TryGetProperty("chargeTimeType", out var ct) && ct.TryGetProperty("value", out var v) && v.GetString() == "Specified due date"))
            .ToList();
    }

    /// <summary>
    /// Reuses the client-charge body builder, so savings and client charges post the same shape.
    /// </summary>
    public static Task AddSavingsChargeAsync(this LedgerApi api, long accountId, long chargeId, long amount, string dueDate)
        => api.PostAsync($"savingsaccounts/{accountId}/charges", ClientCharges.AddBody(chargeId, amount, dueDate));

    // Charge reads on the account's own ids.
    public static async Task<IReadOnlyList<RecordCard>> SavingsChargesAsync(this LedgerApi api, long accountId)
        => ClientServices.Charges(await api.GetAsync($"savingsaccounts/{accountId}/charges"));

    /// <summary>
    /// The amount is a whole long, and the payment date is sent under the key dueDate.
    /// </summary>
    public static Task PaySavingsChargeAsync(this LedgerApi api, long accountId, long chargeId, long amount, string date)
        => api.PostAsync($"savingsaccounts/{accountId}/charges/{chargeId}?command=paycharge",
            new Dictionary<string, object?>
            {
                ["amount"] = amount, ["dueDate"] = date, ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en",
            });

    /// <summary>
    /// Waiving needs no input, so it posts an empty JSON object.
    /// </summary>
    public static Task WaiveSavingsChargeAsync(this LedgerApi api, long accountId, long chargeId)
        => api.PostAsync($"savingsaccounts/{accountId}/charges/{chargeId}?command=waive", new { });
}
