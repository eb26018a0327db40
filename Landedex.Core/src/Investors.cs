/*
 * Builds the investor share transfer search, sends it through LedgerApi, and turns the JSON reply
 * into AssetTransferPage rows for the transfer page. SearchBody makes the body that
 * SearchTransfersAsync posts. Page walks the reply's "content" array and hands each item to
 * Transfer, which flattens the nested owner, loan and details objects into display strings.
 * StatusLabel turns status codes into words. CancelTransferAsync posts a cancel command keyed by
 * both the numeric id and the external id. Absent or wrongly typed fields fall back to empty
 * strings, zero or dropped detail rows.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>One page of investor share transfers, with the total count.</summary>
public sealed record AssetTransferPage(IReadOnlyList<AssetTransfer> Rows, long Total);

/// <summary>
/// Ownership Transfers, the figures of the transfer page.
/// </summary>
public static class InvestorsApi
{
    /// <summary>The search body of the transfer page: blank fields are left out.</summary>
    public static Dictionary<string, object?> SearchBody(
        string text, DateTime? effectiveFrom, DateTime? effectiveTo, DateTime? settlementFrom,
        DateTime? settlementTo, int page, int size)
    {
        // Only filters that were filled in go into this inner map, which is nested under "request"
        // beside the paging values.
        var request = new Dictionary<string, object?>();
        // A date key is written only when a value is present. It is formatted as yyyy-MM-dd with
        // the invariant culture, so the text does not depend on the machine's culture, and the
        // time of day is dropped.
        void Date(string k, DateTime? d) { if (d is { } v) request[k] = v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        // Blank or whitespace-only text is left out. Otherwise the trimmed text is sent.
        if (text.Trim().Length > 0) request["text"] = text.Trim();
        Date("effectiveFromDate", effectiveFrom);
        Date("effectiveToDate", effectiveTo);
        // The ledger bounds the settlement date by submittedFromDate and submittedToDate.
        Date("submittedFromDate", settlementFrom);
        Date("submittedToDate", settlementTo);
        // Page and size are passed through as given, with no range check here.
        return new() { ["request"] = request, ["page"] = page, ["size"] = size };
    }

    /// <summary>Search the investor share transfers of every status.</summary>
    public static async Task<AssetTransferPage> SearchTransfersAsync(
        this LedgerApi api, Dictionary<string, object?> body)
        => Page(await api.PostAsync("external-asset-owners/search", body));

    /// <summary>
    /// A missing or non-array "content" gives an empty page. When "totalElements" is missing or not
    /// a number, the total falls back to the number of rows on this page.
    /// </summary>
    internal static AssetTransferPage Page(JsonElement r)
    {
        var rows = r.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Select(Transfer).ToList()
            : new List<AssetTransfer>();
        return new(rows, r.TryGetProperty("totalElements", out var t)
                         && t.ValueKind == JsonValueKind.Number ? t.GetInt64() : rows.Count);
    }

    internal static AssetTransfer Transfer(JsonElement x)
    {
        // A missing or non-object "details" becomes a default JsonElement whose kind is Undefined,
        // so Ats returns null for every amount.
        var details = x.TryGetProperty("details", out var d) && d.ValueKind == JsonValueKind.Object
            ? d : default(JsonElement);
        // The rows keep this label order, and rows whose value is null or empty are dropped. The
        // purchase price ratio keeps a string as it is and a number as its raw JSON text, and any
        // other kind is dropped.
        var detail = new List<KeyValuePair<string, string>>(
            new[]
            {
                ("Principal Outstanding (UGX)", Ats("totalPrincipalOutstanding")),
                ("Interest Outstanding (UGX)", Ats("totalInterestOutstanding")),
                ("Fees Outstanding (UGX)", Ats("totalFeeChargesOutstanding")),
                ("Penalties Outstanding (UGX)", Ats("totalPenaltyChargesOutstanding")),
                ("Total Outstanding (UGX)", Ats("totalOutstanding")),
                ("Overpaid (UGX)", Ats("totalOverpaid")),
                ("Purchase Price Ratio",
                 x.TryGetProperty("purchasePriceRatio", out var p)
                     ? (p.ValueKind == JsonValueKind.String ? p.GetString()
                        : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : null) : null),
            }.Where(r => !string.IsNullOrEmpty(r.Item2))
             .Select(r => KeyValuePair.Create(r.Item1, r.Item2!)));
        // The loan account number is used when it is non-empty. Otherwise the loan's externalId is
        // used, and with no loan object the value is empty.
        var loan = x.TryGetProperty("loan", out var ln) && ln.ValueKind == JsonValueKind.Object
            ? S(ln, "loanAccountNo") is { Length: > 0 } a ? a : S(ln, "externalId")
            : "";
        // A missing or non-numeric transferId becomes 0. A non-object owner gives an empty
        // external id, because S checks the kind.
        return new(
            x.TryGetProperty("transferId", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt64() : 0,
            S(x, "status"),
            x.TryGetProperty("owner", out var o) ? S(o, "externalId") : "",
            S(x, "transferExternalId"),
            loan,
            x.TryGetProperty("effectiveFrom", out var from) ? Display.Date(from) : "",
            x.TryGetProperty("settlementDate", out var to) ? Display.Date(to) : "",
            detail);

        // A numeric field as the UI writes it: group separators, no decimals.
        string? Ats(string n)
            => details.ValueKind == JsonValueKind.Object && details.TryGetProperty(n, out var v)
               && v.ValueKind == JsonValueKind.Number ? v.GetDecimal().ToString("N0") : null;
    }

    /// <summary>Words from a status code.</summary>
    public static string StatusLabel(string status) => string.Join(' ',
        status.Split('_', StringSplitOptions.RemoveEmptyEntries)
              .Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

    /// <summary>Cancel a pending transfer.</summary>
    public static Task CancelTransferAsync(this LedgerApi api, AssetTransfer t)
        => api.PostAsync($"external-asset-owners/transfers/{t.TransferId}?command=cancel",
                         new Dictionary<string, object?> { ["transferExternalId"] = t.TransferExternalId });

    /// <summary>
    /// S returns "" for a non-object element, a missing key, a non-string value or a JSON null.
    /// </summary>
    private static string S(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
