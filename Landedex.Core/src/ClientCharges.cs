using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Landedex.Core;

/// <summary>
/// One chargeable product a client can be billed for (from the
/// `clients/{id}/charges/template` endpoint) — mirrors Android's
/// ChargeOption.
/// </summary>
public sealed record ChargeOption(long Id, string Name, decimal Amount, bool DueDateRequired);

public static class ClientCharges
{
    /// <summary>
    /// The chargeable products a client can be billed for
    /// (`clients/{id}/charges/template` -> chargeOptions) — the same endpoint
    /// Android's fetchClientCharges hits. Decodes tolerantly (like Android's
    /// optString/optLong/optDouble): a missing dueDateNotRequired keeps a due
    /// date required.
    /// </summary>
    public static async Task<IReadOnlyList<ChargeOption>> ChargeOptionsAsync(this LedgerApi api, long clientId)
    {
        // The template endpoint returns an object, and only its chargeOptions array is read; any
        // other shape yields an empty list rather than an error.
        JsonElement root = await api.GetAsync($"clients/{clientId}/charges/template");
        if (!root.TryGetProperty("chargeOptions", out JsonElement opts) ||
            opts.ValueKind != JsonValueKind.Array)
        {
            return System.Array.Empty<ChargeOption>();
        }
        return opts.EnumerateArray().Select(o =>
        {
            // Only id is read strictly: an option without a numeric id throws and fails the whole
            // list, while the other fields fall back to defaults.
            long id = o.GetProperty("id").GetInt64();
            string name = o.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? "" : "";
            // A missing or non-numeric amount becomes 0 instead of failing the option.
            decimal amount = o.TryGetProperty("amount", out JsonElement a) &&
                             a.ValueKind == JsonValueKind.Number
                ? a.GetDecimal() : 0m;
            // Only a JSON literal true marks the due date as optional; false, null, a string or a
            // missing field all keep it required.
            bool dueRequired = !(o.TryGetProperty("dueDateNotRequired", out JsonElement d) &&
                                 d.ValueKind == JsonValueKind.True);
            return new ChargeOption(id, name, amount, dueRequired);
        }).ToList();
    }

    /// <summary>
    /// Selectable payment channels, excluding system-defined ones, with cash
    /// payments first.
    /// </summary>
    public static async Task<IReadOnlyList<Option>> PaymentTypesAsync(this LedgerApi api)
    {
        var list = await api.GetAsync("paymenttypes");
        // Expects the response to be an array; EnumerateArray throws on any other kind.
        return list.EnumerateArray()
            .Where(p => !(p.TryGetProperty("isSystemDefined", out var sd) &&
                          sd.ValueKind == JsonValueKind.True))
            .OrderByDescending(p => p.TryGetProperty("isCashPayment", out var cash) &&
                                    cash.ValueKind == JsonValueKind.True)
            .Select(p => new Option(p.GetProperty("id").GetInt64(),
                                    p.GetProperty("name").GetString() ?? ""))
            .ToList();
    }

    /// <summary>
    /// Body for PostClientChargesRequest — locale/dateFormat are always sent;
    /// an empty due date is omitted.
    /// </summary>
    internal static Dictionary<string, object?> AddBody(long chargeId, long amount, string? dueDate)
    {
        var body = new Dictionary<string, object?>
        {
            ["chargeId"] = chargeId,
            ["amount"] = amount,
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        };
        // Null and empty due dates both leave the key out, so charges whose template does not
        // require a date can be posted without one.
        if (!string.IsNullOrEmpty(dueDate))
        {
            body["dueDate"] = dueDate;
        }
        return body;
    }

    /// <summary>
    /// Body for PaymentClientChargeRequest (`?command=paycharge`). A null
    /// <c>paymentTypeId</c> is omitted.
    /// </summary>
    internal static Dictionary<string, object?> PayBody(long amount, string date, long? paymentTypeId)
    {
        var body = new Dictionary<string, object?>
        {
            ["amount"] = amount,
            ["transactionDate"] = date,
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        };
        // The key is left out rather than sent as null when no payment type was chosen.
        if (paymentTypeId.HasValue)
        {
            body["paymentTypeId"] = paymentTypeId;
        }
        return body;
    }

    public static Task AddChargeAsync(this LedgerApi api, long clientId, long chargeId, long amount, string dueDate)
        => api.PostAsync($"clients/{clientId}/charges", AddBody(chargeId, amount, dueDate));

    /// <summary>
    /// POST `clients/{id}/charges/{chargeId}?command=paycharge` —
    /// ClientApi.paymentClientCharges.
    /// </summary>
    public static Task PayChargeAsync(this LedgerApi api, long clientId, long clientChargeId, long amount, string date, long? paymentTypeId)
        => api.PostAsync($"clients/{clientId}/charges/{clientChargeId}?command=paycharge",
            PayBody(amount, date, paymentTypeId));

    /// <summary>Waive (remove) a client charge (Android: removeClientChargeAPI).</summary>
    public static Task WaiveChargeAsync(this LedgerApi api, long clientId, long clientChargeId)
        => api.PostAsync($"clients/{clientId}/charges/{clientChargeId}?command=waive",
            new { clientId, clientChargeId });

    /// <summary>
    /// Keeps only the digits of the amount text; 1 to 15 digits parse,
    /// anything else yields null.
    /// </summary>
    public static long? ParseAmount(string text)
    {
        // Every non-digit is dropped, including separators and a decimal point, so "1,250.50"
        // becomes 125050.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        // At most 15 digits always fits in a long, so long.Parse cannot overflow here; empty or
        // longer input yields null.
        return digits.Length is > 0 and <= 15 ? long.Parse(digits) : null;
    }
}
