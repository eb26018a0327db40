/*
 * Reads a savings account's mandate (its parties, mandate versions and signing instructions) from
 * the ledger's JSON into records. It also builds and posts the requests that set up a mandate,
 * record consent, and raise, sign, execute or cancel instructions. Read relies on small lenient
 * getters that turn a missing or wrong-typed property into an empty string, zero or false instead
 * of throwing. Each write action has up to three parts: a Validate method checks form input, a
 * Body method builds the dictionary, and the matching Async method posts it. Instruction and
 * consent times go through When, which tries MobileMoneyApi's parser before Display.Date.
 */
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Account mandates — who may instruct an account.</summary>
public static class MandatesApi
{
    /// <summary>
    /// The value codes here are the ones RuleLabel and ValidateSetUp test for, so a new rule needs
    /// handling in both.
    /// </summary>
    public static readonly IReadOnlyList<(string Value, string Label)> SigningRules =
    [
        ("ANY", "Any One to Sign"), ("ALL", "All to Sign"), ("QUORUM", "A Number to Sign"),
    ];

    public static readonly IReadOnlyList<(string Value, string Label)> Survivorships =
    [
        ("EITHER_OR_SURVIVOR", "Either or Survivor"), ("FORMER_OR_SURVIVOR", "Former or Survivor"),
        ("ESTATE", "Estate"),
    ];

    /// <summary>
    /// Status falls back to the raw code for any status not listed here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StatusLabels =
        new Dictionary<string, string>
        {
            ["DRAFT"] = "Awaiting Consent", ["ACTIVE"] = "Active", ["REVOKED"] = "Replaced",
            ["PENDING"] = "Awaiting Signatures", ["EXECUTED"] = "Completed",
            ["CANCELLED"] = "Cancelled", ["EXPIRED"] = "Expired",
        };

    /// <summary>
    /// Any rule other than ANY or ALL, including QUORUM or an unknown code, is labelled with the
    /// count, so rule "QUORUM" with required 3 gives "Any 3 to Sign".
    /// </summary>
    public static string RuleLabel(string rule, int required) => rule switch
    {
        "ANY" => "Any One to Sign",
        "ALL" => "All to Sign",
        _ => $"Any {required} to Sign",
    };

    /// <summary>
    /// An unlisted code is shown unchanged, so "HELD" stays "HELD".
    /// </summary>
    public static string Status(string code) =>
        StatusLabels.TryGetValue(code, out var label) ? label : code;

    public static async Task<MandateData> MandateAsync(this LedgerApi api, long accountId) =>
        Read(await api.GetAsync($"savingsaccounts/{accountId}/mandate"));

    /// <summary>
    /// A missing array gives an empty list, and a missing count gives 0 before the cast to int.
    /// </summary>
    internal static MandateData Read(JsonElement m)
    {
        var parties = Arr(m, "parties").Select(p => new AccountParty(
            N(p, "clientId"), S(p, "displayName"), S(p, "accountNo"), S(p, "role"),
            p.TryGetProperty("validFrom", out var v) ? Display.Date(v) : "", B(p, "current"))).ToList();
        var mandates = Arr(m, "mandates").Select(x => new AccountMandate(
            N(x, "id"), (int)N(x, "version"), S(x, "status"), S(x, "operation"), S(x, "signingRule"),
            (int)N(x, "requiredApprovals"), S(x, "survivorship"), S(x, "evidenceReference"),
            x.TryGetProperty("validFrom", out var vf) ? Display.Date(vf) : "",
            Arr(x, "signers").Select(s => new MandateSigner(N(s, "clientId"), S(s, "displayName"),
                s.TryGetProperty("consentedAt", out var c) && c.ValueKind != JsonValueKind.Null ? When(c) : "",
                S(s, "evidenceReference"))).ToList())).ToList();
        var instructions = Arr(m, "instructions").Select(i => new SigningInstruction(
            N(i, "id"), S(i, "operation"), Summary(i),
            i.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number ? (long)a.GetDecimal() : (long?)null,
            S(i, "status"), S(i, "statusReason"),
            i.TryGetProperty("expiresAt", out var e) ? When(e) : "",
            i.TryGetProperty("createdAt", out var cr) ? When(cr) : "", S(i, "createdBy"),
            (int)N(i, "requiredApprovals"), (int)N(i, "approvals"))).ToList();
        return new MandateData(S(m, "accountType"), S(m, "accountTitle"), parties, mandates,
            B(m, "canSetUp"), (int)N(m, "maximumSignatories"), instructions);
    }

    /// <summary>
    /// Uses MobileMoneyApi.When first (an array of date parts or an invariant date string) and
    /// falls back to Display.Date only when that gives an empty result.
    /// </summary>
    private static string When(JsonElement v)
    {
        var dt = MobileMoneyApi.When(v);
        return dt != null && dt.Length > 0 ? dt : Display.Date(v);
    }

    /// <summary>
    /// Turns an instruction's operation code into the short label shown in lists.
    /// </summary>
    internal static string Summary(JsonElement i)
    {
        switch (S(i, "operation"))
        {
            case "DEBIT":
                try
                {
                    // The details property holds a JSON document encoded as a string; an empty or
                    // missing value is parsed as "{}" and so reads as a withdrawal.
                    using var doc = JsonDocument.Parse(S(i, "details") is { Length: > 0 } d ? d : "{}");
                    // Only a method of "TRANSFER" gives "Transfer"; any other method, or none,
                    // gives "Withdrawal".
                    return doc.RootElement.TryGetProperty("method", out var me) && me.GetString() == "TRANSFER"
                        ? "Transfer" : "Withdrawal";
                }
                catch (JsonException)
                {
                    // Details that are not valid JSON are still shown as a withdrawal rather than
                    // failing the whole read.
                    return "Withdrawal";
                }
            case "CLOSE":
                return "Close Account";
            case "CHANGE_MANDATE":
                return "Change Signatories";
            default:
                // Operations without a label are shown by their raw code.
                return S(i, "operation");
        }
    }

