using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>Modifies a savings account's terms.</summary>
public static class SavingsModifyApi
{
    /// <summary>The editable terms of an account, exactly as the server holds them.</summary>
    public static async Task<SavingsTerms> SavingsTermsAsync(this LedgerApi api, long id)
        => Terms(await api.GetAsync($"savingsaccounts/{id}"));

    internal static SavingsTerms Terms(JsonElement a)
    {
        // Fractional values are truncated toward zero: 1500.75 becomes 1500.
        static long? L(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDecimal() : null;
        // The submitted date is read only as a three-element year, month and day array; any other
        // shape gives null.
        var day = a.TryGetProperty("timeline", out var timeline) && timeline.TryGetProperty("submittedOnDate", out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 3
            ? new DateTime(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32())
            : (DateTime?)null;
        // A missing external id becomes an empty string so that it compares cleanly in Body.
        return new SavingsTerms(
            L(a, "clientId"), L(a, "groupId"), day,
            a.TryGetProperty("externalId", out var ext) && ext.ValueKind == JsonValueKind.String ? ext.GetString() ?? "" : "",
            a.TryGetProperty("nominalAnnualInterestRate", out var rate) && rate.ValueKind == JsonValueKind.Number ? rate.GetDecimal() : null,
            L(a, "minRequiredOpeningBalance"));
    }

    /// <summary>The checks the desktop's form runs before it saves.</summary>
    public static IReadOnlyList<string> Validate(DateTime? submittedOn, decimal? rate, DateTime today)
    {
        // All faults are collected, so the form can show them together.
        var faults = new List<string>();
        if (submittedOn is null) faults.Add("Submitted On is required.");
        else if (submittedOn.Value.Date > today.Date) faults.Add("Submitted On cannot be in the future.");
        // A null rate passes; zero is allowed.
        if (rate is < 0) faults.Add("The interest rate cannot be negative.");
        return faults;
    }

    /// <summary>
    /// One modify body. The submitted date is always sent, with the owner's
    /// <see cref="SavingsTerms.ClientId"/> or, failing that, its <see cref="SavingsTerms.GroupId"/>;
    /// the external id goes only when it changed, the rate when given, and the minimum opening
    /// balance when given and different from the saved one.
    /// </summary>
    public static Dictionary<string, object?> Body(SavingsTerms saved, DateTime submittedOn,
        string externalId, decimal? rate, long? minOpening)
    {
        // The submitted date is always sent in the same format named alongside it.
        var body = new Dictionary<string, object?> { ["submittedOnDate"] = submittedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en" };
        // A client id wins over a group id; when neither is set, no owner is sent.
        if (saved.ClientId is { } cid) body["clientId"] = cid;
        else if (saved.GroupId is { } gid) body["groupId"] = gid;
        // The trimmed input is compared against the saved value, so edits that add only whitespace
        // are not sent.
        if (externalId.Trim() != saved.ExternalId) body["externalId"] = externalId.Trim();
        if (rate is decimal r) body["nominalAnnualInterestRate"] = r;
        // The saved minimum opening balance is a truncated copy, so it is sent back only when it changed.
        if (minOpening is long m && m != saved.MinOpeningBalance) body["minRequiredOpeningBalance"] = m;
        return body;
    }

    /// <summary>Saves the terms.</summary>
    public static Task ModifySavingsAsync(this LedgerApi api, long id, Dictionary<string, object?> body)
        => api.PutAsync($"savingsaccounts/{id}", body);
}

/// <summary>
/// A savings account's saved terms, used both to prefill the modify screen and to
/// send back the parts the operator left unchanged.
/// </summary>
public sealed record SavingsTerms(
    long? ClientId, long? GroupId, DateTime? SubmittedOn, string ExternalId,
    decimal? NominalRate, long? MinOpeningBalance);
