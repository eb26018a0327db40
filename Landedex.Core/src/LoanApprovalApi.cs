/*
 * Extension methods over LedgerApi that read a loan's approval data, condense four
 * pre-qualification sources into one summary, and post approve and disburse commands. Each async
 * method fetches or posts through the api, and the parsing or body-building is done by a separate
 * internal static method that works on JsonElement or plain values. The internal methods share the
 * tolerant readers Str, Dec and Els, which turn missing, null or wrongly typed JSON into null,
 * zero or an empty sequence instead of throwing. Request bodies send dates as strings alongside a
 * fixed "yyyy-MM-dd" dateFormat and "en" locale.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

/// <summary>A coded option with its display label.</summary>
public sealed record CodeOption(string Code, string Label);

/// <summary>Who may approve or decline, and their pre-qualification premise.</summary>
public static partial class LoanApprovalApi
{
    /// <summary>The deciding officers a user may pick.</summary>
    public static async Task<IReadOnlyList<ApprovalDecider>> DecidersAsync(this LedgerApi api, long loanId)
    {
        var approval = await api.GetAsync($"loans/{loanId}/approval");
        return Deciders(approval);
    }

    /// <summary>
    /// Returns an empty list when decidedByOptions is absent or not an array; each array entry must
    /// carry both code and label, since GetProperty throws on a missing key, while a JSON null
    /// value becomes "".
    /// </summary>
    internal static IReadOnlyList<ApprovalDecider> Deciders(JsonElement approval)
    {
        if (approval.TryGetProperty("decidedByOptions", out var opts) && opts.ValueKind == JsonValueKind.Array)
        {
            return opts.EnumerateArray()
                .Select(x => new ApprovalDecider(
                    x.GetProperty("code").GetString() ?? "",
                    x.GetProperty("label").GetString() ?? ""))
                .ToList();
        }
        return new List<ApprovalDecider>();
    }

    /// <summary>The pre-qualification one-liner read back to the officer.
    /// Built from four separate calls.</summary>
    public static async Task<ApprovalSummary> ApprovalSummaryAsync(this LedgerApi api, long loanId)
    {
        // Each leg fails soft: a missing assessment is genuine information,
        // and the one-liner must not vanish because one leg fails.
        async Task<JsonElement> Soft(string path)
        {
            // A failed leg returns default(JsonElement), whose ValueKind is Undefined; Summary's
            // readers then treat that source as absent.
            try { return await api.GetAsync(path); }
            catch (ApiException) { return default; }
        }

        // The four legs run one after another, because each await in the argument list completes
        // before the next call starts.
        return Summary(
            await Soft($"loans/{loanId}/qualifications"),
            await Soft($"loans/{loanId}/ai-prequalification"),
            await Soft($"loans/{loanId}/guarantors"),
            await Soft($"loans/{loanId}/collaterals"));
    }

    internal static ApprovalSummary Summary(JsonElement qualifications, JsonElement ai,
        JsonElement guarantors, JsonElement collaterals)
    {
        // The Object check must come first because TryGetProperty throws on a non-object element,
        // and a failed leg arrives as Undefined.
        var checks = qualifications.ValueKind == JsonValueKind.Object && qualifications.TryGetProperty("crbChecks", out var c)
            ? Els(c)
            : Array.Empty<JsonElement>();
        // When no check is COMPLETED, FirstOrDefault yields an Undefined element, so the Object
        // test below picks the fallback text.
        var completedCheck = checks.FirstOrDefault(x => Str(x, "status") == "COMPLETED");
        // Str returns a number's raw JSON text, so creditScore 712 with grade "B" gives "Score
        // 712, Grade B"; a missing score gives "Score –". Without a completed check, crbCheck
        // "OFF" gives "Off" and anything else, including a missing field, gives "Not Run".
        var crb = completedCheck.ValueKind == JsonValueKind.Object
            ? "Score " + (Str(completedCheck, "creditScore") ?? "–") +
              (Str(completedCheck, "creditGrade") is { } g ? ", Grade " + g : "")
            : Str(qualifications, "crbCheck") == "OFF" ? "Off" : "Not Run";

        // Only an explicit JSON false marks CRB as still needed; a missing, null or true
        // crbSatisfied leaves it false.
        var crbNeeded = qualifications.ValueKind == JsonValueKind.Object &&
                        qualifications.TryGetProperty("crbSatisfied", out var cs) &&
                        cs.ValueKind == JsonValueKind.False;

        // Unknown decision codes pass through unchanged, so a new server code still shows as its
        // raw text.
        static string? DecisionLabel(string d) => d switch
        {
            "PREQUALIFIED" => "Qualified",
            "REVIEW" => "Review",
            "DECLINED" => "Declined",
            _ => d,
        };

        var assessment = Els(ai).FirstOrDefault(x => Str(x, "status") == "COMPLETED");
        string? aiLine = null;
        if (assessment.ValueKind == JsonValueKind.Object)
        {
            var d = DecisionLabel(Str(assessment, "decision") ?? "") ?? "";
            // A score of 68 with decision REVIEW gives "68 / 100, Review"; if no assessment is
            // COMPLETED, aiLine stays null.
            aiLine = (Str(assessment, "score") ?? "–") + " / 100, " + d;
        }

        // A guarantor is dropped only when status is exactly JSON false; a missing or non-boolean
        // status keeps it.
        var activeGuarantors = Els(guarantors)
            .Where(x => !(x.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.False))
            .ToList();
        // Amounts that are missing or not JSON numbers count as 0 in the sum.
        var guaranteedTotal = activeGuarantors.SelectMany(x =>
                x.TryGetProperty("guarantorFundingDetails", out var f)
                    ? Els(f)
                    : Array.Empty<JsonElement>())
            .Sum(f => Dec(f, "amount"));
        // Two guarantors funding 5000000 in total give "2 · UGX 5,000,000"; with a zero total only
        // the count "2" is shown.
        var guarantorSummary = activeGuarantors.Count == 0 ? "None"
            : guaranteedTotal > 0 ? $"{activeGuarantors.Count} · UGX {guaranteedTotal.ToString("N0", Invariant)}" : $"{activeGuarantors.Count}";

        var coll = Els(collaterals).ToList();
        // Each item's value is used when positive, otherwise its total, so value 0 with total
        // 800000 adds 800000.
        var collateralTotal = coll.Sum(x => { var v = Dec(x, "value"); return v > 0 ? v : Dec(x, "total"); });
        var collateralSummary = coll.Count == 0 ? "None"
            : collateralTotal > 0 ? $"{coll.Count} · UGX {collateralTotal.ToString("N0", Invariant)}" : $"{coll.Count}";

        return new ApprovalSummary(crb, crbNeeded, aiLine, guarantorSummary, collateralSummary);
    }

    /// <summary>Writes Approved on the server's own scale.</summary>
    public static Task ApproveAsync(this LedgerApi api, long loanId, string approvedOn,
        long amount, string expectedDisbursementOn, string decidedBy, string? reference, string note)
        => api.PostAsync($"loans/{loanId}?command=approve",
            ApproveBody(approvedOn, amount, expectedDisbursementOn, decidedBy, reference, note));

    internal static Dictionary<string, object?> ApproveBody(string approvedOn,
        long amount, string expectedDisbursementOn, string decidedBy, string? reference, string note)
    {
        var b = new Dictionary<string, object?>
        {
            ["approvedOnDate"] = approvedOn,
            ["approvedLoanAmount"] = amount,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        // Empty optional fields are left out of the body rather than sent as empty strings.
        if (!string.IsNullOrEmpty(expectedDisbursementOn))
            b["expectedDisbursementDate"] = expectedDisbursementOn;
        if (!string.IsNullOrEmpty(decidedBy)) b["approvalDecidedBy"] = decidedBy;
        // A null or whitespace-only reference is omitted; note, in contrast, must be non-null
        // since Trim is called on it directly.
        var r = reference?.Trim();
        if (r is { Length: > 0 })
            b["approvalReference"] = r;
        if (note.Trim().Length > 0) b["note"] = note.Trim();
        return b;
    }

    // ---- Disbursement -----------------------------------------------

    public static async Task<IReadOnlyList<PaymentTypeChoice>> PaymentTypeChoicesAsync(this LedgerApi api)
    {
        var list = await api.GetAsync("paymenttypes");
        return PaymentTypeChoices(list);
    }

    /// <summary>
    /// System-defined payment types are excluded, and a type counts as cash only when isCashPayment
    /// is JSON true; list must be a JSON array.
    /// </summary>
    internal static IReadOnlyList<PaymentTypeChoice> PaymentTypeChoices(JsonElement list)
        => list.EnumerateArray()
            .Where(p => !(p.TryGetProperty("isSystemDefined", out var sd) && sd.ValueKind == JsonValueKind.True))
            .Select(p => new PaymentTypeChoice(
                p.GetProperty("id").GetInt64(),
                p.GetProperty("name").GetString() ?? "",
                p.TryGetProperty("isCashPayment", out var c) && c.ValueKind == JsonValueKind.True))
            .ToList();

    /// <summary>
    /// Matches names such as "Mobile Money", "MTN", "Airtel" or "MoMo" in any case; "mtn" must
    /// stand as a whole word.
    /// </summary>
    [GeneratedRegex(@"mobile\s*money|\bmtn\b|airtel|momo", RegexOptions.IgnoreCase)]
    private static partial Regex MobileMoneyType();

    /// <summary>The instruments offered for the chosen channel.</summary>
    public static IReadOnlyList<PaymentTypeChoice> ForChannel(
        IReadOnlyList<PaymentTypeChoice> types, bool cash)
    {
        // For cash, any cash type is offered; otherwise non-cash types whose names don't match the
        // mobile-money pattern.
        var chosen = types.Where(t => cash ? t.IsCash : !t.IsCash && !MobileMoneyType().IsMatch(t.Name)).ToList();
        if (chosen.Count > 0) return chosen;
        // If the channel filter leaves nothing, every type not matching mobile money is offered
        // whatever its cash flag, so the result is empty only when all names match.
        return types.Where(t => !MobileMoneyType().IsMatch(t.Name)).ToList();
    }

    public static bool NarrationOk(string? narration)
    {
        var n = narration?.Trim();
        // Requires at least five characters after trimming and at least one letter: "12345" fails,
        // "Fee a" passes, and null fails.
        return n is { Length: >= 5 } && n.Any(char.IsLetter);
    }

    /// <summary>Disburses <paramref name="amount"/> through the chosen payment type.</summary>
    public static Task DisburseAsync(this LedgerApi api, long loanId, string date,
        long amount, long paymentTypeId, string narration, string receipt, string note)
        => api.PostAsync($"loans/{loanId}?command=disburse",
            DisburseBody(date, amount, paymentTypeId, narration, receipt, note));

    /// <summary>
    /// Narration is always sent trimmed; receipt and note are added only when non-blank, and all
    /// three must be non-null.
    /// </summary>
    internal static Dictionary<string, object?> DisburseBody(string date, long amount,
        long paymentTypeId, string narration, string receipt, string note)
    {
        var b = new Dictionary<string, object?>
        {
            ["actualDisbursementDate"] = date,
            ["transactionAmount"] = amount,
            ["paymentTypeId"] = paymentTypeId,
            ["narration"] = narration.Trim(),
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        if (receipt.Trim().Length > 0) b["receiptNumber"] = receipt.Trim();
        if (note.Trim().Length > 0) b["note"] = note.Trim();
        return b;
    }

    /// <summary>
    /// The savings variant sends no payment type, narration or receipt, only date, amount and an
    /// optional note.
    /// </summary>
    public static Task DisburseToSavingsAsync(this LedgerApi api, long loanId, string date,
        long amount, string note)
    {
        var b = new Dictionary<string, object?>
        {
            ["actualDisbursementDate"] = date,
            ["transactionAmount"] = amount,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        if (note.Trim().Length > 0) b["note"] = note.Trim();
        return api.PostAsync($"loans/{loanId}?command=disbursetosavings", b);
    }

    // ---- Tolerant readers --------------------------------------------

    internal static string? Str(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText())
            : null;

    /// <summary>
    /// Only JSON numbers are read; a number given as a string, a null or a missing property yields
    /// 0.
    /// </summary>
    internal static decimal Dec(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal()
            : 0;

    /// <summary>
    /// Any non-array input, including the Undefined element from a failed leg, yields an empty
    /// sequence.
    /// </summary>
    internal static IEnumerable<JsonElement> Els(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    /// <summary>
    /// Formatting with the invariant culture keeps N0 grouping as "5,000,000" regardless of the
    /// machine's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Invariant =
        System.Globalization.CultureInfo.InvariantCulture;
}

/// <summary>
/// Ai is null when no completed assessment exists; Guarantors and Collateral are "None", a count,
/// or a count with a UGX total.
/// </summary>
public sealed record ApprovalSummary(string Crb, bool CrbNeeded, string? Ai,
    string Guarantors, string Collateral);

public sealed record PaymentTypeChoice(long Id, string Name, bool IsCash);
