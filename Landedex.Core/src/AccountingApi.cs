namespace Landedex.Core;

using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>Books — chart of accounts, manual journal entries, reversals.</summary>
public static class AccountingApi
{
    /// <summary>
    /// Position in this array is the sort key for the chart; a type not listed sorts after all of
    /// these, in GL code order.
    /// </summary>
    private static readonly string[] TypeOrder = ["ASSET", "LIABILITY", "EQUITY", "INCOME", "EXPENSE"];

    /// <summary>The chart of accounts, ordered by account type and then by GL code.</summary>
    public static async Task<IReadOnlyList<GlAccount>> ChartOfAccountsAsync(this LedgerApi api) =>
        Chart(await api.GetAsync("glaccounts"));

    /// <summary>
    /// Accounts come back grouped by type, then ordered by GL code with ordinal comparison, so "10"
    /// sorts before "9". An empty array gives an empty list.
    /// </summary>
    internal static IReadOnlyList<GlAccount> Chart(JsonElement list)
    {
        // A blank or missing decorated name falls back to the plain name; missing strings read as
        // "" and missing flags as false.
        return list.EnumerateArray()
            .Select(a => new GlAccount(a.GetProperty("id").GetInt64(), S(a, "glCode"), S(a, "name"),
                S(a, "nameDecorated") is { Length: > 0 } n ? n : S(a, "name"),
                Value(a, "type"), Value(a, "usage"), B(a, "disabled"), B(a, "manualEntriesAllowed"),
                S(a, "description")))
            .OrderBy(a => Array.IndexOf(TypeOrder, a.Type.ToUpperInvariant()) is var i && i >= 0 ? i : 99)
            .ThenBy(a => a.Code, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Enabled leaf accounts that allow manual entries (the journal entry pickers).</summary>
    public static async Task<IReadOnlyList<Option>> ManualGlAccountsAsync(this LedgerApi api)
    {
        // usage=1 together with the other filters is asked of the server; the reply is used as it
        // comes, in the server's order.
        var d = await api.GetAsync("glaccounts?manualEntriesAllowed=true&usage=1&disabled=false");
        return d.EnumerateArray()
            .Select(a => new Option(a.GetProperty("id").GetInt64(), $"{S(a, "glCode")} - {S(a, "name")}"))
            .ToList();
    }

    /// <summary>
    /// Every account of the chart for a rule's account pickers — NOT limited to the ones
    /// with "manual entries allowed" on.
    /// </summary>
    public static async Task<IReadOnlyList<Option>> GlAccountOptionsAsync(this LedgerApi api) =>
        (await ChartOfAccountsAsync(api))
        .Select(a => new Option(a.Id, $"{a.Code} - {a.Name}")).ToList();


    /// <summary>
    /// One transaction's lines, read from the <c>journalentries</c> listing filtered by
    /// transactionId. <c>transactionDetails=true</c> is asked for so the entries carry
    /// their GL account codes and names.
    /// </summary>
    public static async Task<JournalTransaction> JournalTransactionAsync(this LedgerApi api, string transactionId)
    {
        // At most 200 lines are read; a transaction with more lines is returned cut short.
        var d = await api.GetAsync($"journalentries?transactionId={Uri.EscapeDataString(transactionId)}&transactionDetails=true&limit=200");
        return Transaction(transactionId, d);
    }

    /// <summary>Pure reading of a journalentries page → a JournalTransaction.</summary>
    internal static JournalTransaction Transaction(string id, JsonElement reply)
    {
        // A reply with no pageItems gives a transaction with no lines rather than failing.
        var items = reply.TryGetProperty("pageItems", out var p) ? p.EnumerateArray().ToList() : [];
        // Any entry type other than exactly "Debit" is shown as Credit, and a missing amount
        // counts as zero.
        var lines = items.Select(e => new JournalLine(e.GetProperty("id").GetInt64(),
            S(e, "officeName"), S(e, "glAccountCode"), S(e, "glAccountName"),
            Value(e, "glAccountType"), Value(e, "entryType") == "Debit" ? "Debit" : "Credit",
            e.TryGetProperty("amount", out var am) ? am.GetDecimal() : 0m,
            e.TryGetProperty("transactionDate", out var td) ? Display.Date(td) : "",
            B(e, "manualEntry"), B(e, "reversed"), S(e, "createdByUserName"))).ToList();
        // Reference and comments are taken from the first line only; with no lines both are null.
        var first = items.FirstOrDefault();
        return new JournalTransaction(id, lines,
            first.ValueKind == JsonValueKind.Object ? Opt(S(first, "referenceNumber")) : null,
            first.ValueKind == JsonValueKind.Object ? Opt(S(first, "comments")) : null);
    }


    /// <summary>
    /// A provisioning entry's journal lines, read from the
    /// <c>journalentries/provisioning</c> resource by the entry id. The returned
    /// transaction is identified as "P" followed by that entry id.
    /// </summary>
    public static async Task<JournalTransaction> ProvisioningJournalAsync(this LedgerApi api, long entryId)
    {
        // Reuses the journal reading, so the same 200-line cap and missing-field defaults apply.
        var d = await api.GetAsync($"journalentries/provisioning?entryId={entryId}&limit=200");
        return Transaction($"P{entryId}", d);
    }

    /// <summary>Reverse the whole transaction. Returns the reversal's id.</summary>
    public static async Task<string?> ReverseAsync(this LedgerApi api, string transactionId, string comments)
    {
        // Blank comments send an empty object, so no comments field goes out at all.
        object body = string.IsNullOrWhiteSpace(comments) ? new { } : (object)new { comments = comments.Trim() };
        var r = await api.PostAsync($"journalentries/{Uri.EscapeDataString(transactionId)}?command=reverse", body);
        // Null when the reply carries no transactionId.
        return r.TryGetProperty("transactionId", out var t) ? t.GetString() : null;
    }


    /// <summary>
    /// Falls back to a single "UGX" only when the reply has no selectedCurrencyOptions; blank codes
    /// are dropped.
    /// </summary>
    public static async Task<IReadOnlyList<string>> CurrenciesAsync(this LedgerApi api)
    {
        var d = await api.GetAsync("currencies");
        return d.TryGetProperty("selectedCurrencyOptions", out var o)
            ? o.EnumerateArray().Select(x => S(x, "code")).Where(x => x.Length > 0).ToList()
            : new List<string> { "UGX" };
    }

    /// <summary>
    /// Form rules that do not need the server: an office, a date not in the future, and
    /// balanced debit and credit lines that each have an account and a positive amount.
    /// </summary>
    public static IReadOnlyList<string> Validate(NewJournalEntry j, DateTime today)
    {
        var e = new List<string>();
        // Every failed rule adds its own message, so the list can hold several at once; empty
        // means the form passes.
        if (!j.OfficeId.HasValue) e.Add("Office is required.");
        // The guard is date-only: a transaction dated today is accepted at any hour.
        if (j.Date.Date > today.Date) e.Add("Transaction Date cannot be in the future.");
        if (j.Debits.Count == 0 || j.Credits.Count == 0) e.Add("Add at least one debit and one credit.");
        if (j.Debits.Concat(j.Credits).Any(l => l.GlAccountId is null)) e.Add("Choose an account on every line.");
        // A null or non-positive amount fails here, and the balance check is then skipped so it
        // never runs on incomplete sums.
        if (j.Debits.Concat(j.Credits).Any(l => l.Amount is not > 0)) e.Add("Every amount must be more than zero.");
        else if (j.Debits.Sum(l => l.Amount ?? 0) != j.Credits.Sum(l => l.Amount ?? 0))
            e.Add("Total debits must equal total credits.");
        return e;
    }

    /// <summary>The request a manual journal entry posts. Pure wire contract, tested directly.</summary>
    public static Dictionary<string, object> Payload(NewJournalEntry j)
    {
        // Assumes Validate passed: a null account or amount throws at the .Value read.
        static object[] Lines(List<(long? GlAccountId, decimal? Amount)> l) =>
            [.. l.Select(x => new { glAccountId = x.GlAccountId!.Value, amount = x.Amount!.Value })];
        // OfficeId must be set; a null office throws here rather than posting.
        var body = new Dictionary<string, object>
        {
            ["officeId"] = j.OfficeId!.Value, ["currencyCode"] = j.Currency,
            ["transactionDate"] = j.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            // The date format is always ISO, sent with a locale.
            ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en",
            ["debits"] = Lines(j.Debits), ["credits"] = Lines(j.Credits),
        };
        // Optional fields are sent only when they hold something, trimmed; blank reference or
        // comments are left out.
        if (j.Reference.Trim().Length > 0) body["referenceNumber"] = j.Reference.Trim();
        if (j.Comments.Trim().Length > 0) body["comments"] = j.Comments.Trim();
        if (j.PaymentTypeId is { } p) body["paymentTypeId"] = p;
        if (j.AccountingRuleId is { } r) body["accountingRule"] = r;
        return body;
    }

    public static async Task<string> CreateJournalEntryAsync(this LedgerApi api, NewJournalEntry j)
    {
        var d = await api.PostAsync("journalentries", Payload(j));
        // Returns "" rather than null when the reply has no id.
        return d.TryGetProperty("transactionId", out var t) ? t.GetString() ?? "" : "";
    }

    private static string? Opt(string s) => s.Length > 0 ? s : null;
    private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Reads an enum object's "value". Codes that come back all uppercase ("EXPENSE")
    /// are returned in title case ("Expense"); others are returned as they are.
    /// </summary>
    private static string Value(JsonElement e, string n)
    {
        // A missing or non-object property, or a missing "value", reads as "".
        var v = e.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.Object ? S(o, "value") : "";
        // Codes of one character are left as they are; for example "EXPENSE" becomes "Expense",
        // while "Debit" stays unchanged.
        return v.Length > 1 && v.All(c => !char.IsLower(c)) ? $"{v[0]}{v[1..].ToLowerInvariant()}" : v;
    }

    /// <summary>
    /// Only a JSON true counts; missing, null, or the string "true" read as false.
    /// </summary>
    private static bool B(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}
