/*
 * Turns a loan's qualifications payload into display cards, AI prequalification results into
 * cards, and one credit-check report into label/value rows. It also reads or writes a loan
 * product's credit-check rule. Each public async method calls one endpoint and hands the JSON to
 * an internal parser. The shared readers S, N and Money return null when a property is missing or
 * of another kind, and the parsers drop those nulls or show a dash instead of failing. OPTIONAL is
 * the default rule in both Parse and ProductCrbRuleAsync.
 */
namespace Landedex.Core;

using System.Text;
using System.Text.Json;

/// <summary>Everything the loan gathers about someone: the records below and the loan's own.</summary>
public sealed record LoanQualificationsView(IReadOnlyList<RecordCard> Cards, string CrbCheck,
                                            long ClientId, string? Fee, bool AnyPending);

/// <summary>Whether a loan product asks for a credit check, and how long a check stays valid.</summary>
public sealed record CrbRule(string CrbCheck, int CrbValidDays)
{
    /// <summary>The options, in the order they're offered.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> Choices =
    [
        ("OFF", "Off"), ("OPTIONAL", "Optional"), ("REQUIRED", "Required Before Approval"),
    ];

    /// <summary>The human label for a stored value, falling back to the value itself.</summary>
    public static string Label(string value) => Choices.FirstOrDefault(c => c.Value == value).Label ?? value;
}

public static class LoanQualifications
{
    public static async Task<LoanQualificationsView> QualificationsAsync(this LedgerApi api, long loanId) =>
        Parse(await api.GetAsync($"loans/{loanId}/qualifications"));

    /// <summary>Starts a credit check against all of this loan's people.</summary>
    public static Task RunLoanCrbCheckAsync(this LedgerApi api, long loanId) =>
        api.PostAsync($"loans/{loanId}/crb-checks", new { checkAllRelations = true });

    public static async Task<IReadOnlyList<RecordCard>> AiAssessmentsAsync(this LedgerApi api, long loanId) =>
        Assessments(await api.GetAsync($"loans/{loanId}/ai-prequalification"));

    public static Task RunAiAssessmentAsync(this LedgerApi api, long loanId) =>
        api.PostAsync($"loans/{loanId}/ai-prequalification", new { });

    internal static IReadOnlyList<RecordCard> Assessments(JsonElement list)
    {
        // A non-array response yields an empty list. Each element becomes one card of kind "ai".
        if (list.ValueKind != JsonValueKind.Array)
            return new List<RecordCard>();
        return list.EnumerateArray().Select(a =>
        {
            // Known codes map to labels, unknown codes pass through unchanged, and missing ones
            // stay null.
            var status = S(a, "status") switch { "FAILED" => "Failed", "COMPLETED" => "Completed", "PENDING" => "Waiting for Answer", var s => s };
            var decision = S(a, "decision") switch { "PREQUALIFIED" => "Qualified", "REVIEW" => "Review", "DECLINED" => "Declined", var s => s };
            // Null or empty labels are dropped, so an assessment with neither status nor decision
            // gets no chips.
            var chips = new[] { status, decision }.Where(b => !string.IsNullOrEmpty(b))
                .Select(b => b!).ToList();
            var fields = new List<(string, string?)>
            {
                ("Score", N(a, "score") is { } score ? score + " / 100" : null),
                ("Amount Assessed (UGX)", Money(a, "requestedAmount")),
                ("Requested By", S(a, "requestedByName")),
                ("Reasons", S(a, "reasons")),
                ("Reason", S(a, "failureReason")),
            };
            // Fields whose value is null or whitespace are left out. A missing or non-numeric id
            // becomes 0.
            return new RecordCard("AI Assessment, " + Date(a, "createdDate"), chips,
                fields.Where(i => !string.IsNullOrWhiteSpace(i.Item2)).Select(i => KeyValuePair.Create(i.Item1, i.Item2!)).ToList(),
                a.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0, "ai");
        }).ToList();
    }

