/*
 * Lists the savings products that take joint accounts, checks the opening form, and builds and
 * posts the savings account create that carries the joint members. Products parses the product
 * list. Validate gathers every form problem at once. Body assembles the request from the chosen
 * product and the ordered holder ids. OpenJointAccountAsync posts that body and reads back the new
 * id. Body needs at least one holder id, because it reads holderIds[0].
 */
namespace Landedex.Core;

/// <summary>A savings product that accepts joint accounts.</summary>
public sealed record JointProduct(long Id, string Name, int MaximumHolders,
                                  decimal? MinimumOpeningBalance);

/// <summary>
/// Joint Account Opening. The joint members ride on the savings account create.
/// </summary>
public static class OpenJointAccountApi
{
    /// <summary>Savings products that accept a joint account.</summary>
    public static async Task<IReadOnlyList<JointProduct>> JointProductsAsync(this LedgerApi api)
        => Products(await api.GetAsync("savingsproducts/joint-account-products"));

    /// <summary>
    /// A non-array reply gives an empty list. Each item must carry a numeric id or parsing throws.
    /// A missing maximumHolders defaults to 2, the smallest joint size. A missing minimum balance
    /// stays null.
    /// </summary>
    internal static IReadOnlyList<JointProduct> Products(System.Text.Json.JsonElement list)
        => list.ValueKind == System.Text.Json.JsonValueKind.Array
            ? list.EnumerateArray().Select(p => new JointProduct(
                  p.GetProperty("id").GetInt64(),
                  p.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                  p.TryGetProperty("maximumHolders", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Number
                      ? m.GetInt32() : 2,
                  p.TryGetProperty("minimumOpeningBalance", out var b) && b.ValueKind == System.Text.Json.JsonValueKind.Number
                      ? b.GetDecimal() : null)).ToList()
            : new List<JointProduct>();

    /// <summary>What the title is built from: the holder names, joined with an ampersand.</summary>
    public static string Title(IEnumerable<string> holders) => string.Join(" & ", holders);

    /// <summary>What the form blocks the open for.</summary>
    public static IReadOnlyList<string> Validate(
        JointProduct? product, int holders, bool allSigned,
        string evidence, string rule, int required)
    {
        // Every check runs, rather than stopping at the first failure. An empty result means the
        // open may go ahead.
        var problems = new List<string>();
        if (product is null) problems.Add("Product Name is required.");
        if (holders < 2) problems.Add("A joint account needs at least two holders.");
        // The upper limit can only be checked once a product is chosen. For example, with a
        // maximum of 3 and 4 holders, the message reads "up to 3".
        if (product is not null && holders > product.MaximumHolders)
            problems.Add($"This product allows up to {product.MaximumHolders} holders.");
        if (!allSigned) problems.Add("Every holder must sign in person.");
        // Evidence that is only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(evidence))
            problems.Add("Signed Mandate Form Reference is required.");
        // Only the QUORUM rule needs a signer count, and it must be from 2 to max(holders, 2).
        // With 3 holders, 3 passes and 4 fails. With 1 holder the bound stays 2, and the holder
        // check has already reported the problem.
        if (rule == "QUORUM" && (required < 2 || required > Math.Max(holders, 2)))
            problems.Add("The number to sign must be from 2 to the number of holders.");
        return problems;
    }

    /// <summary>The request body of the open.</summary>
    public static Dictionary<string, object?> Body(
        long productId, IReadOnlyList<long> holderIds, string rule, int required,
        string survivorship, string evidence, DateTime submittedOn)
    {
        // Holder ids keep their given order. Each holder gets one consent entry carrying only its
        // client id, and the evidence is trimmed.
        var joint = new Dictionary<string, object?>
        {
            ["holderIds"] = holderIds.ToArray(),
            ["signingRule"] = rule,
            ["survivorship"] = survivorship,
            ["evidenceReference"] = evidence.Trim(),
            ["consents"] = holderIds.Select(id => (object?)new Dictionary<string, object?> { ["clientId"] = id }).ToArray(),
        };
        // requiredApprovals is sent only under QUORUM, the same rule that Validate checks.
        if (rule == "QUORUM") joint["requiredApprovals"] = required;
        // The first holder becomes the account's own client. The dateFormat and locale fields tell
        // the server how to read submittedOnDate.
        return new()
        {
            ["clientId"] = holderIds[0],
            ["productId"] = productId,
            ["submittedOnDate"] = submittedOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
            ["jointAccount"] = joint,
        };
    }

    /// <summary>Open the joint account and return its new id.</summary>
    public static async Task<long> OpenJointAccountAsync(
        this LedgerApi api, Dictionary<string, object?> body)
    {
        var r = await api.PostAsync("savingsaccounts", body);
        // The new id is read from a numeric savingsId, or from resourceId when savingsId is
        // missing or not a number. A reply with neither throws.
        return r.TryGetProperty("savingsId", out var sid) && sid.ValueKind == System.Text.Json.JsonValueKind.Number
            ? sid.GetInt64()
            : r.GetProperty("resourceId").GetInt64();
    }
}
