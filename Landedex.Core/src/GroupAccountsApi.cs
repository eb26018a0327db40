/*
 * Extension methods on LedgerApi read a group's active members and its savings or loan product
 * options, check a member selection, and create group savings (GSIM) or group loan (GLIM)
 * accounts. Savings go out as one POST whose clientArray holds a record per member. Loans first
 * fetch an individual loan template for the first member, then post one batch of per-member loan
 * requests, and throw ApiException at the first failed entry. Existing GSIM and GLIM children are
 * flattened into RecordCard lists. The private S helper reads string properties and returns ""
 * instead of throwing when anything is absent.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

public static class GroupAccountsApi
{
    /// <summary>
    /// The same pattern formats every submitted and disbursement date and is also sent as the
    /// dateFormat field, so the dates and their stated pattern stay in step.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    public static async Task<IReadOnlyList<GroupMemberShare>> ActiveMembersAsync(this LedgerApi api, long groupId)
    {
        var group = await api.GetAsync($"groups/{groupId}?associations=activeClientMembers");
        // Principal starts at 0 for every member, so for a loan the caller must set it before
        // Validate passes. A response without an activeClientMembers array yields an empty list.
        return group.TryGetProperty("activeClientMembers", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Select(m => new GroupMemberShare(m.GetProperty("id").GetInt64(), S(m, "displayName"), 0))
                .ToList()
            : [];
    }

    /// <summary>
    /// Both product lookups read productOptions from a template response, and Options returns an
    /// empty list when that key is missing or is not an array.
    /// </summary>
    public static async Task<IReadOnlyList<Option>> GroupSavingsProductsAsync(this LedgerApi api, long groupId) =>
        Options(await api.GetAsync($"savingsaccounts/template?groupId={groupId}"), "productOptions");

    public static async Task<IReadOnlyList<Option>> GroupLoanProductsAsync(this LedgerApi api, long groupId) =>
        Options(await api.GetAsync($"loans/template?groupId={groupId}&templateType=jlgbulk"), "productOptions");

    /// <summary>
    /// Collects every problem instead of stopping at the first, and an empty result means the
    /// selection can be submitted. For example, no product and no members gives two messages, and
    /// the principal rule adds nothing because Any over no members is false.
    /// </summary>
    public static IReadOnlyList<string> Validate(long? productId, IReadOnlyList<GroupMemberShare> members, bool loan)
    {
        List<string> problems = [];
        if (productId is null)
        {
            problems.Add("Product is required.");
        }

        if (members.Count == 0)
        {
            problems.Add("Choose at least one member.");
        }

        // The principal rule applies only to loans, since the savings body never reads Principal.
        if (loan && members.Any(m => m.Principal <= 0))
        {
            problems.Add("Enter the principal for every chosen member.");
        }

        return problems;
    }

    public static Dictionary<string, object?> GsimBody(
        long groupId,
        long productId,
        IReadOnlyList<GroupMemberShare> members,
        DateTime submittedOn) =>
        new()
        {
            ["clientArray"] = members.Select((m, i) => (object)new Dictionary<string, object?>
            {
                // Only the member at index 0 is flagged isParentAccount, so the order of members
                // decides which record is the parent.
                ["clientId"] = m.ClientId,
                ["productId"] = productId,
                ["groupId"] = groupId,
                ["isGSIM"] = true,
                ["isParentAccount"] = i == 0,
                ["submittedOnDate"] = submittedOn.ToString(DateFormat, CultureInfo.InvariantCulture),
                ["dateFormat"] = DateFormat,
                ["monthDayFormat"] = "dd MMMM",
                ["locale"] = "en",
                ["charges"] = Array.Empty<object>()
            }).ToArray()
        };

    public static Task CreateGsimAsync(
        this LedgerApi api,
        long groupId,
        long productId,
        IReadOnlyList<GroupMemberShare> members,
        DateTime submittedOn) =>
        api.PostAsync("savingsaccounts/gsim", GsimBody(groupId, productId, members, submittedOn));

    /// <summary>
    /// Builds one batch request per member for a group loan (GLIM). Every request
    /// carries the group's id as <c>groupId</c> and <c>totalLoan</c> as the sum of
    /// all member principals.
    /// </summary>
    public static object[] GlimBatch(
        JsonElement productTemplate,
        long groupId,
        long productId,
        IReadOnlyList<GroupMemberShare> members,
        DateTime submittedOn,
        DateTime expectedDisbursement)
    {
        // Summed once before the loop so every request carries the same figure; principals of 300
        // and 200 give totalLoan 500 on both requests.
        var total = members.Sum(m => m.Principal);
        return members.Select((m, i) =>
        {
            // Each member's body starts from the shared template with that member's client id and
            // principal, and the assignments below overwrite or add fields.
            var body = LoansApi.ApplicationBody(
                productTemplate, m.ClientId, productId, m.Principal,
                submittedOn.ToString(DateFormat, CultureInfo.InvariantCulture), expectedDisbursement.ToString(DateFormat, CultureInfo.InvariantCulture));
            body["loanType"] = "glim";
            body["groupId"] = groupId;
            body["totalLoan"] = total;
            body["isParentAccount"] = true;
            // Keeps an amortizationType already present in the built body and falls back to 1 only
            // when it has none.
            body["amortizationType"] = body.TryGetValue("amortizationType", out var a) ? a : 1;
            body["syncDisbursementWithMeeting"] = false;
            // Each body is serialized to a JSON string, and requestId is the member's position, so
            // the requests are numbered "0", "1" and so on.
            return new Dictionary<string, object?>
            {
                ["requestId"] = i.ToString(),
                ["method"] = "POST",
                ["relativeUrl"] = "loans",
                ["body"] = JsonSerializer.Serialize(body)
            };
        }).ToArray();
    }

    public static async Task CreateGlimAsync(
        this LedgerApi api,
        long groupId,
        long productId,
        IReadOnlyList<GroupMemberShare> members,
        DateTime submittedOn,
        DateTime expectedDisbursement)
    {
        // Reads members[0], so members must be non-empty, which Validate reports. The one template
        // fetched for that member serves every member's body.
        var template = await api.GetAsync(
            $"loans/template?templateType=individual&clientId={members[0].ClientId}&productId={productId}");
        var responses = await api.PostAsync(
            "batches?enclosingTransaction=true",
            GlimBatch(template, groupId, productId, members, submittedOn, expectedDisbursement));
        // A response that is not an array is not inspected and counts as success.
        if (responses.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var r in responses.EnumerateArray())
        {
            // Stops at the first entry with a status of 400 or higher, and entries without
            // statusCode are passed over.
            if (r.TryGetProperty("statusCode", out var code) && code.GetInt32() >= 400)
            {
                throw new ApiException(code.GetInt32(), BatchMessage(r));
            }
        }
    }

    /// <summary>
    /// The entry's body is itself a JSON string, so it is parsed a second time. A missing or
    /// non-string body becomes "", which fails to parse and yields the generic message.
    /// </summary>
    internal static string BatchMessage(JsonElement r)
    {
        string raw = r.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() ?? ""
            : "";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("errors", out var errors) &&
                errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            {
                // The first error's message is returned even when it is empty, with no fallback.
                return S(errors[0], "defaultUserMessage");
            }

            var fallback = S(doc.RootElement, "defaultUserMessage");
            return fallback.Length > 0 ? fallback : "The group loan application was not saved.";
        }
        catch (JsonException)
        {
            return "The group loan application was not saved.";
        }
    }

    /// <summary>
    /// The group's savings (GSIM) children, projected as record cards carrying
    /// status, balance and account number.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> GsimAccountsAsync(this LedgerApi api, long groupId) =>
        Children(await api.GetAsync($"groups/{groupId}/gsimaccounts"), "childGSIMAccounts", "GSIM", "accountBalance");

    public static async Task<IReadOnlyList<RecordCard>> GlimAccountsAsync(this LedgerApi api, long groupId) =>
        Children(await api.GetAsync($"groups/{groupId}/glimaccounts"), "childGLIMAccounts", "GLIM", "principal");

    /// <summary>
    /// Emits one card per child found under key in each parent. Parents without that array are
    /// skipped, and an input that is not an array gives no cards.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Children(JsonElement list, string key, string kind, string amountKey)
    {
        if (list.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        List<RecordCard> cards = [];
        foreach (var group in list.EnumerateArray())
        {
            // The parent's number comes from accountNumber, or from parentAccountNo when that is
            // empty, and is shown on every child card of that parent.
            var accountNo = S(group, kind == "GSIM" ? "accountNumber" : "accountNumber") is { Length: > 0 } a
                ? a
                : S(group, "parentAccountNo");
            if (!group.TryGetProperty(key, out var children) || children.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var c in children.EnumerateArray())
            {
                var status = c.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Object
                    ? S(s, "value") is var v && v.Length > 0 ? v : ""
                    : "";
                // N0 rounds to whole units and groups digits by the current culture, so 1500000.4
                // shows as "1,500,000" under an English culture. A missing or non-numeric amount
                // leaves the field out.
                var amount = c.TryGetProperty(amountKey, out var n) && n.ValueKind == JsonValueKind.Number
                    ? n.GetDecimal().ToString("N0")
                    : null;
                // The title is clientName, else displayName, and the tags are the kind plus any
                // status. Fields with empty values are dropped, and a missing id becomes 0.
                cards.Add(new RecordCard(
                    S(c, "clientName") is { Length: > 0 } clientName ? clientName : S(c, "displayName"),
                    status.Length > 0 ? [kind, status] : new[] { kind },
                    new (string Key, string? Value)[]
                    {
                        (Key: "Account", Value: S(c, "accountNo")),
                        (Key: "Product", Value: S(c, "productName")),
                        (Key: kind == "GSIM" ? "Balance (UGX)" : "Principal (UGX)", Value: amount),
                        (Key: $"{kind} Account", Value: accountNo)
                    }
                        .Where(x => !string.IsNullOrEmpty(x.Value))
                        .Select(x => KeyValuePair.Create(x.Key, x.Value!))
                        .ToList(),
                    c.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0));
            }
        }

        return cards;
    }

    // ---- helpers ------------------------------------------------------

    private static IReadOnlyList<Option> Options(JsonElement t, string key) =>
        t.TryGetProperty(key, out var o) && o.ValueKind == JsonValueKind.Array
            ? o.EnumerateArray().Select(p => new Option(p.GetProperty("id").GetInt64(), S(p, "name"))).ToList()
            : [];

    /// <summary>
    /// Returns "" for a non-object element, a missing property or a non-string value, so callers
    /// can test Length instead of handling exceptions.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
