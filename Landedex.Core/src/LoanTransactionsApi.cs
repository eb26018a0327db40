/*
 * Reads one loan transaction as JSON from the ledger API and turns it into a
 * LoanTransactionDetail, which carries flags for the actions it allows and label/value rows for
 * display. The same type is used to post undo, chargeback and modify commands. Detail does the
 * parsing through the tolerant readers Num, Flag and S, which give 0, false or "" when a property
 * is missing or of another kind. UndoLoanTransactionAsync picks its endpoint from the
 * ContractTermination, WriteOff, Date and Id values that Detail filled in.
 */
namespace Landedex.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// A single payment activity on a loan, with the actions it allows.
/// </summary>
public sealed record LoanTransactionDetail(
    long Id,
    string Type,
    int TypeId,
    DateTime? Date,
    long Amount,
    bool ManuallyReversed,
    bool WriteOff,
    bool ContractTermination,
    bool CanUndo,
    bool CanChargeback,
    bool CanEdit,
    long ChargebackAllowed,
    IReadOnlyList<KeyValuePair<string, string>> Fields);

public static class LoanTransactionsApi
{
    public static async Task<LoanTransactionDetail> LoanTransactionAsync(this LedgerApi api, long loanId, long transactionId)
        => Detail(await api.GetAsync($"loans/{loanId}/transactions/{transactionId}"));

    /// <summary>
    /// Absent or non-object parts yield default elements, and the readers turn these into 0, false
    /// or "" rather than throwing.
    /// </summary>
    internal static LoanTransactionDetail Detail(JsonElement t)
    {
        // A default JsonElement has kind Undefined, so every later read of type falls back
        // quietly.
        var type = t.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.Object ? ty : default;
        int typeId = type.ValueKind == JsonValueKind.Object && type.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : 0;
        long amount = Num(t, "amount");
        bool manualRev = Flag(t, "manuallyReversed");
        // write-off is known from the type flag or the distinct type code
        bool writeOff = Flag(type, "writeOff") || S(type, "code") == "loanTransactionType.writeOff";
        // Every CHARGEBACK relation adds its amount. For example, an amount of 100000 with
        // chargebacks of 30000 and 20000 leaves 50000 remaining.
        long chargedBack = 0; bool isReversalRow = false, hasAnyRelation = false;
        if (t.TryGetProperty("transactionRelations", out var rels) && rels.ValueKind == JsonValueKind.Array)
            foreach (var r in rels.EnumerateArray())
            { hasAnyRelation = true;
                if (S(r,"relationType") == "CHARGEBACK") { isReversalRow=true; chargedBack += Num(r, "amount"); } }
        long remaining = amount - chargedBack;
        // ChargebackAllowed = amount minus what has already been charged back; the money types are listed explicitly.
        bool moneyType = Flag(type,"repayment") || Flag(type,"interestPaymentWaiver") || Flag(type,"goodwillCredit") || Flag(type,"payoutRefund") || Flag(type,"merchantIssuedRefund") || Flag(type,"downPayment");
        long chargebackAllowed = remaining;
        // reAge/reAmortize are modification activities, so their row has no undo.
        bool reAge = Flag(type,"reAge"), reAmortize = Flag(type,"reAmortize");
        // A chargeback needs a money type, no manual reversal and a positive remainder. Undo is
        // refused once any CHARGEBACK relation exists.
        bool canChargeback = moneyType && !manualRev && remaining > 0, canUndo = !manualRev && !Flag(type,"interestRefund") && !(hasAnyRelation && isReversalRow) && !reAge && !reAmortize;
        // Editing also requires canChargeback, so only money types that are not charged back in
        // full can be edited.
        bool canEdit = !manualRev && !(typeId is >= 20 and <= 23 or 28) && canChargeback;
        // The date arrives as a [year, month, day] array. Any other shape leaves Date null.
        var date = t.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.Array && d.GetArrayLength() == 3
            ? new DateTime(d[0].GetInt32(), d[1].GetInt32(), d[2].GetInt32())
            : (DateTime?)null;
        var pd = t.TryGetProperty("paymentDetailData", out var pdd) && pdd.ValueKind == JsonValueKind.Object ? pdd : default;
        // Portions that are missing or zero come back null from P. Those rows and any empty
        // strings are dropped below, so the list shows only populated fields.
        var fields = new[] {
            ("ID", t.TryGetProperty("id", out var idp) ? idp.GetRawText() : null),
            ("Transaction Type", S(type, "value")),
            ("Transaction Date", t.TryGetProperty("date", out var td) ? Display.Date(td) : null),
            ("Amount (UGX)", amount.ToString("N0")),
            ("Principal (UGX)", P("principalPortion")),
            ("Interest (UGX)", P("interestPortion")),
            ("Fees (UGX)", P("feeChargesPortion")),
            ("Penalties (UGX)", P("penaltyChargesPortion")),
            ("Overpayment (UGX)", P("overpaymentPortion")),
            ("Outstanding (UGX)", P("outstandingLoanBalance")),
            ("Payment Type", pd.ValueKind == JsonValueKind.Object && pd.TryGetProperty("paymentType", out var pt) ? S(pt, "name") : null),
            ("Receipt Number", S(pd, "receiptNumber")),
            ("Cheque Number", S(pd, "checkNumber")),
            ("Account Number", S(pd, "accountNumber")),
            ("External ID", S(t, "externalId")),
            ("Status", manualRev ? "Undone" : "Active")};
        // A missing id gives 0. Type is "" when the type object or its value is absent.
        return new LoanTransactionDetail(t.TryGetProperty("id", out var tid) ? tid.GetInt64() : 0, S(type, "value"), typeId, date, amount, manualRev, writeOff, Flag(type, "contractTermination"),
            canUndo, canChargeback, canEdit, chargebackAllowed,
            fields.Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => KeyValuePair.Create(x.Item1, x.Item2!)).ToList());

