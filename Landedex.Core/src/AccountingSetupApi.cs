/*
 * Wraps the ledger backend's accounting-setup endpoints as extension methods on LedgerApi: GL
 * closures, activity-to-GL-account mappings, accrual runs, provisioning entries and opening
 * balances. Each read calls GetAsync and hands the JSON to a parser that builds records. The
 * parsers read text fields through S, so a missing or non-string field becomes an empty string,
 * but a missing required id throws. Each write builds a body whose dates use one fixed pattern,
 * sent with "dateFormat" and locale "en". ValidateOpening takes the same line tuples as
 * DefineOpeningBalancesAsync and checks them without any network call.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The accounting setup stack — closures / mappings / accruals / provisioning / opening balances.
/// Data access plus the pure response parsers and the client-side opening-balance guard.
/// </summary>
public static class AccountingSetupApi
{
    /// <summary>
    /// Each dated body uses this pattern both to format the date and as its "dateFormat" field, so
    /// changing it keeps the two in step. Formatting with InvariantCulture keeps the digits and
    /// separators independent of the machine's locale.
    /// </summary>
    const string DateFormat = "yyyy-MM-dd"; // backend converts to dd/MM/yyyy

    // Connector value → the backend's display name, so the Activity text can be shown while still
    // sending the connector value. Unknown names pass through unchanged.
    static readonly Dictionary<string, string> ActivityNames = new()
    {
        ["assetTransfer"] = "Asset Transfer", ["cashAtMainVault"] = "Cash At Main Vault",
        ["cashAtTeller"] = "Cash in Tills", ["fundSource"] = "Fund Source",
        ["liabilityTransfer"] = "Liability Transfer", ["openingBalancesTransferContra"] = "Opening Balances Transfer Contra",
        ["payableDividends"] = "Payable Dividends",
    };

    /// <summary>connector value → display name (passes through if not known).</summary>
    public static string ActivityName(string key) => ActivityNames.GetValueOrDefault(key, key);

    // ── Closures ──────────────────────────────────────────────────────────────
    public static async Task<IReadOnlyList<Closure>> ClosuresAsync(this LedgerApi api)
    {
        // Each closure must carry a numeric "id", or GetInt64 throws. A missing closingDate shows
        // as "". The list is ordered by id, highest first.
        var r = await api.GetAsync("glclosures");
        return r.EnumerateArray().Select(c => new Closure(c.GetProperty("id").GetInt64(), S(c, "officeName"),
            c.TryGetProperty("closingDate", out var dt) ? Display.Date(dt) : "", S(c, "comments"),
            S(c, "createdByUsername"))).OrderByDescending(c => c.Id).ToList();
    }
    /// <summary>
    /// The comments are trimmed before sending, so a whitespace-only comment goes out as "".
    /// </summary>
    public static Task CreateClosureAsync(this LedgerApi api, long officeId, DateTime closingDate, string comments) =>
        api.PostAsync("glclosures", new Dictionary<string, object?>
        {
            ["officeId"] = officeId, ["closingDate"] = closingDate.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["comments"] = comments.Trim(), ["dateFormat"] = DateFormat, ["locale"] = "en",
        });
    /// <summary>
    /// Only the trimmed comments are sent; office and closing date are not part of the update.
    /// </summary>
    public static Task UpdateClosureAsync(this LedgerApi api, long id, string comments) =>
        api.PutAsync($"glclosures/{id}", new { comments = comments.Trim() });
    public static Task DeleteClosureAsync(this LedgerApi api, long id) => api.DeleteAsync($"glclosures/{id}");

    // ── Mappings (outline: Financial Activity Account Mappings; account list is from the template) ──
    public static async Task<IReadOnlyList<ActivityMapping>> MappingsAsync(this LedgerApi api)
    {
        // Each mapping must contain both the financialActivityData and glAccountData objects, or
        // GetProperty throws.
        var r = await api.GetAsync("financialactivityaccounts");
        return r.EnumerateArray().Select(m =>
        {
            var a = m.GetProperty("financialActivityData");
            var gl = m.GetProperty("glAccountData");
            // The account label joins code and name, e.g. "1001" and "Cash" give "1001 - Cash"; a
            // missing code gives " - Cash".
            return new ActivityMapping(m.GetProperty("id").GetInt64(), a.GetProperty("id").GetInt64(), ActivityName(S(a, "name")),
                gl.GetProperty("id").GetInt64(), S(gl, "glCode") + " - " + S(gl, "name"));
        }).ToList();
    }
    public static async Task<MappingTemplate> MappingTemplateAsync(this LedgerApi api) =>
        MappingTemplateFrom(await api.GetAsync("financialactivityaccounts/template"));

    /// <summary>Pure parse of the /template response — the <c>Select glAccountId</c> options grouped by account type.</summary>
    internal static MappingTemplate MappingTemplateFrom(JsonElement t)
    {
        // The financialActivityOptions array is required. Activity names pass through
        // ActivityName, and mappedGLAccountType is kept as served.
        var acts = t.GetProperty("financialActivityOptions").EnumerateArray().Select(a => new FinancialActivity(
            a.GetProperty("id").GetInt64(), ActivityName(S(a, "name")), S(a, "mappedGLAccountType"))).ToList();

        var map = new Dictionary<string, IReadOnlyList<Option>>();
        // If glAccountOptions is absent, the map has no keys at all. If it is present, every one
        // of the five types gets a key, holding an empty list when its own array is missing.
        if (t.TryGetProperty("glAccountOptions", out var g))
        {
            foreach (var (type, key) in new[] { ("ASSET", "assetAccountOptions"), ("LIABILITY", "liabilityAccountOptions"),
                ("EQUITY", "equityAccountOptions"), ("INCOME", "incomeAccountOptions"), ("EXPENSE", "expenseAccountOptions") })
            {
                map[type] = g.TryGetProperty(key, out var arr)
                    ? arr.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "glCode") + " - " + S(o, "name"))).ToList()
                    : new List<Option>();
            }
        }
        return new MappingTemplate(acts, map);
    }
    /// <summary>
    /// The anonymous property glAccountId takes its name from the parameter, so the JSON field is
    /// "glAccountId".
    /// </summary>
    public static Task CreateMappingAsync(this LedgerApi api, long activityId, long glAccountId) =>
        api.PostAsync("financialactivityaccounts", new { financialActivityId = activityId, glAccountId });
    // json: { financialActivityId, glAccountId }. There's no name field — it's derived from the activity.
    public static Task UpdateMappingAsync(this LedgerApi api, long id, long activityId, long glAccountId) =>
        api.PutAsync($"financialactivityaccounts/{id}", new { financialActivityId = activityId, glAccountId });
    public static Task DeleteMappingAsync(this LedgerApi api, long id) => api.DeleteAsync($"financialactivityaccounts/{id}");

    // ── Accruals ──────────────────────────────────────────────────────────────
    public static Task RunAccrualsAsync(this LedgerApi api, DateTime tillDate) =>
        api.PostAsync("runaccruals", new Dictionary<string, object?>
        {
            ["tillDate"] = tillDate.ToString(DateFormat, CultureInfo.InvariantCulture), ["dateFormat"] = DateFormat, ["locale"] = "en",
        });

    // ── Provisioning Entries (outline: Provisioning Entries) ──────────────────
    public static async Task<IReadOnlyList<ProvisioningRun>> ProvisioningRunsAsync(this LedgerApi api)
    {
        var r = await api.GetAsync("provisioningentries"); // list: createdUser, createdDate, journalEntry, reservedAmount
        // Accepts either a paged object with pageItems or a bare array. An object without
        // pageItems falls back to itself, and EnumerateArray then throws.
        var items = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("pageItems", out var p) ? p : r;
        // journalEntry counts only when it is JSON true. A reservedAmount that is absent or not a
        // number becomes 0.
        return items.EnumerateArray().Select(e => new ProvisioningRun(e.GetProperty("id").GetInt64(),
            S(e, "createdUser"), e.TryGetProperty("createdDate", out var dt) ? Display.Date(dt) : "",
            e.TryGetProperty("journalEntry", out var j) && j.ValueKind == JsonValueKind.True,
            e.TryGetProperty("reservedAmount", out var ra) && ra.ValueKind == JsonValueKind.Number ? ra.GetDecimal() : 0m)).ToList();
    }
    /// <summary>
    /// The flag goes out under the lower-case key "createjournalentries", alongside the formatted
    /// date.
    /// </summary>
    public static Task CreateProvisioningAsync(this LedgerApi api, DateTime date, bool postJournalEntries) =>
        api.PostAsync("provisioningentries", new Dictionary<string, object?>
        {
            ["date"] = date.ToString(DateFormat, CultureInfo.InvariantCulture), ["createjournalentries"] = postJournalEntries,
            ["dateFormat"] = DateFormat, ["locale"] = "en",
        });
    public static async Task<IReadOnlyList<ProvisioningLine>> ProvisioningLinesAsync(this LedgerApi api, long id)
    {
        // The entry id goes in the query string, and the response is unwrapped the same way as the
        // run list.
        var r = await api.GetAsync($"provisioningentries/entries?entryId={id}"); // note: no "/" between entries and ?
        var items = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("pageItems", out var p) ? p : r;
        return items.EnumerateArray().Select(l => new ProvisioningLine(S(l, "officeName"), S(l, "productName"),
            S(l, "categoryName"), l.TryGetProperty("amountreserved", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal() : 0m,
            S(l, "liabilityAccountName"), S(l, "expenseAccountName"))).ToList();
    }
    /// <summary>
    /// Both commands are chosen by the command query parameter and post an empty JSON object.
    /// </summary>
    public static Task PostProvisioningJournalAsync(this LedgerApi api, long id) =>
        api.PostAsync($"provisioningentries/{id}?command=createjournalentry", new { });
    public static Task RecreateProvisioningAsync(this LedgerApi api, long id) =>
        api.PostAsync($"provisioningentries/{id}?command=recreateprovisioningentry", new { });

    // ── Opening Balances (outline: Opening Balances) ──────────────────────────
    public static async Task<OpeningBalances> OpeningBalancesAsync(this LedgerApi api, long officeId) =>
        Opening(await api.GetAsync($"journalentries/openingbalance?officeId={officeId}"));

    /// <summary>Pure parse of the /journalentries/openingbalance GET response.</summary>
    internal static OpeningBalances Opening(JsonElement o)
    {
        var accounts = new List<OpeningAccount>();
        // Lookups match property names exactly, so each key must match the response spelling.
        // Accounts are appended asset first and expense last, and an absent or non-array key adds
        // nothing.
        foreach (var (key, type) in new[] { ("assetAccountOpeningBalances", "Asset"), ("liabityAccountOpeningBalances", "Liability"), // note the typo
            ("equityAccountOpeningBalances", "Equity"), ("incomeAccountOpeningBalances", "Income"), ("expenseAccountOpeningBalances", "Expense") })
        {
            if (o.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
                accounts.AddRange(arr.EnumerateArray().Select(a => new OpeningAccount(a.GetProperty("glAccountId").GetInt64(), S(a, "glAccountCode"), S(a, "glAccountName"), type)));
        }
        // contra stays null unless contraAccount is a JSON object. Otherwise it is labelled
        // "glCode - name".
        string? contra = o.TryGetProperty("contraAccount", out var c) && c.ValueKind == JsonValueKind.Object
            ? S(c, "glCode") + " - " + S(c, "name") : null;
        // An absent officeId yields 0 rather than throwing.
        return new OpeningBalances(o.TryGetProperty("officeId", out var oi) ? oi.GetInt64() : 0, contra, accounts);
    }

    /// <summary>The backend's mandatory-validation guards, client-side: at least one non-blank line and total debits == total credits.</summary>
    public static IReadOnlyList<string> ValidateOpening(IReadOnlyList<(long Gl, long? Debit, long? Credit)> lines)
    {
        // Null amounts count as zero. E.g. (1, 500, null), (2, null, 300), (3, null, 200) give 500
        // debits and 500 credits, so no errors.
        var debits = lines.Sum(l => l.Debit ?? 0);
        var credits = lines.Sum(l => l.Credit ?? 0);
        // The blank check comes first, so at most one message is returned. Signed amounts can
        // cancel: debits of 100 and -100 sum to 0 and report the blank-entry message.
        if (debits == 0 && credits == 0) return new[] { "Enter at least one opening balance." };
        // N0 uses the current culture, e.g. 1500 shows as "1,500" under en-US.
        if (debits != credits) return new[] { $"Total debits ({debits:N0}) must equal total credits ({credits:N0})." };
        return Array.Empty<string>();
    }

    /// <summary>debits/credits: only the lines with a positive amount are sent.</summary>
    public static async Task<string> DefineOpeningBalancesAsync(this LedgerApi api, long officeId, string currency,
        DateTime date, IReadOnlyList<(long Gl, long? Debit, long? Credit)> lines)
    {
        // The lifted comparison l.Debit > 0 is false for null, so null, zero and negative amounts
        // are left out. A line with both amounts appears in both arrays.
        var body = new Dictionary<string, object?>
        {
            ["officeId"] = officeId, ["currencyCode"] = currency, ["transactionDate"] = date.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["dateFormat"] = DateFormat, ["locale"] = "en",
            ["debits"] = lines.Where(l => l.Debit > 0).Select(l => (object)new { glAccountId = l.Gl, amount = l.Debit!.Value }).ToArray(),
            ["credits"] = lines.Where(l => l.Credit > 0).Select(l => (object)new { glAccountId = l.Gl, amount = l.Credit!.Value }).ToArray(),
        };
        // The command goes in the query string, and the body holds both arrays even when one is
        // empty.
        var r = await api.PostAsync("journalentries?command=defineOpeningBalance", body);
        // Returns "" when the response has no transactionId.
        return r.TryGetProperty("transactionId", out var t) ? t.GetString() ?? "" : "";
    }

    /// <summary>
    /// Used by every parser here. It returns "" for a missing property, a JSON null or any
    /// non-string kind, so callers never see null.
    /// </summary>
    static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