    private static string? Date(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        // A year, month, day number array is formatted as day, short month name and four-digit
        // year. Strings go to Display.Date, and any other kind gives null.
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() >= 3)
            return new DateOnly(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32()).ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return v.ValueKind == JsonValueKind.String ? Display.Date(v.GetString()) : null;
    }

    public static async Task<IReadOnlyList<KeyValuePair<string, string>>> CrbReportAsync(this LedgerApi api, long loanId, long checkId) =>
        Report(await api.GetAsync($"loans/{loanId}/crb-checks/{checkId}"));

    /// <summary>The product's credit-check rule, with defaults where it has none.</summary>
    public static async Task<CrbRule> ProductCrbRuleAsync(this LedgerApi api, long productId)
    {
        var q = await api.GetAsync($"loanproducts/{productId}/qualifications");
        // A missing or wrongly typed crbCheck falls back to OPTIONAL, and crbValidDays falls back
        // to 30.
        return new(q.TryGetProperty("crbCheck", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "OPTIONAL",
                   q.TryGetProperty("crbValidDays", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 30);
    }

    public static Task SaveProductCrbRuleAsync(this LedgerApi api, long productId, CrbRule rule) =>
        api.PutAsync($"loanproducts/{productId}/qualifications",
                     new Dictionary<string, object?> { ["crbCheck"] = rule.CrbCheck, ["crbValidDays"] = rule.CrbValidDays });

    internal static LoanQualificationsView Parse(JsonElement q)
    {
        var crbCheck = S(q, "crbCheck") ?? "OPTIONAL";
        var crbFee = Money(q, "crbFee");
        // Without crbChecks, the history is empty.
        var history = q.TryGetProperty("crbChecks", out var all)
            ? ClientServices.Crb(all) : Array.Empty<RecordCard>();
        // The score comes from the first COMPLETED check in array order. With none, latest stays a
        // default element and the score shows "–".
        var latest = q.TryGetProperty("crbChecks", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().FirstOrDefault(c => S(c, "status") == "COMPLETED") : default;
        var satisfied = q.TryGetProperty("crbSatisfied", out var crbSatisfied) && crbSatisfied.ValueKind == JsonValueKind.True;
        // The chip reads "Ready for Approval" only when crbSatisfied is literally true.
        var summary = new RecordCard("CRB Check", [satisfied ? "Ready for Approval" : "Needs a Check"],
            new[]
            {
                KeyValuePair.Create("Product Rule", CrbRule.Label(crbCheck)),
                KeyValuePair.Create("Latest Score", latest.ValueKind == JsonValueKind.Object && N(latest, "creditScore") is { } sc ? sc : "–"),
                KeyValuePair.Create("Fee per Check (UGX)", crbFee ?? "–"),
            }, 0, "summary");
        // When crbChecks is absent, list is a default element whose kind isn't Array, so pending
        // is false.
        var pending = list.ValueKind == JsonValueKind.Array
            && list.EnumerateArray().Any(c => S(c, "status") == "PENDING");
        var clientId = q.TryGetProperty("clientId", out var cid) && cid.ValueKind == JsonValueKind.Number ? cid.GetInt64() : 0L;
        // The summary card always comes first, followed by the history cards.
        return new(new[] { summary }.Concat(history).ToList(), crbCheck, clientId, crbFee, pending);
    }

    /// <summary>A single check's report, as readable rows.</summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> Report(JsonElement c)
    {
        // Rows keep call order: customer, national ID, then report fields in document order.
        var rows = new List<KeyValuePair<string, string>>();
        void Row(string key, string value) => rows.Add(KeyValuePair.Create(key, value));
        if (S(c, "customerName") is { } customer) Row("Customer", customer);
        if (S(c, "nationalId") is { } nid) Row("National ID", nid);
        // reportData is itself a JSON string. Its root must be an object, and full_name is
        // skipped.
        if (S(c, "reportData") is { Length: > 0 } report)
        {
            using var doc = JsonDocument.Parse(report);
            foreach (var p in doc.RootElement.EnumerateObject().Where(p => p.Name != "full_name"))
            {
                // Snake-case keys become title words with ugx uppercased, so total_balance_ugx
                // reads "Total Balance UGX".
                var label = string.Join(' ', p.Name.Split('_').Select(w => w == "ugx" ? "UGX" : w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
                // Numbers under names ending in ugx get thousands separators, so 1500000 shows
                // "1,500,000". Other numbers, arrays and objects keep their raw JSON, and null
                // shows "–".
                Row(label, p.Value.ValueKind switch
                {
                    JsonValueKind.Number => p.Name.EndsWith("ugx") ? p.Value.GetDecimal().ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : p.Value.GetRawText(),
                    JsonValueKind.String => p.Value.GetString()!,
                    JsonValueKind.Undefined or JsonValueKind.Null => "–",
                    _ => p.Value.GetRawText()
                });
            }
        }
        return rows;
    }

    // ── shared pieces ─────────────────────────────────────────────────────
    private static string? S(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static string? N(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetRawText() : null;
    /// <summary>
    /// Values are rounded to whole units with invariant separators, so 2500.6 shows "2,501".
    /// </summary>
    private static string? Money(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal().ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : null;
}
