/*
 * Fetches a loan and its transaction template to build a pay-in summary, lists the client's
 * savings accounts that can fund a payment, and posts either a direct repayment or a
 * savings-to-loan transfer. PayFromSavingsAsync puts the summary's client and office IDs on both
 * ends of the transfer, so that summary must come from the same loan. JSON parsing sits in
 * internal methods, apart from the HTTP calls.
 */
namespace Landedex.Core;

using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>Loan payments: repay on the spot, or fund from a client's savings account.</summary>
public static class LoanPayInApi
{
    public static async Task<PayInSummary> PayInSummaryAsync(this LedgerApi api, long loanId, bool prepay)
    {
        // The two requests run one after the other. The template command is prepayLoan or
        // repayment depending on the flag, dated to the local today.
        var loan = await api.GetAsync($"loans/{loanId}");
        var template = await api.GetAsync(
            $"loans/{loanId}/transactions/template?command={(prepay ? "prepayLoan" : "repayment")}"
          + $"&transactionDate={DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&dateFormat=yyyy-MM-dd&locale=en");
        return Summary(loan, template);
    }

    internal static PayInSummary Summary(JsonElement loan, JsonElement template)
    {
        // A non-object element, or a missing or non-numeric property, gives 0. Numbers are rounded
        // up to whole units, so 1234.01 becomes 1235.
        static long N(JsonElement e, string n) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
                ? (long)Math.Ceiling(v.GetDecimal()) : 0;
        // With no summary object, s stays a default element, and N's object check makes both
        // outstanding totals 0.
        var s = loan.TryGetProperty("summary", out var sm) ? sm : default;
        return new(N(template, "amount"), N(s, "totalOutstanding"), N(s, "totalOverdue"),
                   N(loan, "clientId"), N(loan, "clientOfficeId"));
    }

    public static async Task<IReadOnlyList<PayFromAccount>> PayFromAccountsAsync(this LedgerApi api, long clientId) =>
        PayFrom(await api.GetAsync($"clients/{clientId}/accounts"));

    internal static IReadOnlyList<PayFromAccount> PayFrom(JsonElement accounts)
    {
        // A response without a savingsAccounts array gives an empty list, not an error.
        if (!accounts.TryGetProperty("savingsAccounts", out var list) || list.ValueKind != JsonValueKind.Array)
            return Array.Empty<PayFromAccount>();
        return list.EnumerateArray()
            .Where(a => a.TryGetProperty("status", out var st) && st.TryGetProperty("active", out var act)
                        && act.ValueKind == JsonValueKind.True)
            .Where(a => !a.TryGetProperty("depositType", out var dt) || !dt.TryGetProperty("id", out var di) || di.GetInt32() == 100)
            .Select(a => {
                var id = a.GetProperty("id").GetInt64();
                var product = a.TryGetProperty("productName", out var pn) ? pn.GetString() : "";
                var number = a.TryGetProperty("accountNo", out var an) ? an.GetString() : "";
                var bal = a.TryGetProperty("accountBalance", out var b) && b.ValueKind == JsonValueKind.Number ? b.GetDecimal() : 0;
                // Trim drops the leading space when the product name is empty.
                return new PayFromAccount(id, $"{product} {number} · UGX {bal.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}".Trim(),
                    a.TryGetProperty("accountBalance", out var tot) && tot.ValueKind == JsonValueKind.Number ? tot.GetDecimal() : 0);
            })
            .Where(a => a.Balance > 0)
            .OrderByDescending(a => a.Balance)
            .ToList();
    }

    public static Task RepayAsync(this LedgerApi api, long loanId, string date, long amount,
                                  long paymentTypeId, string narration, string receipt, string note) =>
        api.PostAsync($"loans/{loanId}/transactions?command=repayment",
            RepayBody(date, amount, paymentTypeId, narration, receipt, note));

    internal static Dictionary<string, object?> RepayBody(string date, long amount,
                                                          long paymentTypeId, string narration,
                                                          string receipt, string note)
    {
        var d = new Dictionary<string, object?>
        {
            ["transactionDate"] = date, ["transactionAmount"] = amount, ["paymentTypeId"] = paymentTypeId,
            ["narration"] = narration.Trim(), ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en",
        };
        // Receipt and note are added only when non-blank after trimming, so "  " leaves the key
        // out. Narration is always sent.
        if (receipt.Trim().Length > 0) d["receiptNumber"] = receipt.Trim();
        if (note.Trim().Length > 0)    d["note"] = note.Trim();
        return d;
    }

    public static Task PayFromSavingsAsync(this LedgerApi api, long loanId, PayInSummary s,
                                           long savingsId, long amount, DateTime date, string description) =>
        TransfersApi.TransferAsync(api, new()
        {
            FromAccountId = savingsId, FromAccountType = 2, FromClientId = s.ClientId, FromOfficeId = s.OfficeId,
            ToOfficeId = s.OfficeId, ToClientId = s.ClientId, ToAccountType = 1, ToAccountId = loanId,
            Amount = amount, Date = date, Description = description,
        });
}
