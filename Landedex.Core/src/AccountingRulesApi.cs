/*
 * Reads accounting rules and the rule template from the ledger API, turns their JSON into records,
 * and creates, updates or deletes rules. For editing, FormFor turns a fetched rule into a mutable
 * RuleForm, Validate lists what is missing, and Payload builds the body that CreateRuleAsync and
 * UpdateRuleAsync send. Payload dereferences OfficeId and, on account sides, AccountId, so it
 * expects a form that passed Validate. All JSON field reads go through S and B, which yield "" and
 * false for missing or mistyped properties instead of throwing.
 */
using System.Net.Http;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Accounting rules: a rule automatically posts a journal entry when a
/// transaction matches it. Mirrors /api/accountingrules.</summary>
public static class AccountingRulesApi
{
    public static async Task<IReadOnlyList<AccountingRule>> AccountingRulesAsync(this LedgerApi api)
    {
        var root = await api.GetAsync("accountingrules?associations=all");
        return root.EnumerateArray().Select(Rule).ToList();
    }

    public static async Task<AccountingRule> AccountingRuleAsync(this LedgerApi api, long id)
        => Rule(await api.GetAsync($"accountingrules/{id}"));

    internal static AccountingRule Rule(JsonElement r)
    {
        // Labels an account as glCode joined to name only when glCode is non-empty, e.g. "1000"
        // and "Cash" give "1000 - Cash", while an empty code gives just "Cash"; a missing or
        // non-array property yields an empty list.
        IReadOnlyList<Option> Accounts(JsonElement e, string n)
            => e.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x =>
                    {
                        var gl = S(x, "glCode");
                        return new Option(x.GetProperty("id").GetInt64(),
                            gl.Length > 0 ? gl + " - " + S(x, "name") : S(x, "name"));
                    }).ToList()
                : [];

        // A tag element may carry its data in a nested "tag" object, which is then used instead of
        // the element itself; elements without an id are dropped rather than making GetProperty
        // throw.
        IReadOnlyList<Option> Tags(JsonElement e, string n)
            => e.TryGetProperty(n, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray()
                   .Select(t => t.TryGetProperty("tag", out var tag) && tag.ValueKind == JsonValueKind.Object
                       ? tag : t)
                   .Where(t => t.TryGetProperty("id", out _))
                   .Select(t => new Option(t.GetProperty("id").GetInt64(), S(t, "name"))).ToList()
                : [];

        // Only a JSON number counts as an office; null, a string or an absent property all give
        // null.
        long? office = r.TryGetProperty("officeId", out var o)
            && o.ValueKind == JsonValueKind.Number ? o.GetInt64() : null;
        return new AccountingRule(r.GetProperty("id").GetInt64(),
            S(r, "name"), office, S(r, "officeName"), S(r, "description"),
            Accounts(r, "debitAccounts"), Accounts(r, "creditAccounts"),
            Tags(r, "debitTags"), Tags(r, "creditTags"),
            B(r, "allowMultipleDebitEntries"), B(r, "allowMultipleCreditEntries"));
    }

    public static async Task<RuleTemplate> RuleTemplateAsync(this LedgerApi api)
    {
        var t = await api.GetAsync("accountingrules/template");
        // With code set, glCode is always joined, so an account with no code is labelled " -
        // Cash".
        IReadOnlyList<Option> Opt(string key, bool code)
            => t.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(),
                    code ? S(o, "glCode") + " - " + S(o, "name") : S(o, "name"))).ToList()
                : [];
        return new RuleTemplate(Opt("allowedOffices", false), Opt("allowedAccounts", true),
            Opt("allowedDebitTagOptions", false), Opt("allowedCreditTagOptions", false));
    }

    public static RuleForm FormFor(AccountingRule r)
    {
        void Fill(RuleSide s, IReadOnlyList<Option> tags, IReadOnlyList<Option> accounts, bool multiple)
        {
            // Any tag switches the side to tag mode, and AccountId is then left null even when the
            // rule also lists accounts; otherwise only the first account is kept.
            s.UseTags = tags.Count > 0;
            s.TagIds.AddRange(tags.Select(t => t.Id));
            s.AccountId = s.UseTags ? null : accounts.FirstOrDefault()?.Id;
            s.Multiple = multiple;
        }
        var form = new RuleForm { Name = r.Name, OfficeId = r.OfficeId, Description = r.Description };
        Fill(form.Debit, r.DebitTags, r.DebitAccounts, r.MultipleDebits);
        Fill(form.Credit, r.CreditTags, r.CreditAccounts, r.MultipleCredits);
        return form;
    }

    public static IReadOnlyList<string> Validate(RuleForm f)
    {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(f.Name)) problems.Add("Name is required.");
        if (f.OfficeId is null) problems.Add("Office is required.");
        foreach (var (side, label) in new[] { (f.Debit, "debit"), (f.Credit, "credit") })
        {
            // A side is complete with at least one tag in tag mode, or with an account in account
            // mode; the message names what is missing, e.g. "Choose the credit tags."
            var chosen = side.UseTags ? side.TagIds.Count > 0 : side.AccountId is not null;
            if (!chosen) problems.Add($"Choose the {label} {(side.UseTags ? "tags" : "account")}.");
        }
        return problems;
    }

    public static Dictionary<string, object?> Payload(RuleForm f)
    {
        var body = new Dictionary<string, object?>
        {
            ["name"] = f.Name.Trim(), ["officeId"] = f.OfficeId!.Value,
            ["description"] = f.Description.Trim()
        };
        void Side(RuleSide s, string account, string tags, string multiple)
        {
            // In tag mode the body gets the tag ids and the multiple flag; in account mode it gets
            // only the account id and no multiple flag.
            if (s.UseTags)
            {
                body[tags] = s.TagIds.ToArray();
                body[multiple] = s.Multiple;
            }
            else body[account] = s.AccountId!.Value;
        }
        Side(f.Debit, "accountToDebit", "debitTags", "allowMultipleDebitEntries");
        Side(f.Credit, "accountToCredit", "creditTags", "allowMultipleCreditEntries");
        return body;
    }

    public static async Task<long> CreateRuleAsync(this LedgerApi api, RuleForm f)
    {
        var root = await api.PostAsync("accountingrules", Payload(f));
        // Yields 0 when the response has no resourceId.
        return root.TryGetProperty("resourceId", out var id) ? id.GetInt64() : 0L;
    }

    public static Task UpdateRuleAsync(this LedgerApi api, long id, RuleForm f)
        => api.PutAsync($"accountingrules/{id}", Payload(f));

    public static Task DeleteRuleAsync(this LedgerApi api, long id) => api.DeleteAsync($"accountingrules/{id}");

    private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Only a JSON true gives true; false, strings, numbers or absence all give false.
    /// </summary>
    private static bool B(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
}
