/*
 * Lists the mobile-money wallet payments on one account and posts a manual resolution for a
 * payment that did not settle. Payments turns the ledger's JSON array into display-ready records:
 * amounts get group separators, times are formatted, and missing text fields become empty strings.
 * When reads either an array of date parts or a date string, and MandatesApi calls it too, so a
 * format change shows in both places. ValidateResolve checks the resolve form before ResolveAsync
 * posts it.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>One wallet payment. NeedsAttention is money that did not settle and must be cleared by hand.</summary>
public sealed record MobileMoneyPayment(
    long Id, string Created, string ExternalId, string Purpose, string Msisdn, string Amount,
    string Status, string StatusLabel, string ProviderReference, string FailureReason,
    string RequestedBy, string Resolution, string ResolutionNote, string ResolvedBy)
{
    public bool NeedsAttention => Status == "NEEDS_ATTENTION";

    /// <summary>
    /// These statuses mean the payment is still in progress.
    /// </summary>
    public bool InFlight => Status is "PENDING" or "RECEIVED" or "REVERSING";

    /// <summary>
    /// Empty until resolved, and any resolution other than POSTED reads as "Money Returned", so
    /// POSTED with note "cash slip" by "Teller" gives "Posted by Hand: cash slip (Teller)".
    /// </summary>
    public string ResolutionText =>
        Resolution.Length == 0 ? "" :
        $"{(Resolution == "POSTED" ? "Posted by Hand" : "Money Returned")}: {ResolutionNote} ({ResolvedBy})";
}

/// <summary>The wallet payments on one account. Needed to clear a payment that did not settle.</summary>
public static class MobileMoneyApi
{
    /// <summary>
    /// accountPath supplies the account-kind segment of the URL placed before the id.
    /// </summary>
    public static async Task<IReadOnlyList<MobileMoneyPayment>> MobileMoneyAsync(this LedgerApi api,
        string accountPath, long accountId) =>
        Payments(await api.GetAsync($"{accountPath}/{accountId}/mobile-money"));

    internal static IReadOnlyList<MobileMoneyPayment> Payments(JsonElement list)
    {
        // A response that is not an array gives an empty list.
        if (list.ValueKind != JsonValueKind.Array)
        {
            return new List<MobileMoneyPayment>();
        }
        return list.EnumerateArray().Select(p => new MobileMoneyPayment(
            p.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0,
            p.TryGetProperty("createdDate", out var c) ? When(c) : "",
            S(p, "externalId"), S(p, "purposeLabel"), S(p, "msisdn"),
            p.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal().ToString("N0") : "",
            S(p, "status"), S(p, "statusLabel"), S(p, "providerReference"), S(p, "failureReason"),
            S(p, "requestedByName"), S(p, "resolution"), S(p, "resolutionNote"), S(p, "resolvedByName"))).ToList();
    }

    internal static string When(JsonElement v)
    {
        // The array holds year, month and day, then optional hour and minute; any later elements
        // such as seconds are ignored.
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() >= 3)
        {
            var dt = new DateTime(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32(),
                v.GetArrayLength() > 3 ? v[3].GetInt32() : 0, v.GetArrayLength() > 4 ? v[4].GetInt32() : 0, 0);
            // The time is shown only when an hour element is present, and a missing minute counts
            // as 0.
            return v.GetArrayLength() > 3 ? dt.ToString("d MMM yyyy HH:mm") : dt.ToString("d MMM yyyy");
        }
        // Strings are parsed in the invariant (Gregorian) calendar; anything unparseable gives an
        // empty string.
        return v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ?
            d.ToString("d MMM yyyy HH:mm") : "";
    }

    public static IReadOnlyList<string> ValidateResolve(string resolution, long? transactionId, string note)
    {
        var problems = new List<string>();
        // A transaction ID is required only for POSTED; other resolutions need only the note.
        if (resolution == "POSTED" && transactionId == null) problems.Add("Enter the ID of the transaction posted by hand.");
        if (note.Trim().Length == 0) problems.Add("Enter a note.");
        return problems;
    }

    /// <summary>
    /// transactionId is always sent, as null when there is none, and only the note is trimmed.
    /// </summary>
    public static Task ResolveAsync(this LedgerApi api, long paymentId, string resolution, long? transactionId,
        string note) =>
        api.PostAsync($"mobile-money-payments/{paymentId}?command=resolve",
            new Dictionary<string, object?> { ["resolution"] = resolution, ["transactionId"] = transactionId, ["note"] = note.Trim() });

    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
