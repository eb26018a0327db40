/*
 * Fetches the dashboard for one period, and optionally one office, and reshapes the JSON into
 * titled sections of tiles. Each tile carries formatted figure text, optional change text and a
 * flag saying whether the movement reads as good. The local functions Num, Tile, Proportion and
 * Str all read the one element d captured by View. A missing or non-numeric value becomes null,
 * which is shown as 0 and yields no change text.
 */
using System.Text.Json;

namespace Landedex.Core;

public static class DashboardApi
{
    /// <summary>
    /// The officeId parameter is added only for a positive id, so null, zero or a negative value
    /// asks for all offices; period is inserted into the query as given.
    /// </summary>
    public static async Task<DashboardView> DashboardAsync(this LedgerApi api, string period, long? officeId)
        => View(await api.GetAsync($"dashboard?period={period}" +
            (officeId is > 0 ? $"&officeId={officeId}" : "")));

    /// <summary>
    /// The dashboard is a row of figures, and a figure with no yardstick is a number and nothing
    /// more – so most of them carry the last period's and a direction. A rise is not always good
    /// news: more overdue, more written off, more provided for, more withdrawn, more spent and more
    /// dormant accounts are not, so those are flagged the other way round.
    /// </summary>
    internal static DashboardView View(JsonElement d)
    {
        // Sections are added in display order, and each tile within a section keeps the order it
        // is listed in.
        var sections = new List<DashboardSection>();

        // The two Portfolio At Risk tiles have no earlier figure, so they get null change text and
        // a fixed good flag of true.
        sections.Add(new("Loan Portfolio",
        [
            Tile("Outstanding (UGX)","balances", "loanOutstanding", previous: "previousBalances"),
            Tile("Borrowers","balances", "borrowers", money: false, previous: "previousBalances"),
            new("Portfolio At Risk 30 Days", Proportion("quality", "atRisk30"), null, true),
            new("Portfolio At Risk 90 Days", Proportion("quality", "atRisk90"), null, true),
            Tile("Overdue (UGX)", "portfolio", "overdue", upIsGood: false),
            Tile("Awaiting Approval", "portfolio", "awaitingApproval", money: false),
            Tile("Approved, Awaiting Disbursement", "portfolio", "approvedAwaitingDisbursement", money: false),
            Tile("Loan Loss Provision (UGX)", "quality", "provision", previous: "previousQuality", upIsGood: false),
        ]));

        sections.Add(new("Activity",
        [
            Tile("Disbursed (UGX)", "activity", "disbursed", previous: "previousActivity"),
            Tile("Loans Disbursed", "activity", "disbursedCount", money: false, previous: "previousActivity"),
            Tile("Collected (UGX)", "activity", "collected", previous: "previousActivity"),
            Tile("Interest And Fees Earned (UGX)", "activity", "earned", previous: "previousActivity"),
            Tile("Recovered (UGX)", "activity", "recovered", previous: "previousActivity"),
            Tile("Written Off (UGX)", "activity", "writtenOff", upIsGood: false, previous: "previousActivity"),
        ]));

        sections.Add(new("Collections",
        [
            Tile("Due In Period (UGX)", "collections", "due"),
            Tile("Paid Of Due (UGX)","collections", "paid"),
            new("Collection Rate",
                Num("collections", "due") is > 0 ? $"{(Num("collections", "paid") / Num("collections", "due")) * 100m:0.#}%" : "No instalments due",
                null, true),
        ]));

        sections.Add(new("Savings And Funding",
        [
            Tile("Savings Balance (UGX)", "balances", "savingsBalance", previous: "previousBalances"),
            Tile("Deposits (UGX)", "savings", "deposits", previous: "previousSavings"),
            Tile("Withdrawals (UGX)", "savings", "withdrawals", upIsGood: false, previous: "previousSavings"),
            Tile("Fixed Deposits (UGX)", "funding", "fixedDeposits"),
            Tile("Recurring Deposits (UGX)" ,"funding", "recurringDeposits"),
            Tile("Share Capital (UGX)", "funding", "shareCapital"),
            Tile("Dormant Accounts", "funding", "dormantAccounts", money: false, upIsGood: false),
        ]));

        sections.Add(new("Income",
        [
            Tile("Income (UGX)", "income", "income", previous: "previousIncome"),
            Tile("Expenses (UGX)", "income", "expenses", upIsGood: false, previous: "previousIncome"),
            Tile("Surplus (UGX)", "income", "surplus", previous: "previousIncome"),
        ]));

        sections.Add(new("Outreach",
        [
            Tile("Borrowers", "outreach", "borrowers", money: false),
            Tile("Women" ,"outreach", "women", money: false),
            Tile("Youth", "outreach", "youth", money: false),
            Tile("Groups" ,"outreach", "groups", money: false),
            Tile("New Customers" ,"outreach", "newCustomers", money: false),
        ]));

        // Offices are read only when "offices" is an array; each element must have an "id" and a
        // "name", since GetProperty throws when either is absent.
        var offices = d.TryGetProperty("offices", out var os) && os.ValueKind == JsonValueKind.Array
            ? os.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), o.GetProperty("name").GetString() ?? "")).ToList()
            : [];

        return new DashboardView(Str("period"), Display.Date(Str("fromDate")), Display.Date(Str("toDate")), offices, sections);

        // Returns null unless d[obj] is an object and d[obj][key] is a JSON number, so strings,
        // nulls and missing keys all count as no figure.
        decimal? Num(string obj, string key)
            => d.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object
               && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

        // One tile reads two objects: the period and, beside it, the period before.
        DashboardTile Tile(
            string label, string obj, string key,
            string? previous = null, bool money = true, bool upIsGood = true)
        {
            // The same key is read from both the current object and the previous one, so both
            // periods' objects must use identical key names.
            var now = Num(obj, key);
            var was = previous is null ? null : Num(previous, key);
            return new(label,
                money ? Money(now) : Figure(now),
                Change(now, was),
                now is null || was is null || (now >= was) == upIsGood);
        }

        string Proportion(string obj, string part)
        {
            // The share is the part over the same object's "outstanding": atRisk30 of 12 with
            // outstanding of 400 gives "3%". A missing or zero outstanding, or a missing part,
            // gives "0%", because a null "of" fails the > 0 test.
            var value = Num(obj, part); var of = Num(obj, "outstanding");
            return value is not null && of > 0 ? $"{value / of * 100m:0.#}%" : "0%";
        }

        string Str(string n)
            => d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    public static readonly IReadOnlyList<(string Id, string Label)> Periods =
        [("today", "Today"), ("week", "This Week"), ("month", "This Month"), ("quarter", "This Quarter"), ("year", "This Year")];

    /// <summary>
    /// Money and Figure both print a missing value as 0 and use whole-number grouping in the
    /// current culture.
    /// </summary>
    internal static string Money(decimal? v) => (v ?? 0).ToString("N0");
    internal static string Figure(decimal? v) => (v ?? 0).ToString("N0");

    /// <summary>How much one figure moved, in whole percent, against the last period.</summary>
    internal static string? Change(decimal? now, decimal? before)
    {
        // No change text is given when either figure is missing, or when both periods are zero.
        if (now is null || before is null) return null;
        if (before == 0) return now == 0 ? null : "New this period";
        // Dividing by the absolute earlier value keeps the sign meaning "went up": 200 against 160
        // gives +25%, and -50 against -100 gives +50%.
        var p = (now.Value - before.Value) / Math.Abs(before.Value) * 100m;
        return $"{(p >= 0 ? "+" : "")}{p:0.#}% on the period before";
    }
}
