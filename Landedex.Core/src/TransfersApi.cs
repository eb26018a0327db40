/*
 * Loads the transfer form's choices from a template GET, checks a filled-in NewTransfer, and turns
 * it into the body POSTed to create the transfer. TransferTemplateAsync builds the query and hands
 * the JSON to Template, which maps it onto a TransferTemplate. Validate should pass before Body or
 * TransferAsync are called, since Body reads the nullable destination and amount fields with
 * Value. Two catalog specs describe the standing instruction list and its run history.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Transfer Funds and standing instructions.</summary>
public static class TransfersApi
{
    /// <summary>Loads the transfer form's options. Each destination filter is
    /// optional, and only the ones the caller supplies are sent.</summary>
    public static async Task<TransferTemplate> TransferTemplateAsync(this LedgerApi api,
        long fromAccountId, int fromAccountType, long? toOfficeId = null, long? toClientId = null,
        long? toAccountType = null)
    {
        // Filters are appended in a fixed order, e.g. account 5, type 2 and office 1 give
        // "accounttransfers/template?fromAccountId=5&fromAccountType=2&toOfficeId=1".
        var query = $"accounttransfers/template?fromAccountId={fromAccountId}&fromAccountType={fromAccountType}";
        if (toOfficeId is { } office) query += $"&toOfficeId={office}";
        if (toClientId is { } client) query += $"&toClientId={client}";
        if (toAccountType is { } type) query += $"&toAccountType={type}";
        return Template(await api.GetAsync(query));
    }

    /// <summary>
    /// Missing parts of the template become 0, "", null or an empty list, but any present object
    /// lacking a numeric "id" makes GetProperty/GetInt64 throw.
    /// </summary>
    internal static TransferTemplate Template(JsonElement t)
    {
        // A key that is absent or not an array yields an empty list; each element supplies its id
        // and a label built by the given selector.
        IReadOnlyList<Option> L(string key, Func<JsonElement, string> name) =>
            t.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), name(o))).ToList() : [];

        // A default JsonElement has ValueKind Undefined, so the Object checks below treat a
        // missing fromClient or fromAccount as absent.
        var client = t.TryGetProperty("fromClient", out var c) ? c : default;
        var acct = t.TryGetProperty("fromAccount", out var a) ? a : default;
        var clientId = client.ValueKind == JsonValueKind.Object ? client.GetProperty("id").GetInt64() : 0;
        var officeId = client.ValueKind == JsonValueKind.Object && client.TryGetProperty("officeId", out var o)
            ? o.GetInt64() : 0;
        // Trim drops the joining space when one part is empty, e.g. productName "Savings" with no
        // accountNo gives "Savings".
        var fromAccount = acct.ValueKind == JsonValueKind.Object
            ? (S(acct, "productName") + " " + S(acct, "accountNo")).Trim() : "";
        // A missing or non-numeric transferAmount gives null rather than zero, leaving the amount
        // unset.
        var amount = t.TryGetProperty("transferAmount", out var m) && m.ValueKind == JsonValueKind.Number
            ? (decimal?)m.GetDecimal() : null;

        return new TransferTemplate(clientId, officeId, fromAccount, amount,
            L("toOfficeOptions", o => S(o, "name")),
            L("toClientOptions", o => S(o, "displayName")),
            L("toAccountTypeOptions", o => S(o, "value")),
            L("toAccountOptions", o => (S(o, "productName") + " " + S(o, "accountNo")).Trim()));
    }

    /// <summary>Checks the form the way the dialog does, returning all of what is
    /// wrong rather than the first thing.</summary>
    public static IReadOnlyList<string> Validate(NewTransfer t, DateTime today)
    {
        // Every failed check adds its message, so the caller sees all problems at once.
        var problems = new List<string>();
        if (t.ToOfficeId is null) problems.Add("Office is required.");
        if (t.ToClientId is null) problems.Add("Customer is required.");
        if (t.ToAccountType is null) problems.Add("Account Type is required.");
        if (t.ToAccountId is null) problems.Add("Account is required.");
        // The "is not > 0" pattern matches null as well as zero or negative amounts.
        if (t.Amount is not > 0) problems.Add("Amount must be more than zero.");
        // Only dates are compared, so any time of day on today's date passes.
        if (t.Date.Date > today.Date) problems.Add("Transaction Date cannot be in the future.");
        if (string.IsNullOrWhiteSpace(t.Description)) problems.Add("Description is required.");
        return problems;
    }

    // dateFormat/locale go with the date, and both sides of the transfer are sent.
    public static Dictionary<string, object> Body(NewTransfer t) => new()
    {
        ["fromAccountId"] = t.FromAccountId, ["fromAccountType"] = t.FromAccountType.ToString(),

        ["fromClientId"] = t.FromClientId, ["fromOfficeId"] = t.FromOfficeId,
        ["toOfficeId"] = t.ToOfficeId!.Value, ["toClientId"] = t.ToClientId!.Value,
        ["toAccountType"] = t.ToAccountType!.Value, ["toAccountId"] = t.ToAccountId!.Value,
        ["transferAmount"] = t.Amount!.Value,
        ["transferDate"] = t.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        ["transferDescription"] = t.Description.Trim(),
        ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en",
    };

    /// <summary>
    /// Body reads the destination fields and Amount with Value, so an unvalidated form with any of
    /// them null throws here before the POST.
    /// </summary>
    public static Task TransferAsync(this LedgerApi api, NewTransfer t) =>
        api.PostAsync("accounttransfers", Body(t));

    /// <summary>
    /// Returns "" for a non-object element too, so default elements from Template can be passed in
    /// without a check.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Lists are capped at 200 rows per request; {id} in the detail template is filled from the
    /// IdKey.
    /// </summary>
    public static readonly CatalogSpec StandingInstructions = new(
        "Standing Instructions", "standinginstructions?limit=200",
        [
            new("Name", "name", CellKind.Text, 2),
            new("From Customer", "fromClient.displayName", CellKind.Text, 1.5),
            new("From Account", "fromAccount.accountNo", CellKind.Text, 1),
            new("To Account", "toAccount.accountNo", CellKind.Text, 1),
            new("Amount", "amount", CellKind.Money, 1),
            new("Status", "status.value", CellKind.Text, 1),
            new("Valid From", "validFrom", CellKind.Date, 1),
        ],
        IdKey: "id",
        Empty: "No standing instructions yet.",
        Detail: "standinginstructions/{id}");

    // Run history has no detail page.
    public static readonly CatalogSpec StandingInstructionHistory = new(
        "Standing Instruction History", "standinginstructionrunhistory?limit=200",
        [
            new("Name", "name", CellKind.Text, 2),
            new("From Account", "fromAccount.accountNo", CellKind.Text, 1),
            new("To Account", "toAccount.accountNo", CellKind.Text, 1),
            new("Amount", "amount", CellKind.Money, 1),
            new("Status", "status", CellKind.Text, 1),
            new("Executed On", "executionTime", CellKind.Date, 1),
        ],
        IdKey: "id",
        Empty: "No standing instructions have run yet.");
}