        string? P(string n)
        {
            // A zero portion is treated like a missing one so that it does not appear as a 0 row.
            if (!t.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Number || v.GetDecimal()==0) return null;
            return v.GetDecimal().ToString("N0");
        }
    }

    /// <summary>Undo: contract termination uses the loan command, write-offs the undowriteoff command, everything else the transaction's undo command.</summary>
    public static Task UndoLoanTransactionAsync(this LedgerApi api, long loanId, LoanTransactionDetail t, string note = "")
    {
        // Contract termination is undone on the loan itself, and a note is sent only when it is
        // not blank after trimming.
        if (t.ContractTermination)
        { var body=new Dictionary<string,object?>(); if (note.Trim().Length>0) body["note"] = note.Trim();
            return api.PostAsync($"loans/{loanId}?command=undoContractTermination", body); }
        // The undo body takes the transaction's date, or today's date when none was parsed, in the
        // stated yyyy-MM-dd format with a zero amount.
        var undoBody = new Dictionary<string, object?> { ["transactionDate"]=(t.Date ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["transactionAmount"]=0, ["locale"]="en", ["dateFormat"]="yyyy-MM-dd" };
        // A write-off is undone through the loan's transactions endpoint without its id. Every
        // other transaction is undone by its own id.
        return t.WriteOff
            ? api.PostAsync($"loans/{loanId}/transactions?command=undowriteoff", undoBody)
            : api.PostAsync($"loans/{loanId}/transactions/{t.Id}?command=undo", undoBody);
    }

    /// <summary>
    /// The amount is passed through as given; the caller is expected to keep it within
    /// ChargebackAllowed.
    /// </summary>
    public static Task ChargebackAsync(this LedgerApi api, long loanId, long transactionId, long amount, long paymentTypeId)
        => api.PostAsync($"loans/{loanId}/transactions/{transactionId}?command=chargeback",
            new Dictionary<string, object?> { ["transactionAmount"]=amount, ["paymentTypeId"]=paymentTypeId, ["locale"]="en" });

    /// <summary>Modify a live loan transaction's date, amount and optionally its payment type.</summary>
    public static Task ModifyLoanTransactionAsync(this LedgerApi api, long loanId, long transactionId,
        DateTime date, long amount, long? paymentTypeId)
    {
        var body = new Dictionary<string, object?> { ["transactionDate"]=date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["transactionAmount"]=amount, ["locale"]="en", ["dateFormat"]="yyyy-MM-dd" };
        // Payment type is sent only when given, so a null keeps the current one on the server
        // side.
        if (paymentTypeId is long pt) body["paymentTypeId"]=pt;
        return api.PostAsync($"loans/{loanId}/transactions/{transactionId}?command=modify", body);
    }

    /// <summary>
    /// Numbers are rounded to whole units with Math.Round's default banker's rounding, so 2.5
    /// becomes 2 and 3.5 becomes 4.
    /// </summary>
    static long Num(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? (long)Math.Round(v.GetDecimal()) : 0;
    /// <summary>
    /// Only a JSON true counts; false, null, strings and a missing property all give false.
    /// </summary>
    static bool Flag(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// A non-string value such as a number or null gives "", not its text.
    /// </summary>
    static string S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
