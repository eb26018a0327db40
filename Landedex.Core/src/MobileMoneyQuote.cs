using System.Text.Json;

namespace Landedex.Core;

/// <summary>The cost of one request before it is made, as the ledger prices it. On a collection it
/// is asked at every keystroke, so the screen can say what the borrower, or the institution, will
/// actually pay before tapping Pay.</summary>
public sealed record MobileMoneyQuote(
    decimal Amount, decimal Fee, string FeeBearer, decimal? CustomerPays, decimal? CustomerReceives)
{
    /// <summary>The same sentence the receipt would print afterwards: who will see the fee, and how
    /// much, in which currency, as the ledger computed it. Empty when the purpose charges none.</summary>
    public string FeeText(bool collection)
    {
        // A zero or negative fee prints nothing, so the screen shows no fee line at all.
        if (Fee <= 0m) return "";
        // N0 rounds to whole units with group separators from the current culture, so 1500.4 shows
        // as 1,500.
        var fee = $"Fee UGX {Fee:N0}";
        return FeeBearer != "CUSTOMER"
            ? fee + ", charged to the customer's account."
            : collection
                ? $"{fee}, total UGX {CustomerPays.GetValueOrDefault():N0}."
                : $"{fee}, the customer receives UGX {CustomerReceives.GetValueOrDefault():N0}.";
    }
}

/// <summary>The result of checking whose SIM a MoMo number is against the network the service reads
/// the number's owner from. A number whose network the service does not read comes back with no
/// name and unverified: the screen says that instead of pretending the holder's name was found.</summary>
public sealed record MobileMoneyHolder(string Msisdn, string Network, string NetworkLabel, string? Name, bool Verified);

public static class MobileMoneyStartApi
{
    /// <summary>What the ledger says the request costs: the fee and the amounts paid or received,
    /// or null when the ledger returns no quote.</summary>
    public static async Task<MobileMoneyQuote?> MobileMoneyQuoteAsync(
        this LedgerApi api, string purpose, string msisdn, decimal amount)
    {
        // The amount is sent rounded to a whole number, so 12500.6 is quoted as 12501 while the
        // caller still holds the unrounded value.
        var e = await api.GetAsync(
            $"mobile-money/quote?purpose={purpose}&msisdn={Uri.EscapeDataString(msisdn)}&amount={amount:0}");
        // Any reply that is not a JSON object gives null. Missing fields fall back to the
        // requested amount, a zero fee and a CUSTOMER bearer, so a bare object reads as a free
        // request.
        return e.ValueKind == JsonValueKind.Object
            ? new MobileMoneyQuote(
                Num(e, "amount") ?? amount, Num(e, "fee") ?? 0m, Text(e, "feeBearer") ?? "CUSTOMER",
                Num(e, "customerPays"), Num(e, "customerReceives"))
            : null;
    }

    /// <summary>Whose SIM the MoMo network says this number is, without trusting what any client
    /// typed as their name: the service reads the owner itself and asks the mobile network, and a
    /// number whose network it does not read comes back unverified.</summary>
    public static async Task<MobileMoneyHolder?> MobileMoneyHolderAsync(
        this LedgerApi api, string msisdn)
    {
        var e = await api.GetAsync("mobile-money/recipient?msisdn=" + Uri.EscapeDataString(msisdn));
        // Only a literal JSON true counts as verified. A missing field, null or the string "true"
        // all leave the holder unverified, which BlockedPayout treats as needing confirmation.
        return e.ValueKind == JsonValueKind.Object
            ? new MobileMoneyHolder(
                Text(e, "msisdn") ?? msisdn, Text(e, "network") ?? "", Text(e, "networkLabel") ?? "",
                Text(e, "name"),
                e.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True)
            : null;
    }

    /// <summary>Requests one mobile-money transfer, a collection to or a payout from the SIM at
    /// <paramref name="msisdn"/>. The screen reads what happened with
    /// <see cref="MobileMoneyStatusAsync"/> until it reaches an outcome. The returned id is the
    /// attempt's own number, or 0 when the ledger gave none.</summary>
    public static async Task<long> StartMobileMoneyAsync(
        this LedgerApi api, string accountPath, long accountId, string purpose, string msisdn,
        decimal amount)
    {
        var e = await api.PostAsync(
            $"{accountPath}/{accountId}/mobile-money",
            new Dictionary<string, object?>
            {
                ["purpose"] = purpose, ["msisdn"] = msisdn, ["amount"] = amount,
            });
        // A missing or non-numeric resourceId yields 0. GetInt64 throws if the number is
        // fractional or does not fit in a long.
        return e.TryGetProperty("resourceId", out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64()
            : 0;
    }

    /// <summary>The current state of one attempt, with its failure reason and the id of the external
    /// transfer the ledger created for it when it succeeded.</summary>
    public static async Task<MobileMoneyStatus> MobileMoneyStatusAsync(
        this LedgerApi api, long paymentId)
    {
        var e = await api.GetAsync($"mobile-money-payments/{paymentId}");
        // A missing status becomes "", which Decide keeps waiting on until Limit passes, the same
        // as any status other than the three terminal ones.
        return new MobileMoneyStatus(
            paymentId, Text(e, "status") ?? "",
            Text(e, "failureReason"), Text(e, "providerReference"),
            e.TryGetProperty("transactionId", out var p) && p.ValueKind == JsonValueKind.Number
                ? p.GetInt64() : null);
    }

    /// <summary>The last disbursement transaction of a loan that has not been manually reversed,
    /// or null when there is none.</summary>
    public static async Task<long?> LatestDisbursementAsync(this LedgerApi api, long loanId)
    {
        var e = await api.GetAsync($"loans/{loanId}?associations=transactions");
        if (!e.TryGetProperty("transactions", out var ts) || ts.ValueKind != JsonValueKind.Array)
            return null;
        long? id = null;
        // Each later match overwrites the earlier one, so the result is the last qualifying
        // disbursement in the order the ledger lists them.
        foreach (var t in ts.EnumerateArray())
        {
            var disb = t.TryGetProperty("type", out var ty) &&
                       ty.TryGetProperty("disbursement", out var d) && d.ValueKind == JsonValueKind.True;
            var reversed = t.TryGetProperty("manuallyReversed", out var r) &&
                           r.ValueKind == JsonValueKind.True;
            // A qualifying entry with no id is skipped and leaves the previous match in place.
            if (disb && !reversed && t.TryGetProperty("id", out var i)) id = i.GetInt64();
        }
        return id;
    }

    /// <summary>The mobile number on the account's client, or null when no client is attached.
    /// Returned as stored, without normalising it.</summary>
    public static async Task<string?> AccountHolderMobileAsync(
        this LedgerApi api, string accountPath, long accountId)
    {
        var account = await api.GetAsync($"{accountPath}/{accountId}");
        // The client is fetched only when clientId is a number, and a client without a string
        // mobileNo also gives null.
        return account.TryGetProperty("clientId", out var c) && c.ValueKind == JsonValueKind.Number
            ? Text(await api.GetAsync($"clients/{c.GetInt64()}"), "mobileNo")
            : null;
    }

    /// <summary>
    /// A JSON null or any non-string value reads as absent, the same as a missing property.
    /// </summary>
    private static string? Text(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only JSON numbers are read. GetDecimal throws for a number outside the decimal range.
    /// </summary>
    private static decimal? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;
}
