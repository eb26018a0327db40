/*
 * Extension methods over LedgerApi read and write the organisation's selected currencies and move
 * loans from one loan officer to another. Each read method pulls one JSON response and flattens it
 * into records, falling back to empty strings or empty lists when properties are absent. For a
 * reassignment, the template call supplies the officer and loan choices, ValidateReassignment
 * checks the picks, and ReassignLoansAsync posts them.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The organisation operations: the currencies in use and loan reassignment.
/// </summary>
public static class OrgOpsApi
{
    // ── Currencies ────────────────────────────────────────────────────

    public static async Task<(IReadOnlyList<Currency> Selected, IReadOnlyList<Currency> All)>
        CurrenciesListAsync(this LedgerApi api)
    {
        var c = await api.GetAsync("currencies");
        // A missing key or a non-array value yields an empty list, and a missing name becomes "",
        // but GetProperty("code") throws KeyNotFoundException when an entry has no code.
        static IReadOnlyList<Currency> readCurrencies(JsonElement c, string k) =>
            c.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x => new Currency(
                    x.GetProperty("code").GetString() ?? "",
                    x.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "")).ToList()
                : new List<Currency>();
        // The tuple returns the selected currencies first and the full set of options second.
        return (readCurrencies(c, "selectedCurrencyOptions"), readCurrencies(c, "currencyOptions"));
    }

    /// <summary>
    /// Duplicate codes are dropped before the PUT, so ["USD","EUR","USD"] is sent as ["USD","EUR"].
    /// </summary>
    public static Task SaveCurrenciesAsync(this LedgerApi api, IEnumerable<string> codes) =>
        api.PutAsync("currencies", new { currencies = codes.Distinct().ToArray() });

    // ── Loan reassignment ─────────────────────────────────────────────

    /// <summary>Pick the two loan officers and the loans that move between them;
    /// empty when the move can run.</summary>
    public static IReadOnlyList<string> ValidateReassignment(
        long? from, long? to, IReadOnlyCollection<long> loans)
    {
        // Every check runs, so the caller gets all messages at once rather than only the first.
        var e = new List<string>();
        if (from is null) e.Add("Choose the officer the loans move from.");
        if (to is null) e.Add("Choose the officer the loans move to.");
        // Lifted equality is false when `to` is null, so two null officers give only the two
        // "choose" messages; from=5, to=5 adds this one.
        if (from is not null && from == to) e.Add("The two officers must be different.");
        if (loans.Count == 0) e.Add("Choose at least one loan.");
        return e;
    }

    public static async Task<(IReadOnlyList<Option> Officers, IReadOnlyList<ReassignableLoan> Loans)>
        ReassignmentTemplateAsync(this LedgerApi api, long officeId, long? fromOfficerId)
    {
        // With fromOfficerId null the parameter is left off, so officeId=1 and fromOfficerId=7
        // request "...?officeId=1&fromLoanOfficerId=7".
        var t = await api.GetAsync(
            $"loans/loanreassignment/template?officeId={officeId}" +
            (fromOfficerId is { } fromId ? $"&fromLoanOfficerId={fromId}" : ""));
        // Without loanOfficerOptions the list is empty; unlike the currency reader, the value's
        // kind is not checked before it is enumerated.
        var officers = t.TryGetProperty("loanOfficerOptions", out var oo)
            ? oo.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(),
                    o.TryGetProperty("displayName", out var d) ? d.GetString() ?? "" : ""))
                .ToList()
            : new List<Option>();
        var loans = new List<ReassignableLoan>();
        if (t.TryGetProperty("accountSummaryCollection", out var ac))
        {
            // Client summaries are read before group summaries, so loans held by clients come
            // first in the list.
            foreach (var kind in new[] { "clientSummaryList", "groupSummaryList" })
            {
                if (!ac.TryGetProperty(kind, out var list)
                    || list.ValueKind != JsonValueKind.Array) continue;
                foreach (var o in list.EnumerateArray())
                {
                    // Any client or group entry whose loans property is missing or not an array
                    // adds nothing.
                    if (!o.TryGetProperty("loans", out var ls)
                        || ls.ValueKind != JsonValueKind.Array) continue;
                    // Each loan is tagged with its owning client's or group's displayName.
                    foreach (var l in ls.EnumerateArray())
                        loans.Add(new ReassignableLoan(
                            l.GetProperty("id").GetInt64(),
                            o.TryGetProperty("displayName", out var d)
                                ? d.GetString() ?? "" : "",
                            l.TryGetProperty("accountNo", out var ai)
                                ? ai.GetString() ?? "" : "",
                            l.TryGetProperty("productName", out var pr)
                                ? pr.GetString() ?? "" : ""));
                }
            }
        }
        return (officers, loans);
    }

    /// <summary>
    /// The date is formatted with the invariant culture to match the declared dateFormat, and the
    /// loan ids are sent as strings.
    /// </summary>
    public static Task ReassignLoansAsync(
        this LedgerApi api, long from, long to, DateTime date,
        IEnumerable<long> loans) =>
        api.PostAsync("loans/loanreassignment", new Dictionary<string, object?>
        {
            ["fromLoanOfficerId"] = from,
            ["toLoanOfficerId"] = to,
            ["assignmentDate"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["loans"] = loans.Select(l => l.ToString()).ToArray(),
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        });
}