    /// <summary>
    /// Yields nothing when the element is not an object or the property is not an array, so callers
    /// can always enumerate.
    /// </summary>
    private static IEnumerable<JsonElement> Arr(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ?
            v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private static bool B(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A missing or non-number property gives 0.
    /// </summary>
    private static long N(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// A missing, null or non-string property gives an empty string.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ?
            v.GetString() ?? "" : "";

    // Set Up / Consent / New Instruction

    public static IReadOnlyList<string> ValidateSetUp(int people, int maximum, string rule, int required, string evidence)
    {
        // Collects every problem instead of stopping at the first; an empty list means the input
        // may be submitted.
        var problems = new List<string>();
        if (people < 2) problems.Add("Choose at least two people.");
        // A maximum of 0 or less means no limit is applied.
        if (maximum > 0 && people > maximum) problems.Add($"At most {maximum} people can sign.");
        // With 3 people the quorum must be 2 or 3, so required 4 or 1 is rejected.
        if (rule == "QUORUM" && (required < 2 || required > people)) problems.Add("The number to sign is from 2 to the number of people.");
        if (evidence.Trim().Length == 0) problems.Add("Enter the signed mandate form reference.");
        return problems;
    }

    public static Dictionary<string, object?> SetUpBody(IReadOnlyList<long> holders, string rule, int required,
        string? survivorship, string evidence)
    {
        // Evidence is trimmed here, matching the trimmed check in ValidateSetUp.
        var body = new Dictionary<string, object?>
        { ["holderIds"] = holders.ToArray(), ["signingRule"] = rule, ["evidenceReference"] = evidence.Trim() };
        // requiredApprovals is sent only for QUORUM; ANY and ALL carry no count.
        if (rule == "QUORUM") body["requiredApprovals"] = required;
        // A null survivorship is left out of the body rather than sent as null.
        if (survivorship != null) body["survivorship"] = survivorship;
        return body;
    }

    public static Task SetUpAsync(this LedgerApi api, long accountId, Dictionary<string, object?> body) =>
        api.PostAsync($"savingsaccounts/{accountId}/mandate", body);

    public static Task RecordConsentAsync(this LedgerApi api, long accountId, long clientId, string evidence) =>
        api.PostAsync($"savingsaccounts/{accountId}/mandate/consents",
            new Dictionary<string, object?> { ["clientId"] = clientId, ["evidenceReference"] = evidence.Trim() });

    public static Dictionary<string, object?> InstructionBody(string kind, long? amount, long? paymentTypeId,
        string receipt, string note, string idempotencyKey)
    {
        // The caller's idempotency key is sent with every instruction.
        var body = new Dictionary<string, object?> { ["idempotencyKey"] = idempotencyKey };
        if (note.Trim().Length > 0) body["note"] = note.Trim();
        // Any kind other than "CLOSE" becomes a DEBIT withdrawal, and a null amount is sent as 0.
        if (kind == "CLOSE")
        {
            body["operation"] = "CLOSE";
        }
        else
        {
            body["operation"] = "DEBIT";
            body["method"] = "WITHDRAWAL";
            body["amount"] = amount ?? 0;
        }
        // Payment type and receipt number are added for a close as well as a debit.
        if (paymentTypeId is long p) body["paymentTypeId"] = p;
        if (receipt.Trim().Length > 0) body["receiptNumber"] = receipt.Trim();
        return body;
    }

    public static Dictionary<string, object?> ChangeMandateBody(IReadOnlyList<long> holders, string rule,
        int required, string evidence, string note, string idempotencyKey)
    {
        // Reuses the set-up fields without survivorship, then marks the body as a change
        // instruction.
        var body = SetUpBody(holders, rule, required, null, evidence);
        body["operation"] = "CHANGE_MANDATE";
        body["idempotencyKey"] = idempotencyKey;
        if (note.Trim().Length > 0) body["note"] = note.Trim();
        return body;
    }

    /// <summary>
    /// Bodies from InstructionBody and ChangeMandateBody are both posted here.
    /// </summary>
    public static Task CreateInstructionAsync(this LedgerApi api, long accountId, Dictionary<string, object?> body) =>
        api.PostAsync($"savingsaccounts/{accountId}/mandate/instructions", body);

    /// <summary>
    /// The command query parameter selects the action on the instruction; approve, execute and
    /// cancel share one path.
    /// </summary>
    public static Task SignAsync(this LedgerApi api, long accountId, long instructionId, long clientId, string evidence) =>
        api.PostAsync($"savingsaccounts/{accountId}/mandate/instructions/{instructionId}?command=approve",
            new Dictionary<string, object?> { ["clientId"] = clientId, ["evidenceReference"] = evidence.Trim() });

    /// <summary>
    /// Execute sends an empty JSON object as its body.
    /// </summary>
    public static Task ExecuteAsync(this LedgerApi api, long accountId, long instructionId) =>
        api.PostAsync($"savingsaccounts/{accountId}/mandate/instructions/{instructionId}?command=execute",
            new Dictionary<string, object?>());

    public static Task CancelInstructionAsync(this LedgerApi api, long accountId, long instructionId, string reason) =>
        api.PostAsync($"savingsaccounts/{accountId}/mandate/instructions/{instructionId}?command=cancel",
            new Dictionary<string, object?> { ["reason"] = reason.Trim() });
}
