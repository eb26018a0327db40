using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Loans, for a Ugandan microfinance institution. A loan is applied for, approved (or
/// rejected or withdrawn), disbursed, repaid in instalments, and can come off the books
/// written off or foreclosed. Every one of those moves is one command on one resource,
/// so each action below goes through the same endpoint; the stage a loan is in picks
/// the actions on offer, and the permission that gates each one is named on the action.
/// </summary>
public static class LoansApi
{
    /// <summary>The loan statuses the search report can filter by.</summary>
    public static readonly IReadOnlyList<Option> Statuses =
    [
        new(-1,  "All"),
        new(100, "Submitted and pending approval"),
        new(200, "Approved"),
        new(300, "Active"),
        new(303, "Transfer in progress"),
        new(304, "Transfer on hold"),
        new(400, "Withdrawn by client"),
        new(500, "Rejected"),
        new(600, "Closed (obligations met)"),
        new(601, "Closed (written off)"),
        new(602, "Closed (rescheduled)"),
        new(700, "Overpaid"),
    ];

    /// <summary>
    /// The report behind every loans list. Every filter is optional; one page of rows
    /// and the total count are fetched side by side.
    /// </summary>
    public static async Task<LoanPage> SearchLoansAsync(
        this LedgerApi api, LoanFilters f, int page, int pageSize, CancellationToken ct = default)
    {
        // The page offset is counted in rows, so page 2 with 20 rows per page starts at row 40;
        // pages are numbered from zero.
        var rows = api.GetAsync("runreports/Loan%20Accounts%20Search?" + Query(f, pageSize, page * pageSize), ct);
        // The count report runs with the same filters but a fixed window, so the total does not
        // depend on the page being shown.
        var count = api.GetAsync("runreports/Loan%20Accounts%20Search%20Count?" + Query(f, 5000, 0), ct);
        // Both requests are started before either is awaited, so they run side by side; Result
        // below is read only after both have finished.
        await Task.WhenAll(rows, count);
        // A missing, non-numeric or absent total_count row gives a total of 0 rather than failing.
        long total = ClientsApi.Table(count.Result)
            .Select(r => r.TryGetValue("total_count", out var n) && long.TryParse(n.ToString(), out var c) ? c : 0)
            .FirstOrDefault();
        return new(ClientsApi.Table(rows.Result).Select(ToRow).ToList(), total);
    }

    /// <summary>The loans behind the filters as an Excel or PDF file the server itself produces.</summary>
    public static Task<byte[]> ExportLoansAsync(
        this LedgerApi api, LoanFilters f, bool pdf, CancellationToken ct = default) =>
        api.DownloadAsync("runreports/Loan%20Accounts%20Search?"
                          + (pdf ? "exportPDF=true" : "exportExcel=true") + "&" + Query(f, 5000, 0), ct);

    internal static string Query(LoanFilters f, int maxResults, int offset)
    {
        const string Amp = "&";
        string[] parts =
        [
            $"R_officeId={f.OfficeId}",
            $"R_status={f.Status}",
            "R_clientName=" + Uri.EscapeDataString(f.ClientName.Trim()),
            "R_accountNo=" + Uri.EscapeDataString(f.AccountNo.Trim()),
            $"R_minBalance={f.MinBalance}",
            $"R_maxBalance={f.MaxBalance}",
            "R_fromDate=" + f.FromDate,
            "R_toDate=" + f.ToDate,
            $"R_maxResults={maxResults}",
            $"R_offsetRows={offset}",
        ];
        return string.Join(Amp, parts);
    }

    /// <summary>
    /// One report row as a <see cref="LoanRow"/>; the outstanding balance goes through
    /// <see cref="SavingsApi.Ugx"/>.
    /// </summary>
    internal static LoanRow ToRow(Dictionary<string, JsonElement> r) =>
        new(r.TryGetValue("loan_account_id", out var id) && long.TryParse(id.ToString(), out long n) ? n : 0L,
            Text(r, "account_no"),
            Text(r, "client_name"),
            Text(r, "office_name"),
            Text(r, "product_name"),
            Text(r, "status"),
            SavingsApi.Ugx(r.GetValueOrDefault("outstanding_balance")),
            r.TryGetValue("submitted_date", out var d) ? Display.Date(d) : "");

    /// <summary>
    /// One loan in full: the account, its balances, and the two tables a loan officer
    /// reads before doing anything to it — the repayment schedule and what's been
    /// paid already.
    /// </summary>
    public static async Task<LoanAccount> LoanAccountAsync(
        this LedgerApi api, long id, CancellationToken ct = default)
    {
        // The requested id is kept and used for the account instead of any id in the response.
        long lid = id;
        JsonElement a = await api.GetAsync(
            $"loans/{id}?associations=all&exclude=guarantors,futureSchedule", ct);
        return Read(lid, a);
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Numbers are kept as their raw JSON text, and any other kind, including null, reads as blank.
    /// </summary>
    private static string Text(Dictionary<string, JsonElement> row, string name) =>
        !row.TryGetValue(name, out var v)
            ? ""
            : v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => "",
            };

    internal static LoanAccount Read(long id, JsonElement a)
    {
        // A missing summary leaves the default element, which Money treats as blank for every
        // balance.
        JsonElement summary = a.TryGetProperty("summary", out var s) ? s : default;
        var schedule = new List<LoanInstallment>();
        // Only periods that carry a period number become instalments, so the schedule's
        // non-numbered rows are skipped.
        if (a.TryGetProperty("repaymentSchedule", out var r)
            && r.TryGetProperty("periods", out var periods))
            foreach (var p in periods.EnumerateArray()
                         .Where(p => p.TryGetProperty("period", out _)))
                schedule.Add(new(
                    p.GetProperty("period").GetRawText(),
                    p.TryGetProperty("dueDate", out var dd) ? Display.Date(dd) : "",
                    Money(p, "principalDue"), Money(p, "interestDue"), Money(p, "feeChargesDue"),
                    Money(p, "totalDueForPeriod"), Money(p, "totalPaidForPeriod"),
                    Money(p, "totalOutstandingForPeriod"),
                    p.TryGetProperty("complete", out var c) && c.ValueKind == JsonValueKind.True));

        // Transactions marked manuallyReversed are left out, so the payment list shows only those
        // still in effect.
        List<LoanTransaction> txs = a.TryGetProperty("transactions", out var tx) && tx.ValueKind == JsonValueKind.Array
            ? tx.EnumerateArray()
               .Where(t => !t.TryGetProperty("manuallyReversed", out var m) || m.ValueKind != JsonValueKind.True)
               .Select(t => new LoanTransaction(
                   t.GetProperty("id").GetInt64(),
                   t.TryGetProperty("date", out var d) ? Display.Date(d) : "",
                   t.TryGetProperty("type", out var ty) ? Str(ty, "value") ?? "" : "",
                   Money(t, "amount"), Money(t, "principalPortion"), Money(t, "interestPortion"),
                   Money(t, "outstandingLoanBalance")))
               .ToList()
            : [];
        JsonElement status = a.TryGetProperty("status", out var st) ? st : default;
        // The borrower is the client name, or the group name when the loan has no client; it is
        // null when neither is present.
        return new(id, Str(a, "accountNo") ?? "",
            Str(a, "loanProductName") ?? "", Str(status, "value") ?? "", StageOf(status),
            Str(a, "clientName") ?? Str(a, "groupName"),
            Money(a, "principal"), Money(summary, "principalDisbursed"),
            Money(summary, "totalOutstanding"), Money(summary, "totalOverdue"),
            schedule, txs);
    }

    /// <summary>
    /// Where in its life a loan is, read from its status flags rather than from a
    /// name. The server reports name and flags separately and the flags are the
    /// ground truth.
    /// </summary>
    public static LoanStage StageOf(JsonElement status)
    {
        // A missing or non-object status, or a flag that is absent or not literally true, counts
        // as false, so such a loan falls through to Other.
        bool F(string n) =>
            status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty(n, out var x) && x.ValueKind == JsonValueKind.True;
        // The order matters when more than one flag is true: the earliest match wins, so a
        // written-off loan is caught by closedWrittenOff before the more general closed flag.
        return F("pendingApproval") ? LoanStage.Pending
             : F("waitingForDisbursal") ? LoanStage.Approved
             : F("active") ? LoanStage.Active
             : F("overpaid") ? LoanStage.Overpaid
             : F("closedWrittenOff") ? LoanStage.WrittenOff
             : F("closed") ? LoanStage.Closed
             : LoanStage.Other;
    }

    // ---- The loan life: one command per move ---------------------------------

    /// <summary>The actions a loan at this stage offers, keeping only those the user may take.</summary>
    public static IReadOnlyList<LoanAction> ActionsFor(LoanStage stage, Func<string, bool> can)
    {
        LoanAction[] actions = stage switch
        {
            LoanStage.Pending => PendingActions,
            LoanStage.Approved => ApprovedActions,
            LoanStage.Active => ActiveActions,
            LoanStage.Overpaid => OverpaidActions,
            LoanStage.WrittenOff => WrittenOffActions,
            _ => [],
        };
        // Actions are kept in the order of the stage's array, and any action whose permission is
        // refused is dropped.
        return actions.Where(a => can(a.Permission)).ToList();
    }

    /// <summary>The body an action posts: only the fields the action asks for and the user filled in.</summary>
    internal static Dictionary<string, object> ActionBody(LoanAction a, string date, long? amount,
        long? paymentTypeId, string note, long? choice = null)
    {
        var body = new Dictionary<string, object>();
        if (a.ChoiceField != null && choice.HasValue)
            body[a.ChoiceField] = choice.Value;
        // assignLoanOfficer always sends an empty fromLoanOfficerId alongside the chosen officer.
        if (a.Command == "assignLoanOfficer")
            body["fromLoanOfficerId"] = "";
        // Actions with an empty date field, such as the undo commands, send no date and therefore
        // no dateFormat or locale.
        if (a.DateField.Length > 0)
        {
            body[a.DateField] = date;
            // The date is posted together with the format and locale it is written in, which the
            // server needs to parse it.
            body["dateFormat"] = "yyyy-MM-dd";
            body["locale"] = "en";
        }
        if (a.AmountField != null && amount.HasValue)
            body[a.AmountField] = amount.Value;
        if (a.AsksPaymentType && paymentTypeId.HasValue)
            body["paymentTypeId"] = paymentTypeId.Value;
        // A note made only of whitespace is left out of the body entirely.
        if (a.AsksNote && note.Trim().Length > 0)
            body["note"] = note.Trim();
        return body;
    }

    /// <summary>Post an action: transactions go to the loan's transactions, everything else to the loan itself.</summary>
    public static Task RunLoanActionAsync(this LedgerApi api, long loanId, LoanAction a, string date,
        long? amount, long? paymentTypeId, string note, long? choice = null) =>
        api.PostAsync(a.IsTransaction
                ? $"loans/{loanId}/transactions?command={a.Command}"
                : $"loans/{loanId}?command={a.Command}",
            ActionBody(a, date, amount, paymentTypeId, note, choice));

    /// <summary>The amount the server proposes for a transaction today, rounded up to whole shillings.</summary>
    public static async Task<long?> ActionAmountAsync(this LedgerApi api, long loanId, string templateCommand)
    {
        JsonElement t = await api.GetAsync(
            $"loans/{loanId}/transactions/template?command={templateCommand}&transactionDate={DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&dateFormat=yyyy-MM-dd&locale=en");
        // The proposed amount is rounded up, so 1500.2 becomes 1501; a missing or non-numeric
        // amount gives null.
        return t.TryGetProperty("amount", out var v) && v.ValueKind == JsonValueKind.Number
            ? (long)Math.Ceiling(v.GetDecimal())
            : null;
    }

    static readonly LoanAction AssignOfficer =
        new("Assign Loan Officer", "UPDATELOANOFFICER_LOAN", "assignLoanOfficer", false, "assignmentDate",
            "Assigned On", null, false, false, false, null, "toLoanOfficerId", "Loan Officer",
            "loanOfficerOptions", true);

    /// <summary>The actions a stage takes, nested under the stage folder on the loan screen.</summary>
    static readonly LoanAction[] PendingActions =
        [new("Approve", "APPROVE_LOAN", "approve", false, "approvedOnDate", "Approved On",
             "approvedLoanAmount", false, true, false, null, null, null, null, false),
         new("Reject", "REJECT_LOAN", "reject", false, "rejectedOnDate", "Rejected On", null, false,
             true, true, null, null, null, null, false),
         new("Withdrawn by Client", "WITHDRAW_LOAN", "withdrawnByApplicant", false,
             "withdrawnOnDate", "Withdrawn On", null, false, false, true, null, null, null, null, false),
         AssignOfficer,
        ];

    static readonly LoanAction[] ApprovedActions =
        [new("Disburse", "DISBURSE_LOAN", "disburse", false, "actualDisbursementDate", "Disbursed On",
             "transactionAmount", true, true, false, null, null, null, null, false),
         new("Undo Approval", "APPROVALUNDO_LOAN", "undoapproval", false, "", "", null, false,
             true, true, null, null, null, null, false),
         AssignOfficer,
        ];

    static readonly LoanAction[] ActiveActions =
        [new("Make Repayment", "REPAYMENT_LOAN", "repayment", true, "transactionDate",
             "Transaction Date", "transactionAmount", true, true, false, null, null, null, null, false),
         new("Waive Interest", "WAIVEINTERESTPORTION_LOAN", "waiveinterest", true,
             "transactionDate", "Transaction Date", "transactionAmount", false, true, false,
             null, null, null, null, false),
         new("Prepay Loan", "REPAYMENT_LOAN", "repayment", true, "transactionDate",
             "Transaction Date", "transactionAmount", true, true, false, "prepayLoan",
             null, null, null, false),
         new("Foreclosure", "FORECLOSURE_LOAN", "foreclosure", true, "transactionDate",
             "Transaction Date", null, false, true, true, null, null, null, null, false),
         AssignOfficer,
         new("Charge-Off", "CHARGEOFF_LOAN", "chargeOff", true, "transactionDate",
             "Charge-Off Date", null, false, true, true, null,
             "chargeOffReasonId", "Charge-Off Reason", "chargeOffReasonOptions", false),
         new("Write Off", "WRITEOFF_LOAN", "writeoff", true, "transactionDate",
             "Written Off On", null, false, true, true, null, null, null, null, false),
         new("Close as Rescheduled", "CLOSEASRESCHEDULED_LOAN", "close-rescheduled", true,
             "transactionDate", "Closed On", null, false, true, true, null, null, null, null, false),
         new("Close", "CLOSE_LOAN", "close", true, "transactionDate", "Closed On", null,
             false, true, true, null, null, null, null, false),
         new("Undo Disbursal", "DISBURSALUNDO_LOAN", "undodisbursal", false, "", "", null,
             false, true, true, null, null, null, null, false),
        ];

    /// <summary>The screen files <i>Credit Balance Refund</i> under Overpaid.</summary>
    static readonly LoanAction[] OverpaidActions =
        [new("Credit Balance Refund", "CREDITBALANCEREFUND_LOAN", "creditBalanceRefund",
             true, "transactionDate", "Transaction Date", "transactionAmount", false, true, false,
             "creditBalanceRefund", null, null, null, false),
        ];

    /// <summary>
    /// A list of choices off a loan's template, asked for by field name so the
    /// template answers with exactly that list.
    /// </summary>
    public static async Task<IReadOnlyList<Option>> LoanChoicesAsync(
        this LedgerApi api, long loanId, string key)
    {
        JsonElement t = await api.GetAsync(
            $"loans/{loanId}?template=true&staffInSelectedOfficeOnly=true&fields=id,{key}");
        // Each choice's label is its displayName, then its name, then blank.
        return t.TryGetProperty(key, out var opts) && opts.ValueKind == JsonValueKind.Array
            ? opts.EnumerateArray()
                  .Select(o => new Option(o.GetProperty("id").GetInt64(),
                      o.TryGetProperty("displayName", out var n) ? n.GetString() ?? ""
                      : o.TryGetProperty("name", out var m) ? m.GetString() ?? "" : ""))
                  .ToList()
            : [];
    }

    static readonly LoanAction[] WrittenOffActions =
        [new("Recovery Repayment", "RECOVERYPAYMENT_LOAN", "recoverypayment", true,
             "transactionDate", "Transaction Date", "transactionAmount", true, true, false,
             null, null, null, null, false),
        ];

    // ---- Applying for and modifying a loan ------------------------------------

    /// <summary>The loan products a client can apply for.</summary>
    public static async Task<IReadOnlyList<Option>> LoanProductsAsync(this LedgerApi api, long clientId)
    {
        JsonElement t = await api.GetAsync($"loans/template?templateType=individual&clientId={clientId}");
        return t.TryGetProperty("productOptions", out var opts)
            ? opts.EnumerateArray()
                  .Select(o => new Option(o.GetProperty("id").GetInt64(), o.GetProperty("name").GetString() ?? ""))
                  .ToList()
            : [];
    }

    /// <summary>The principal a product proposes for a client, or 0 when it proposes none.</summary>
    public static async Task<long> DefaultPrincipalAsync(this LedgerApi api, long clientId, long productId)
    {
        JsonElement t = await api.GetAsync(
            $"loans/template?templateType=individual&clientId={clientId}&productId={productId}");
        // The principal is truncated toward zero, so 250000.9 becomes 250000; a missing or
        // non-numeric principal gives 0.
        return t.TryGetProperty("principal", out var p) && p.ValueKind == JsonValueKind.Number
            ? (long)p.GetDecimal()
            : 0L;
    }

    /// <summary>Submit a loan application on the product's own terms; returns the new loan's id.</summary>
    public static async Task<long> ApplyForLoanAsync(this LedgerApi api, long clientId, long productId,
        long principal, string submittedOn, string expectedDisbursement)
    {
        var body = ApplicationBody(
            await api.GetAsync($"loans/template?templateType=individual&clientId={clientId}&productId={productId}"),
            clientId, productId, principal, submittedOn, expectedDisbursement);
        JsonElement r = await api.PostAsync("loans", body);
        // The new id is read from loanId when the response has it, otherwise from resourceId; a
        // response with neither throws.
        return r.TryGetProperty("loanId", out var id) ? id.GetInt64() : r.GetProperty("resourceId").GetInt64();
    }

    internal static Dictionary<string, object> ApplicationBody(JsonElement t, long clientId, long productId,
        long principal, string submittedOn, string expectedDisbursement)
    {
        var body = new Dictionary<string, object>
        {
            ["clientId"] = clientId,
            ["productId"] = productId,
            ["loanType"] = "individual",
            ["principal"] = principal,
            ["submittedOnDate"] = submittedOn,
            ["expectedDisbursementDate"] = expectedDisbursement,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        // Only string and number values are copied; numbers are kept as decimals, which ModifyBody
        // relies on when reading repaymentEvery.
        foreach (string name in TemplateTerms)
            if (t.TryGetProperty(name, out var v)
                && v.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                body[name] = v.ValueKind == JsonValueKind.Number ? (object)v.GetDecimal() : v.GetString()!;
        foreach (string pair in TemplateEnums)
        {
            // Each entry is "templateName:postedName"; the enum's id is read under the first name
            // and posted under the second.
            string from = pair.Split(':')[0];
            string to = pair.Split(':')[1];
            if (t.TryGetProperty(from, out var e) && e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("id", out var id))
                body[to] = id.GetInt64();
        }
        // The term is taken from the template's termFrequency when it is a number; otherwise no
        // loanTermFrequency is sent.
        if (t.TryGetProperty("termFrequency", out var term) && term.ValueKind == JsonValueKind.Number)
            body["loanTermFrequency"] = term.GetInt64();
        return body;
    }

    /// <summary>The terms of a loan that can still be changed before approval.</summary>
    public static async Task<LoanTerms> LoanTermsAsync(this LedgerApi api, long loanId)
    {
        JsonElement l = await api.GetAsync($"loans/{loanId}");
        // These reads throw if the loan lacks any of the fields; they are required, not optional.
        JsonElement timeline = l.GetProperty("timeline");
        return new((long)l.GetProperty("principal").GetDecimal(),
            l.GetProperty("numberOfRepayments").GetInt32(),
            l.GetProperty("interestRatePerPeriod").GetDecimal(),
            DateOf(timeline.GetProperty("submittedOnDate")),
            DateOf(timeline.GetProperty("expectedDisbursementDate")));
    }

    /// <summary>Rewrite a pending loan's terms, carrying its existing charges across.</summary>
    public static async Task ModifyLoanAsync(this LedgerApi api, long loanId, LoanTerms terms)
    {
        JsonElement loan = await api.GetAsync($"loans/{loanId}");
        JsonElement charges = await api.GetAsync($"loans/{loanId}/charges");
        await api.PutAsync($"loans/{loanId}", ModifyBody(loan, terms, charges));
    }

    internal static Dictionary<string, object> ModifyBody(JsonElement loan, LoanTerms terms, JsonElement charges)
    {
        // The loan itself is passed in as the template, so its current terms and enum ids are
        // carried over first and only the fields set below are overwritten.
        var body = ApplicationBody(loan, loan.GetProperty("clientId").GetInt64(),
            loan.GetProperty("loanProductId").GetInt64(), terms.Principal,
            terms.SubmittedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), terms.ExpectedDisbursement.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        body["numberOfRepayments"] = terms.Repayments;
        body["interestRatePerPeriod"] = terms.Rate;
        // The template's repaymentEvery is copied as a decimal by ApplicationBody, so it is read
        // back here as one; when it is absent each repayment counts as one period. Example: 12
        // repayments every 2 periods gives a loan term of 24.
        int every = body.TryGetValue("repaymentEvery", out var e) && e is decimal d ? (int)d : 1;
        // The term is recomputed from the new repayment count so it stays consistent with
        // numberOfRepayments; the value ApplicationBody took from the loan would otherwise
        // describe the old schedule.
        body["loanTermFrequency"] = (long)terms.Repayments * every;
        // A non-array charges response yields an empty charges list rather than leaving the field
        // out.
        body["charges"] = charges.ValueKind == JsonValueKind.Array
            ? charges.EnumerateArray().Select(c =>
              {
                  var charge = new Dictionary<string, object>
                  {
                      ["chargeId"] = c.GetProperty("chargeId").GetInt64(),
                      ["amount"] = c.GetProperty("amount").GetDecimal(),
                  };
                  // Charges that already carry an id are sent with it, which distinguishes charges
                  // already on the loan from ones being added.
                  if (c.TryGetProperty("id", out var id))
                      charge["id"] = id.GetInt64();
                  if (c.TryGetProperty("dueDate", out var due) && due.ValueKind == JsonValueKind.Array)
                      charge["dueDate"] = $"{due[0].GetInt32():0000}-{due[1].GetInt32():00}-{due[2].GetInt32():00}";
                  return (object)charge;
              }).ToArray()
            : Array.Empty<object>();
        return body;
    }

    /// <summary>The template fields a new loan takes over unchanged: the server's defaults, not ours to renegotiate.</summary>
    static readonly string[] TemplateTerms =
    [
        "numberOfRepayments", "repaymentEvery", "interestRatePerPeriod",
        "transactionProcessingStrategyCode", "loanScheduleProcessingType",
    ];

    /// <summary>
    /// Enums come back as {id,value} objects on the template but are posted as the
    /// bare id the command expects, so they're carried across one at a time rather
    /// than by copying the whole object.
    /// </summary>
    static readonly string[] TemplateEnums =
    [
        "termPeriodFrequencyType:loanTermFrequencyType",
        "repaymentFrequencyType:repaymentFrequencyType",
        "amortizationType:amortizationType",
        "interestType:interestType",
        "interestCalculationPeriodType:interestCalculationPeriodType",
    ];

    /// <summary>An amount field of an object, formatted as shillings; blank when it's missing.</summary>
    internal static string Money(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? SavingsApi.Ugx(v) : "";

    /// <summary>A date sent as <c>[yyyy, m, d]</c>.</summary>
    internal static DateTime DateOf(JsonElement a) =>
        new(a[0].GetInt32(), a[1].GetInt32(), a[2].GetInt32());

    /// <summary>The terms of a loan that a modification rewrites.</summary>
    public sealed record LoanTerms(long Principal, int Repayments, decimal Rate,
        DateTime SubmittedOn, DateTime ExpectedDisbursement);
}
