/*
 * Runs the Core's loan calls against a FakeLedger that answers only the routes each test
 * registers, then checks the exact paths, query strings and JSON bodies sent and the rows, cards
 * and figures read back. Each test registers routes with On, gets a client from SignedInAsync, and
 * calls the Core in the order a page would, feeding ids and amounts from one call into the next.
 * It then asserts on the results and on ledger.Request. The Today string and the PaymentTypes
 * answer are shared across tests. The later tests pin rules and edge cases: stage flags, payment
 * channels, undo routing, chargeback limits, refused calls and empty or oddly shaped answers.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// The loan jobs: the Core calls the loans list and the loan account page make, joined as
/// the pages join them, then the rules, branches and error paths those jobs rest on.
/// </summary>
public class LoanJobsTests
{
    /// <summary>
    /// Some template routes embed a transaction date in their path, and the Core is expected to
    /// send the current day there as yyyy-MM-dd. This string must match it exactly, or the route is
    /// not found and the call fails with the fake ledger's 404.
    /// </summary>
    static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// One payment-type answer shared by the disburse, prepay and transaction tests. The fourth
    /// entry is flagged isSystemDefined and is expected to be left out of the choices. The third
    /// has no isCashPayment field and is expected to read as a non-cash type, as the three choices
    /// asserted in the disburse test show.
    /// </summary>
    const string PaymentTypes = """
        [{"id":1,"name":"Cash","isCashPayment":true},{"id":2,"name":"Stanbic Transfer","isCashPayment":false},
         {"id":3,"name":"MTN Mobile Money"},{"id":4,"name":"Accrual","isSystemDefined":true}]
        """;

    // Search and page loan accounts
    [Fact]
    public async Task SearchingLoansSendsEveryFilterAndReadsThePageAndItsTotal()
    {
        // The filter part of the query, shared by the page report and the count report; the two
        // differ only in the paging parameters appended after it. Blank filters still appear with
        // an empty value and unused numeric ones as -1. The client name arrives trimmed of the
        // spaces it was passed with.
        const string Filters = "R_officeId=2&R_status=300&R_clientName=Okello&R_accountNo=&R_minBalance=-1"
                               + "&R_maxBalance=500000&R_fromDate=2025-01-01&R_toDate=";
        // The page route pages by offset: page index 1 at size 50 gives R_offsetRows=50. The count
        // route asks for up to 5000 rows from offset 0 and answers with a single total_count row.
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":2,"name":"Gulu"}]""")
            .On("GET", "runreports/Loan Accounts Search?" + Filters + "&R_maxResults=50&R_offsetRows=50", Report(
                ["loan_account_id", "account_no", "client_name", "office_name", "product_name", "status",
                 "outstanding_balance", "submitted_date"],
                [7, "000000007", "Ann Okello", "Gulu", "Boda Loan", "Active", 1250000.4, "2025-03-05"]))
            .On("GET", "runreports/Loan Accounts Search Count?" + Filters + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [120]));
        // Calls made through api are recorded in ledger.Calls, and ledger.Request picks one out by
        // method and path so its body can be checked.
        var api = await ledger.SignedInAsync();

        // The office list is read first because the filter carries an office id picked from it;
        // offices[1] is the second office, id 2, which becomes R_officeId=2.
        var offices = await ClientsApi.OfficesAsync(api);
        // The two arguments after the filters are page index and page size. Status 300 and the
        // balance pair map straight onto R_status, R_minBalance and R_maxBalance, and the -1
        // minimum is sent as is.
        var page = await LoansApi.SearchLoansAsync(api,
            new LoanFilters(offices[1].Id, 300, " Okello ", "", -1, 500000, "2025-01-01", ""), 1, 50);

        // Exactly three calls are made: the offices list, the page report and the count report.
        // The search therefore makes no further lookups of its own.
        Assert.Equal(3, ledger.Calls.Count());
        // The row's balance 1250000.4 shows as 1,250,000 with thousands separators. The ISO
        // submitted date shows as day, short month and year.
        Assert.Equal([new LoanRow(7, "000000007", "Ann Okello", "Gulu", "Boda Loan", "Active", "1,250,000", "5 Mar 2025")],
            page.Rows);
        // The total is the count report's 120, not the one row on the page, so paging sees the
        // whole result size.
        Assert.Equal(120, page.Total);
    }

    // Export loans to PDF/Excel
    [Fact]
    public async Task ExportingLoansDownloadsTheServersFileWithTheSameFilters()
    {
        // Export reuses the search report with exportExcel=true placed first. LoanFilters given
        // only AccountNo fills the rest with defaults: -1 for office, status and balances, and
        // empty for name and dates. Export asks for 5000 rows from offset 0 rather than one page.
        var ledger = new FakeLedger().On("GET", "runreports/Loan Accounts Search?exportExcel=true&R_officeId=-1"
            + "&R_status=-1&R_clientName=&R_accountNo=L-9&R_minBalance=-1&R_maxBalance=-1&R_fromDate=&R_toDate="
            + "&R_maxResults=5000&R_offsetRows=0", "PK-sheet");
        var api = await ledger.SignedInAsync();

        // pdf: false picks the spreadsheet flag in the query.
        var bytes = await LoansApi.ExportLoansAsync(api, new LoanFilters(AccountNo: "L-9"), pdf: false);

        // The returned bytes are the route's body as sent, with nothing added or stripped.
        Assert.Equal("PK-sheet", Encoding.UTF8.GetString(bytes));
    }

    // Search loan transactions
    [Fact]
    public async Task SearchingLoanTransactionsSendsEveryFilterWithItsBlankAndOpensTheLoan()
    {
        // Every filter the LoanTransactions spec knows is sent in a fixed order that does not
        // follow the dictionary's order, whether or not the caller gave it. Missing ones go as -1
        // or blank, R_showAccruals defaults to false, and the account number given as a single
        // space goes out empty.
        const string Query = "R_startDate=2025-02-01&R_endDate=2025-03-01&R_officeId=-1&R_transactionType=2"
            + "&R_accountNo=&R_minAmount=-1&R_maxAmount=-1&R_clientName=&R_transactionId=&R_showAccruals=false"
            + "&R_showReversed=true";
        // The count route answers total_count as the string "1", which must still read as the
        // number 1.
        var ledger = new FakeLedger()
            .On("GET", "runreports/Loan Transactions Search?" + Query + "&R_maxResults=50&R_offsetRows=0", Report(
                ["id", "transaction_date", "transaction_type", "loan_account_id", "amount", "outstanding_balance"],
                [32, "2025-02-10", "Repayment", 9, 155000, 1375000.6]))
            .On("GET", "runreports/Loan Transactions Search Count?" + Query + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], ["1"]));
        var api = await ledger.SignedInAsync();
        // The spec is used for the search itself and for its Columns, RowId and Open members.
        // These decide what each row shows and which page a row opens.
        var spec = ReportSearch.LoanTransactions;

        // Offset 0 and size 50, which produce R_offsetRows=0 and R_maxResults=50 in the page
        // route.
        var result = await ReportSearch.RunSearchAsync(api, spec, new Dictionary<string, string>
        {
            ["R_startDate"] = "2025-02-01", ["R_endDate"] = "2025-03-01", ["R_officeId"] = "-1",
            ["R_transactionType"] = "2", ["R_accountNo"] = " ", ["R_showReversed"] = "true",
        }, 0, 50);

        Assert.Equal(1, result.Total);
        var row = Assert.Single(result.Rows);
        // Cells come per spec column, nine of them, while the row carries six fields; columns the
        // row lacks read as empty strings. Amounts get separators, 1375000.6 rounds to 1,375,001,
        // and the ISO date becomes day, short month and year.
        Assert.Equal(["32", "10 Feb 2025", "Repayment", "", "", "", "155,000", "1,375,001", ""],
            spec.Columns.Select(c => ReportSearch.Cell(row, c)));
        // The row id is read from the spec's RowId column as loan account 9, although no cell
        // shows it. With Open being "loan", this is the loan the row leads to.
        Assert.Equal(9, ReportSearch.RowId(row, spec.RowId));
        Assert.Equal("loan", spec.Open);
    }

    // View a loan (summary, schedule, transactions)
    [Fact]
    public async Task ViewingALoanReadsItsFiguresScheduleAndTheTransactionsStillInEffect()
    {
        // One call with associations=all, leaving out guarantors and futureSchedule, feeds the
        // whole account page. The schedule's first period has no period number and is expected to
        // be dropped. Transaction 32, flagged manuallyReversed, is expected to be left out.
        var ledger = new FakeLedger().On("GET", "loans/9?associations=all&exclude=guarantors,futureSchedule", """
            {"id":9,"accountNo":"000000009","loanProductName":"Boda Loan","clientName":"Ann Okello",
             "status":{"id":300,"value":"Active","active":true},"principal":1500000,
             "summary":{"principalDisbursed":1500000,"totalOutstanding":1200000.6,"totalOverdue":0},
             "repaymentSchedule":{"periods":[{"dueDate":[2025,3,1],"principalDisbursed":1500000},
               {"period":1,"dueDate":[2025,4,1],"principalDue":125000,"interestDue":30000,"feeChargesDue":0,
                "totalDueForPeriod":155000,"totalPaidForPeriod":155000,"totalOutstandingForPeriod":0,"complete":true}]},
             "transactions":[{"id":31,"date":[2025,3,1],"type":{"value":"Disbursement"},"amount":1500000,
                "principalPortion":0,"interestPortion":0,"outstandingLoanBalance":1500000},
               {"id":32,"date":[2025,3,5],"type":{"value":"Repayment"},"amount":5000,"manuallyReversed":true}]}
            """);
        var api = await ledger.SignedInAsync();

        // Figures come back as formatted strings; totalOutstanding 1200000.6 is shown as
        // 1,200,001.
        var a = await LoansApi.LoanAccountAsync(api, 9);
        // ActionsFor takes the stage and a check on each action's permission code; only
        // WAIVEINTERESTPORTION_LOAN is refused here.
        var actions = LoansApi.ActionsFor(a.Stage, p => p != "WAIVEINTERESTPORTION_LOAN");

        // Status is the status object's value text, while Stage comes from its flags; with active
        // true the stage reads as LoanStage.Active.
        Assert.Equal(("000000009", "Boda Loan", "Active", LoanStage.Active, "Ann Okello"),
            (a.AccountNo, a.Product, a.Status, a.Stage, a.Customer));
        Assert.Equal(("1,500,000", "1,500,000", "1,200,001", "0"), (a.Principal, a.Disbursed, a.Outstanding, a.Overdue));
        // The instalment keeps its period number as a string, shows a zero fee as "0", and takes
        // Complete from the period's complete flag.
        Assert.Equal([new LoanInstallment("1", "1 Apr 2025", "125,000", "30,000", "0", "155,000", "155,000", "0", true)],
            a.Schedule);
        // Only the disbursement remains, with its zero portions kept as "0".
        Assert.Equal([new LoanTransaction(31, "1 Mar 2025", "Disbursement", "1,500,000", "0", "0", "1,500,000")],
            a.Transactions);
        // The first allowed action is the page's main button; the refused one is left out.
        Assert.Equal(["Make Repayment", "Prepay Loan", "Foreclosure", "Assign Loan Officer", "Charge-Off", "Write Off",
            "Close as Rescheduled", "Close", "Undo Disbursal"], actions.Select(x => x.Label));
    }

    // Approve a loan (pre-approval facts, decider, minute ref)
    [Fact]
    public async Task ApprovingALoanReadsThePreApprovalFactsAndDecidersThenPostsTheApproval()
    {
        // Of the two CRB checks, only the completed one carries a score and grade, and these are
        // what the summary shows. Of the two guarantors, only the one with status true counts,
        // with its funding amounts summed to 300,000. The AI leg shows the score out of 100 and
        // the decision in title case.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/qualifications", """
                {"crbCheck":"REQUIRED","crbSatisfied":false,
                 "crbChecks":[{"status":"PENDING"},{"status":"COMPLETED","creditScore":650,"creditGrade":"B"}]}
                """)
            .On("GET", "loans/9/ai-prequalification", """[{"status":"COMPLETED","score":72,"decision":"REVIEW"}]""")
            .On("GET", "loans/9/guarantors", """
                [{"status":true,"guarantorFundingDetails":[{"amount":300000}]},{"status":false}]
                """)
            .On("GET", "loans/9/approval", """{"decidedByOptions":[{"code":"COMMITTEE","label":"Credit Committee"}]}""")
            .On("POST", "loans/9?command=approve", """{"loanId":9,"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // ApprovalSummaryAsync gathers the CRB, AI, guarantor and collateral facts for the
        // approval form in one result.
        var summary = await LoanApprovalApi.ApprovalSummaryAsync(api, 9);
        // Deciders come from the approval template's decidedByOptions, with code and label kept as
        // given.
        var deciders = await LoanApprovalApi.DecidersAsync(api, 9);
        // No expected disbursement date was picked, so the page passes none.
        await LoanApprovalApi.ApproveAsync(api, 9, "2025-03-05", 1_500_000, null!, deciders[0].Code, " MIN/12 ", "  ");

        // The collateral leg failed (404) and reads as none rather than failing the facts.
        Assert.Equal(new ApprovalSummary("Score 650, Grade B", true, "72 / 100, Review", "1 · UGX 300,000", "None"), summary);
        Assert.Equal([new ApprovalDecider("COMMITTEE", "Credit Committee")], deciders);
        // The body carries the date, the amount, the fixed yyyy-MM-dd format and en locale, the
        // decider code, and the minute reference trimmed of spaces. The null expected disbursement
        // date and the blank note are absent rather than sent as empty values.
        AssertBody("""
            {"approvedOnDate":"2025-03-05","approvedLoanAmount":1500000,"dateFormat":"yyyy-MM-dd","locale":"en",
             "approvalDecidedBy":"COMMITTEE","approvalReference":"MIN/12"}
            """, ledger.Request("POST", "loans/9?command=approve"));
    }

    // Disburse a loan (cash, bank, or to savings)
    [Fact]
    public async Task DisbursingALoanPostsThePaymentTypeOrPaysIntoSavings()
    {
        // Disbursing reads the payment types, then posts either command=disburse with a payment
        // type or command=disbursetosavings without one. Both commands go to the loan resource
        // itself, not to its transactions.
        var ledger = new FakeLedger()
            .On("GET", "paymenttypes", PaymentTypes)
            .On("POST", "loans/9?command=disburse", """{"resourceId":9}""")
            .On("POST", "loans/9?command=disbursetosavings", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // The choices drop the system-defined type and keep the id, name and cash flag of each
        // remaining type.
        var types = await LoanApprovalApi.PaymentTypeChoicesAsync(api);
        // The arguments after the amount are payment type, narration, receipt number and note; the
        // note here is a single space.
        await LoanApprovalApi.DisburseAsync(api, 9, "2025-03-06", 1_500_000, types[0].Id, " Boda disbursement ", "RCT-1", " ");
        // Paying into savings takes no payment type; its last argument is a note, which is trimmed
        // before sending.
        await LoanApprovalApi.DisburseToSavingsAsync(api, 9, "2025-03-06", 1_500_000, " to savings ");

        Assert.Equal([new PaymentTypeChoice(1, "Cash", true), new PaymentTypeChoice(2, "Stanbic Transfer", false),
            new PaymentTypeChoice(3, "MTN Mobile Money", false)], types);
        // The narration is trimmed and the receipt number kept; the whitespace-only note is left
        // out of the body entirely.
        AssertBody("""
            {"actualDisbursementDate":"2025-03-06","transactionAmount":1500000,"paymentTypeId":1,
             "narration":"Boda disbursement","dateFormat":"yyyy-MM-dd","locale":"en","receiptNumber":"RCT-1"}
            """, ledger.Request("POST", "loans/9?command=disburse"));
        // The savings disbursement sends only the date, amount, format, locale and trimmed note.
        AssertBody("""
            {"actualDisbursementDate":"2025-03-06","transactionAmount":1500000,"dateFormat":"yyyy-MM-dd",
             "locale":"en","note":"to savings"}
            """, ledger.Request("POST", "loans/9?command=disbursetosavings"));
    }

    // Disburse a loan: the mobile-money branch (MobileMoneyStart.RunAsync with LoanDisbursement)
    [Fact]
    public async Task DisbursingByMobileMoneyStartsThePayoutWaitsForItAndPrintsTheDisbursementReceipt()
    {
        // The phone number the test expects to be found through the loan's client and then used in
        // every later mobile-money route.
        const string Msisdn = "256772000111";
        // The mobile-money disbursement is a chain: loan to client to mobile number, then the
        // recipient check, a fee quote, the payout start, a status read, and the latest live
        // disbursement, whose receipt is exported. Transaction 41 is a later disbursement but
        // reversed, and 42 is a repayment, so 40 is the one expected.
        var ledger = new FakeLedger()
            .On("GET", "loans/9", """{"id":9,"clientId":5}""")
            .On("GET", "clients/5", """{"id":5,"mobileNo":"256772000111"}""")
            .On("GET", "mobile-money/recipient?msisdn=" + Msisdn, """
                {"msisdn":"256772000111","network":"MTN","networkLabel":"MTN Uganda","name":"ANN OKELLO","verified":true}
                """)
            .On("GET", "mobile-money/quote?purpose=LOAN_DISBURSEMENT&msisdn=256772000111&amount=1500000", """
                {"amount":1500000,"fee":2500,"feeBearer":"CUSTOMER","customerReceives":1497500}
                """)
            .On("POST", "loans/9/mobile-money", """{"resourceId":77}""")
            .On("GET", "mobile-money-payments/77", """{"id":77,"status":"COMPLETED","providerReference":"MP123"}""")
            .On("GET", "loans/9?associations=transactions", """
                {"transactions":[{"id":40,"type":{"disbursement":true}},
                  {"id":41,"type":{"disbursement":true},"manuallyReversed":true},{"id":42,"type":{"repayment":true}}]}
                """)
            .On("GET", "runreports/Loan Transaction Receipt?exportPDF=true&R_transactionId=40", "%PDF-1.7");
        var api = await ledger.SignedInAsync();

        // AccountHolderMobileAsync reads loans/9 for clientId 5, then clients/5 for its mobileNo.
        var mobile = await MobileMoneyStartApi.AccountHolderMobileAsync(api, "loans", 9);
        var holder = await MobileMoneyStartApi.MobileMoneyHolderAsync(api, mobile!);
        // The quote's purpose is LOAN_DISBURSEMENT while the start call sends DISBURSEMENT; each
        // route matches its own value.
        var quote = await MobileMoneyStartApi.MobileMoneyQuoteAsync(api, "LOAN_DISBURSEMENT", mobile!, 1_500_000m);
        // StartMobileMoneyAsync returns the POST's resourceId, 77, which is the payment id read
        // next.
        var paymentId = await MobileMoneyStartApi.StartMobileMoneyAsync(api, "loans", 9, "DISBURSEMENT", mobile!, 1_500_000m);
        var status = await MobileMoneyStartApi.MobileMoneyStatusAsync(api, paymentId);
        // LatestDisbursementAsync reads the loan's transactions and returns a nullable id; the !
        // assumes one was found.
        var receiptOf = await MobileMoneyStartApi.LatestDisbursementAsync(api, 9);
        // The receipt report takes the transaction id as R_transactionId, and the final true asks
        // for the PDF export.
        var receipt = await ReportsApi.ExportReportAsync(api, "Loan Transaction Receipt",
            new Dictionary<string, string> { ["R_transactionId"] = receiptOf!.Value.ToString() }, true);

        Assert.Equal(Msisdn, mobile);
        Assert.Equal(new MobileMoneyHolder(Msisdn, "MTN", "MTN Uganda", "ANN OKELLO", true), holder);
        // A verified holder whose msisdn equals the number used does not block the payout when the
        // first flag is false and the last argument is null.
        Assert.False(MobileMoneyWait.BlockedPayout(false, holder, mobile, null));
        // The fee text for a payout (collection: false) names the fee and what the customer
        // receives, both in UGX with separators: 1,500,000 less the 2,500 fee is the quoted
        // 1,497,500.
        Assert.Equal("Fee UGX 2,500, the customer receives UGX 1,497,500.", quote!.FeeText(collection: false));
        // The start body carries the purpose, the msisdn and the amount as a whole number.
        AssertBody("""{"purpose":"DISBURSEMENT","msisdn":"256772000111","amount":1500000}""",
            ledger.Request("POST", "loans/9/mobile-money"));
        // Fields absent from the status answer read as null, and providerReference becomes the
        // fourth value.
        Assert.Equal(new MobileMoneyStatus(77, "COMPLETED", null, "MP123", null), status);
        // COMPLETED, read after three seconds of waiting, decides as MobileMoneyOutcome.Completed.
        Assert.Equal(MobileMoneyOutcome.Completed, MobileMoneyWait.Decide(status.Status, TimeSpan.FromSeconds(3)));
        Assert.Equal(40, receiptOf);
        Assert.Equal("%PDF-1.7", Encoding.UTF8.GetString(receipt));
    }

    // Make a repayment or prepay (cash, bank, from savings)
    [Fact]
    public async Task PrepayingReadsThePayoffThenPostsTheRepaymentOrTransfersFromSavings()
    {
        // Prepaying reads the loan for its client, office and summary figures. It then reads the
        // prepayLoan transaction template, dated today, for the payoff amount that gets paid.
        var ledger = new FakeLedger()
            .On("GET", "loans/9", """
                {"id":9,"clientId":5,"clientOfficeId":2,"summary":{"totalOutstanding":1200000.5,"totalOverdue":155000}}
                """)
            .On("GET", $"loans/9/transactions/template?command=prepayLoan&transactionDate={Today}&dateFormat=yyyy-MM-dd&locale=en",
                """{"amount":1230000.25}""")
            .On("GET", "paymenttypes", PaymentTypes)
            .On("POST", "loans/9/transactions?command=repayment", """{"resourceId":33}""")
            .On("GET", "clients/5/accounts", """
                {"savingsAccounts":[
                  {"id":11,"accountNo":"SV011","productName":"Voluntary Savings","status":{"active":true},"depositType":{"id":100},"accountBalance":400000},
                  {"id":12,"accountNo":"SV012","productName":"Voluntary Savings","status":{"active":true},"depositType":{"id":100},"accountBalance":900000},
                  {"id":13,"accountNo":"FD013","status":{"active":true},"depositType":{"id":200},"accountBalance":800000},
                  {"id":14,"accountNo":"SV014","status":{"active":false},"accountBalance":700000},
                  {"id":15,"accountNo":"SV015","status":{"active":true},"accountBalance":0}]}
                """)
            .On("POST", "accounttransfers", """{"resourceId":80}""");
        var api = await ledger.SignedInAsync();

        // With prepay: true, the template's payoff becomes Due. The summary also carries the
        // outstanding and overdue figures and the client and office ids that the transfer below
        // needs.
        var s = await LoanPayInApi.PayInSummaryAsync(api, 9, prepay: true);
        var types = await LoanApprovalApi.PaymentTypeChoicesAsync(api);
        // The amount paid is s.Due, 1,230,001, so the payoff reaches the server rounded up from
        // 1230000.25. The receipt number is a single space and the note is padded.
        await LoanPayInApi.RepayAsync(api, 9, "2025-03-10", s.Due, types[0].Id, "Loan payoff", " ", " paid at branch ");
        // PayFromAccountsAsync lists the client's savings accounts that can fund the loan. Account
        // 13 is active and funded but has deposit type 200, and it is not offered, while 11 and
        // 12, with type 100, are. Account 14 is inactive and 15 has a zero balance.
        var from = await LoanPayInApi.PayFromAccountsAsync(api, s.ClientId);
        // PayFromSavingsAsync takes the summary so it can fill in the client and office ids on
        // both sides of the transfer. It also takes the chosen account, the amount, a DateTime
        // date and a description.
        await LoanPayInApi.PayFromSavingsAsync(api, 9, s, from[0].Id, 300_000, new DateTime(2025, 3, 10),
            "Loan payoff from savings");

        // Fractions round up, so the payoff and the outstanding are never short.
        Assert.Equal(new PayInSummary(1_230_001, 1_200_001, 155_000, 5, 2), s);
        // This body has the same shape as the disburse body but uses transactionDate; the blank
        // receipt number is omitted and the note trimmed.
        AssertBody("""
            {"transactionDate":"2025-03-10","transactionAmount":1230001,"paymentTypeId":1,"narration":"Loan payoff",
             "dateFormat":"yyyy-MM-dd","locale":"en","note":"paid at branch"}
            """, ledger.Request("POST", "loans/9/transactions?command=repayment"));
        // Only active savings accounts with money are offered, the largest first.
        Assert.Equal([new PayFromAccount(12, "Voluntary Savings SV012 · UGX 900,000", 900000),
            new PayFromAccount(11, "Voluntary Savings SV011 · UGX 400,000", 400000)], from);
        // The transfer goes from savings, with fromAccountType "2" as a string, to the loan, with
        // toAccountType 1 as a number. Client 5 and office 2 from the summary fill both sides, and
        // the DateTime date is written as yyyy-MM-dd.
        AssertBody("""
            {"fromAccountId":12,"fromAccountType":"2","fromClientId":5,"fromOfficeId":2,"toOfficeId":2,"toClientId":5,
             "toAccountType":1,"toAccountId":9,"transferAmount":300000,"transferDate":"2025-03-10",
             "transferDescription":"Loan payoff from savings","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "accounttransfers"));
    }

    // Other lifecycle commands (charge-off, undo disbursal, credit balance refund, …)
    [Fact]
    public async Task OtherLoanCommandsPostOnlyTheFieldsTheirFormAsksFor()
    {
        // The charge-off reasons come from the loan template, which asks only for id and
        // chargeOffReasonOptions. The credit balance refund's proposed amount comes from its
        // transaction template, dated today.
        var ledger = new FakeLedger()
            .On("GET", "loans/9?template=true&staffInSelectedOfficeOnly=true&fields=id,chargeOffReasonOptions", """
                {"id":9,"chargeOffReasonOptions":[{"id":81,"name":"Fraud"},{"id":82,"name":"Deceased"}]}
                """)
            .On("POST", "loans/9/transactions?command=chargeOff", """{"resourceId":50}""")
            .On("POST", "loans/9?command=undodisbursal", """{"resourceId":9}""")
            .On("GET", $"loans/9/transactions/template?command=creditBalanceRefund&transactionDate={Today}&dateFormat=yyyy-MM-dd&locale=en",
                """{"amount":20500.2}""")
            .On("POST", "loans/9/transactions?command=creditBalanceRefund", """{"resourceId":51}""");
        var api = await ledger.SignedInAsync();
        // Charge-off and undo disbursal are both among an active loan's actions when every
        // permission is allowed; Single also requires each label to appear only once.
        var chargeOff = LoansApi.ActionsFor(LoanStage.Active, _ => true).Single(a => a.Label == "Charge-Off");
        var undo = LoansApi.ActionsFor(LoanStage.Active, _ => true).Single(a => a.Label == "Undo Disbursal");
        // An overpaid loan offers exactly one action when every permission is allowed, and its
        // TemplateCommand leads to the creditBalanceRefund template.
        var refund = LoansApi.ActionsFor(LoanStage.Overpaid, _ => true).Single();

        // The action's ChoiceOptions names the template field to fetch, so the list of choices
        // depends on the action, not on the caller.
        var reasons = await LoansApi.LoanChoicesAsync(api, 9, chargeOff.ChoiceOptions!);
        // The arguments are date, amount, a value passed as null here, note, and the chosen option
        // id; reason 81 is the first option.
        await LoansApi.RunLoanActionAsync(api, 9, chargeOff, "2025-03-10", null, null, " absconded ", reasons[0].Id);
        // An action without a date field gets no date from the page and asks for nothing else.
        await LoansApi.RunLoanActionAsync(api, 9, undo, null!, null, null, "");
        // ActionAmountAsync reads the template named by the action's TemplateCommand and returns
        // its amount rounded up, so 20500.2 becomes 20501.
        var proposed = await LoansApi.ActionAmountAsync(api, 9, refund.TemplateCommand!);
        // The proposed amount goes back in as the transaction amount, and the empty note is
        // dropped.
        await LoansApi.RunLoanActionAsync(api, 9, refund, "2025-03-10", proposed, null, "");

        Assert.Equal([new Option(81, "Fraud"), new Option(82, "Deceased")], reasons);
        // The chosen reason goes as chargeOffReasonId, and the note is trimmed of spaces.
        AssertBody("""
            {"chargeOffReasonId":81,"transactionDate":"2025-03-10","dateFormat":"yyyy-MM-dd","locale":"en","note":"absconded"}
            """, ledger.Request("POST", "loans/9/transactions?command=chargeOff"));
        // Undo disbursal posts an empty object to the loan itself, not to its transactions.
        AssertBody("{}", ledger.Request("POST", "loans/9?command=undodisbursal"));
        Assert.Equal(20501, proposed);
        // The refund carries the proposed 20501 as transactionAmount and no note.
        AssertBody("""
            {"transactionDate":"2025-03-10","dateFormat":"yyyy-MM-dd","locale":"en","transactionAmount":20501}
            """, ledger.Request("POST", "loans/9/transactions?command=creditBalanceRefund"));
    }

    // Modify a loan application
    [Fact]
    public async Task ModifyingAnApplicationRewritesItsTermsAndCarriesItsChargesAcross()
    {
        // Modifying reads the loan and its charges and PUTs a full application back to loans/9;
        // every term the caller did not change is copied from the GET answer.
        var ledger = new FakeLedger()
            .On("GET", "loans/9", """
                {"id":9,"clientId":5,"loanProductId":3,"principal":1500000,"numberOfRepayments":12,"interestRatePerPeriod":2.5,
                 "repaymentEvery":2,"termFrequency":24,"termPeriodFrequencyType":{"id":2,"value":"Months"},
                 "repaymentFrequencyType":{"id":2},"amortizationType":{"id":1},"interestType":{"id":0},
                 "interestCalculationPeriodType":{"id":1},"transactionProcessingStrategyCode":"mifos-standard-strategy",
                 "timeline":{"submittedOnDate":[2025,3,1],"expectedDisbursementDate":[2025,3,10]}}
                """)
            .On("GET", "loans/9/charges", """
                [{"id":21,"chargeId":4,"amount":15000,"dueDate":[2025,3,15]},{"chargeId":5,"amount":5000}]
                """)
            .On("PUT", "loans/9", """{"resourceId":9}""");
        // Charges are carried across in the PUT. Charge 21 keeps its id and its due date as
        // yyyy-MM-dd, while the second charge, which has no id or due date, goes with chargeId and
        // amount only.
        var api = await ledger.SignedInAsync();

        // LoanTermsAsync keeps only the editable terms: principal, repayment count, rate per
        // period, submitted date and expected disbursement date, with the dates read from year,
        // month, day arrays.
        var t = await LoansApi.LoanTermsAsync(api, 9);
        // The with-expression changes three terms and leaves the rate and submitted date as they
        // were read.
        await LoansApi.ModifyLoanAsync(api, 9, t with
        {
            Principal = 1_800_000, Repayments = 10, ExpectedDisbursement = new DateTime(2025, 3, 15),
        });

        // The rate 2.5 reads as a decimal and the principal as a whole number.
        Assert.Equal(new LoansApi.LoanTerms(1_500_000, 12, 2.5m, new DateTime(2025, 3, 1), new DateTime(2025, 3, 10)), t);
        // The term is recomputed from the new count: 10 repayments every 2 months is 20.
        AssertBody("""
            {"clientId":5,"productId":3,"loanType":"individual","principal":1800000,"submittedOnDate":"2025-03-01",
             "expectedDisbursementDate":"2025-03-15","dateFormat":"yyyy-MM-dd","locale":"en",
             "numberOfRepayments":10,"repaymentEvery":2,"interestRatePerPeriod":2.5,
             "transactionProcessingStrategyCode":"mifos-standard-strategy","loanTermFrequencyType":2,
             "repaymentFrequencyType":2,"amortizationType":1,"interestType":0,"interestCalculationPeriodType":1,
             "loanTermFrequency":20,
             "charges":[{"chargeId":4,"amount":15000,"id":21,"dueDate":"2025-03-15"},{"chargeId":5,"amount":5000}]}
            """, ledger.Request("PUT", "loans/9"));
    }

    // Transfer funds from a loan (overpayment)
    [Fact]
    public async Task TransferringFromALoanReadsItsTemplateThenPostsTheLoanAsTheSource()
    {
        // The transfer template is read with the loan as source, fromAccountType=1. It supplies
        // the client, the office, a label for the account, the overpaid amount and the destination
        // offices.
        var ledger = new FakeLedger()
            .On("GET", "accounttransfers/template?fromAccountId=9&fromAccountType=1", """
                {"fromClient":{"id":5,"officeId":2,"displayName":"Ann Okello"},
                 "fromAccount":{"id":9,"productName":"Boda Loan","accountNo":"000000009"},"transferAmount":20500,
                 "toOfficeOptions":[{"id":2,"name":"Gulu"}]}
                """)
            .On("POST", "accounttransfers", """{"resourceId":81}""");
        var api = await ledger.SignedInAsync();

        // The last three arguments are passed as null and add nothing to the template query.
        var template = await TransfersApi.TransferTemplateAsync(api, 9, 1, null, null, null);
        // The destination is savings account 12 (type 2) of the same client, in the office taken
        // from the template, and the amount is the template's 20500.
        var request = new NewTransfer
        {
            FromAccountId = 9, FromAccountType = 1, FromClientId = template.FromClientId, FromOfficeId = template.FromOfficeId,
            ToOfficeId = template.Offices[0].Id, ToClientId = 5, ToAccountType = 2, ToAccountId = 12,
            Amount = template.Amount, Date = new DateTime(2025, 3, 10), Description = " Overpayment refund ",
        };
        // Validating against a reference date equal to the transfer date returns no messages, so
        // the request goes ahead.
        Assert.Empty(TransfersApi.Validate(request, new DateTime(2025, 3, 10)));
        await TransfersApi.TransferAsync(api, request);

        // FromAccount joins the product name and the account number with a space.
        Assert.Equal((5L, 2L, "Boda Loan 000000009", 20500m), (template.FromClientId, template.FromOfficeId,
            template.FromAccount, template.Amount));
        Assert.Equal([new Option(2, "Gulu")], template.Offices);
        // This body has the savings-to-loan layout with the types swapped: fromAccountType "1" as
        // a string and toAccountType 2 as a number. The description is trimmed.
        AssertBody("""
            {"fromAccountId":9,"fromAccountType":"1","fromClientId":5,"fromOfficeId":2,"toOfficeId":2,"toClientId":5,
             "toAccountType":2,"toAccountId":12,"transferAmount":20500,"transferDate":"2025-03-10",
             "transferDescription":"Overpayment refund","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "accounttransfers"));
    }

    // Export the loan statement
    [Fact]
    public async Task ExportingTheLoanStatementDownloadsTheClientLoanTransactionsReport()
    {
        // A statement is the Client Loan Transactions report as a PDF: exportPDF=true comes first,
        // then the parameters in the order the dictionary lists them.
        var ledger = new FakeLedger().On("GET", "runreports/Client Loan Transactions?exportPDF=true&R_loanId=9"
            + "&R_startDate=2025-02-10&R_endDate=2025-03-10&R_showAccruals=false&R_showReversed=true", "%PDF-statement");
        var api = await ledger.SignedInAsync();

        var bytes = await ReportsApi.ExportReportAsync(api, "Client Loan Transactions", new Dictionary<string, string>
        {
            ["R_loanId"] = "9", ["R_startDate"] = "2025-02-10", ["R_endDate"] = "2025-03-10",
            ["R_showAccruals"] = "false", ["R_showReversed"] = "true",
        }, pdf: true);

        Assert.Equal("%PDF-statement", Encoding.UTF8.GetString(bytes));
    }

    // View a loan transaction; undo, chargeback or edit it; download the receipt
    [Fact]
    public async Task ALoanTransactionShowsItsFieldsAndIsUndoneChargedBackOrEdited()
    {
        // Transaction 32 is a live repayment paid in cash. Its type id and repayment flag, the
        // payment detail and the portions feed the field list and the three allowed actions. The
        // other routes take the undo, chargeback and edit commands on the same transaction.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/transactions/32", """
                {"id":32,"type":{"id":2,"code":"loanTransactionType.repayment","value":"Repayment","repayment":true},
                 "date":[2025,3,10],"amount":155000,"principalPortion":125000,"interestPortion":30000,"feeChargesPortion":0,
                 "outstandingLoanBalance":1375000,"paymentDetailData":{"paymentType":{"name":"Cash"},"receiptNumber":"RCT-9"}}
                """)
            .On("GET", "runreports/Loan Transaction Receipt?exportPDF=true&R_transactionId=32", "%PDF-receipt")
            .On("POST", "loans/9/transactions/32?command=undo", """{"resourceId":32}""")
            .On("GET", "paymenttypes", PaymentTypes)
            .On("POST", "loans/9/transactions/32?command=chargeback", """{"resourceId":34}""")
            .On("POST", "loans/9/transactions/32?command=modify", """{"resourceId":32}""");
        var api = await ledger.SignedInAsync();

        // LoanTransactionAsync returns the type name and id, the date as a DateTime, the amount as
        // a long, the can-do flags, and a field list.
        var txn = await LoanTransactionsApi.LoanTransactionAsync(api, 9, 32);
        // The receipt is asked for by the transaction's own id, 32.
        var receipt = await ReportsApi.ExportReportAsync(api, "Loan Transaction Receipt",
            new Dictionary<string, string> { ["R_transactionId"] = txn.Id.ToString() }, pdf: true);
        // Undo takes the whole transaction so it can choose the command from its type and send its
        // date; an empty note adds nothing.
        await LoanTransactionsApi.UndoLoanTransactionAsync(api, 9, txn, "");
        // The payment types come through ClientCharges here, answered by the same route as
        // LoanApprovalApi's choices.
        var types = await ClientCharges.PaymentTypesAsync(api);
        // A chargeback of 50,000 with the first payment type, id 1.
        await LoanTransactionsApi.ChargebackAsync(api, 9, txn.Id, 50_000, types[0].Id);
        // Editing gives a new date and amount, and the null note is left out.
        await LoanTransactionsApi.ModifyLoanTransactionAsync(api, 9, txn.Id, new DateTime(2025, 3, 11), 150_000, null);

        // The date array becomes a DateTime and the amount a long.
        Assert.Equal(("Repayment", 2, new DateTime(2025, 3, 10), 155_000L), (txn.Type, txn.TypeId, txn.Date, txn.Amount));
        // A live repayment with no chargebacks yet may be undone, charged back and edited, and its
        // chargeback limit is its full amount.
        Assert.Equal((true, true, true, 155_000L), (txn.CanUndo, txn.CanChargeback, txn.CanEdit, txn.ChargebackAllowed));
        // Fields come in a fixed order with labels, and amounts carry (UGX) and separators. The
        // zero fee portion is not listed. The payment type name and receipt number come from
        // paymentDetailData, and Status reads Active because the transaction is not reversed.
        Assert.Equal(["ID: 32", "Transaction Type: Repayment", "Transaction Date: 10 Mar 2025", "Amount (UGX): 155,000",
            "Principal (UGX): 125,000", "Interest (UGX): 30,000", "Outstanding (UGX): 1,375,000", "Payment Type: Cash",
            "Receipt Number: RCT-9", "Status: Active"], txn.Fields.Select(f => $"{f.Key}: {f.Value}"));
        Assert.Equal("%PDF-receipt", Encoding.UTF8.GetString(receipt));
        // A repayment is undone with command=undo on the transaction, sending its own date, amount
        // 0, locale and format.
        AssertBody("""{"transactionDate":"2025-03-10","transactionAmount":0,"locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "loans/9/transactions/32?command=undo"));
        // The chargeback body has no date, only the amount, the payment type and the locale.
        AssertBody("""{"transactionAmount":50000,"paymentTypeId":1,"locale":"en"}""",
            ledger.Request("POST", "loans/9/transactions/32?command=chargeback"));
        // Modifying sends the new date as yyyy-MM-dd and the new amount.
        AssertBody("""{"transactionDate":"2025-03-11","transactionAmount":150000,"locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "loans/9/transactions/32?command=modify"));
    }

    // Loan charges: add, waive, collect
    [Fact]
    public async Task LoanChargesAreListedAddedWaivedAndPaid()
    {
        // Charge 21 is fully paid and has a due date and a collection time. Charge 22 has neither,
        // so its card lacks those fields, and with waived false and no paid flag it carries no
        // tag.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/charges", """
                [{"id":21,"name":"Processing Fee","amount":15000,"amountOutstanding":0,"dueDate":[2025,3,15],
                  "chargeTimeType":{"value":"Specified due date"},"paid":true},
                 {"id":22,"name":"Late Fee","amount":5000,"amountOutstanding":5000,"waived":false}]
                """)
            .On("GET", "loans/9/charges/template", """{"chargeOptions":[{"id":4,"name":"Processing Fee"}]}""")
            .On("POST", "loans/9/charges", """{"resourceId":23}""")
            .On("POST", "loans/9/charges/22?command=waive", """{"resourceId":22}""")
            .On("POST", "loans/9/charges/22?command=pay", """{"resourceId":22}""");
        var api = await ledger.SignedInAsync();

        // LoanChargesAsync turns each charge into a card; cards[1] is the unpaid late fee acted on
        // below.
        var cards = await EntityRecordsApi.LoanChargesAsync(api, 9);
        var options = await EntityRecordsApi.LoanChargeOptionsAsync(api, 9);
        // AddLoanChargeAsync takes the charge definition id from the template options, the amount
        // and a due date.
        await EntityRecordsApi.AddLoanChargeAsync(api, 9, options[0].Id, 15_000, new DateTime(2025, 3, 20));
        // Waive and pay both address charge 22 by its loan charge id, not by its charge definition
        // id.
        await EntityRecordsApi.WaiveLoanChargeAsync(api, 9, cards[1].Id);
        // Paying a charge needs only the date it was paid.
        await EntityRecordsApi.PayLoanChargeAsync(api, 9, cards[1].Id, new DateTime(2025, 3, 21));

        // Amounts carry (UGX) and separators, zero shows as 0, and the paid flag becomes the Paid
        // tag.
        AssertCard("Processing Fee", ["Paid"], ["Amount (UGX): 15,000", "Outstanding (UGX): 0", "Due Date: 15 Mar 2025",
            "Charged At: Specified due date"], cards[0]);
        AssertCard("Late Fee", [], ["Amount (UGX): 5,000", "Outstanding (UGX): 5,000"], cards[1]);
        Assert.Equal([new Option(4, "Processing Fee")], options);
        // The due date goes out as yyyy-MM-dd, with the locale and format alongside.
        AssertBody("""{"chargeId":4,"amount":15000,"locale":"en","dateFormat":"yyyy-MM-dd","dueDate":"2025-03-20"}""",
            ledger.Request("POST", "loans/9/charges"));
        // Waiving sends an empty object.
        AssertBody("{}", ledger.Request("POST", "loans/9/charges/22?command=waive"));
        AssertBody("""{"transactionDate":"2025-03-21","locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "loans/9/charges/22?command=pay"));
    }

    // Loan details: guarantors, terms, collateral, tranches, delinquency, original schedule (DetailsSections)
    [Fact]
    public async Task LoanDetailsReadEverySectionFromItsOwnCall()
    {
        // Each details section has its own route. Collateral 71 is joined to its detail row by
        // collateralId, and only the first of the two tranches has an actual date. The delinquency
        // tag has not been lifted, and the original schedule's first period has no period number.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/guarantors", """
                [{"id":61,"firstname":"Peter","lastname":"Mugisha","guarantorType":{"value":"Customer"},
                  "clientRelationshipType":{"name":"Brother"},"mobileNumber":"256772000222","status":true},
                 {"id":62,"status":false}]
                """)
            .On("GET", "loans/9", """
                {"id":9,"annualInterestRate":30,"interestRatePerPeriod":2.5,"interestRateFrequencyType":{"value":"Per month"},
                 "numberOfRepayments":12,"repaymentEvery":1,"repaymentFrequencyType":{"value":"Months"},
                 "isEqualAmortization":false,"timeline":{"submittedOnDate":[2025,3,1]}}
                """)
            .On("GET", "loans/9/collaterals", """
                [{"id":71,"type":{"id":3,"name":"Freehold Land Title"},"value":25000000,"description":"Plot in Gulu"}]
                """)
            .On("GET", "loans/9/collateral-details", """
                {"details":[{"collateralId":71,"tenureLabel":"Freehold","forcedSaleValue":18000000,"reference":"GULU/123",
                  "registrationNumber":"REG-9","registrationKindLabel":"Mortgage","valuedOn":[2025,2,20],"spouseConsent":true}]}
                """)
            .On("GET", "loans/9?associations=multiDisburseDetails,loanTermVariations", """
                {"disbursementDetails":[
                  {"id":1,"expectedDisbursementDate":[2025,3,10],"principal":1000000,"actualDisbursementDate":[2025,3,10]},
                  {"id":2,"expectedDisbursementDate":[2025,4,10],"principal":500000,"actualDisbursementDate":null}]}
                """)
            .On("GET", "loans/9/delinquencytags", """
                [{"id":5,"delinquencyRange":{"classification":"30-60 days"},"addedOnDate":[2025,5,1],"liftedOnDate":null}]
                """)
            .On("GET", "loans/9?associations=originalSchedule", """
                {"originalSchedule":{"periods":[{"dueDate":[2025,3,10]},
                  {"period":1,"dueDate":[2025,4,10],"principalDue":125000,"interestDue":37500,"totalDueForPeriod":162500}]}}
                """);
        var api = await ledger.SignedInAsync();

        // GuarantorsAsync makes one card per guarantor, removed ones included.
        var guarantors = await LoanDetailsApi.GuarantorsAsync(api, 9);
        // AccountDetailAsync builds all its cards from the loan answer alone.
        var terms = await LoanTermsApi.AccountDetailAsync(api, 9);
        var collateral = await LoanCollateralApi.CollateralCardsAsync(api, 9);
        // Tranches and term variations come from one call; this answer has no loanTermVariations,
        // so the second list is empty.
        var (tranches, variations) = await LoanDetailsApi.LoanExtrasAsync(api, 9);
        var delinquency = await LoanDetailsApi.DelinquencyHistoryAsync(api, 9);
        var original = await LoanDetailsApi.OriginalScheduleAsync(api, 9);

        // The mobile number 256772000222 shows as +256 772000222, and the type and relationship
        // names come from nested objects.
        AssertCard("Peter Mugisha", [], ["Type: Customer", "Relationship: Brother", "Mobile Number: +256 772000222"], guarantors[0]);
        // A guarantor with status false and no names is titled Guarantor and tagged Removed, with
        // no fields.
        AssertCard("Guarantor", ["Removed"], [], guarantors[1]);
        // The three cards come in this order; the third, Interest, is not checked field by field.
        Assert.Equal(["Loan Details", "Repayment Terms", "Interest"], terms.Select(c => c.Title));
        // The annual rate and the per-period rate share one field, with the frequency text
        // title-cased from Per month to Per Month. The submitted date array shows as day, short
        // month and year.
        AssertCard("Loan Details", [], ["Interest: 30% per annum (2.5% Per Month)", "Number of Repayments: 12",
            "Submitted On: 1 Mar 2025"], terms[0]);
        AssertCard("Repayment Terms", [], ["Repayments: 12 every 1 Months", "Equal Amortization: No"], terms[1]);
        // The card joins the collateral row and its detail row: the type name is the title, and
        // three labels become tags. The market value, the forced-sale value and the other details
        // become fields, with money in UGX.
        AssertCard("Freehold Land Title", ["Freehold", "Registered", "Spouse Consented"], ["Market Value (UGX): 25,000,000",
            "Forced-Sale Value (UGX): 18,000,000", "Title or Plot No.: GULU/123", "Valued On: 20 Feb 2025",
            "Registered As: Mortgage", "Registration No.: REG-9", "Description: Plot in Gulu"], Assert.Single(collateral));
        // A tranche is titled by its expected date, and an actual disbursement date adds the
        // Disbursed tag and a Disbursed On field.
        AssertCard("Tranche 10 Mar 2025", ["Disbursed"], ["Principal (UGX): 1,000,000", "Disbursed On: 10 Mar 2025"], tranches[0]);
        // With actualDisbursementDate null, the tranche has no tag and shows only its principal.
        AssertCard("Tranche 10 Apr 2025", [], ["Principal (UGX): 500,000"], tranches[1]);
        Assert.Empty(variations);
        // The classification is the title, and the null liftedOnDate adds no field.
        AssertCard("30-60 days", [], ["Added On: 1 May 2025"], Assert.Single(delinquency));
        // The period numbered 1 is kept and titled with its number and due date, while the
        // numberless first period is dropped.
        AssertCard("Instalment 1, 10 Apr 2025", [], ["Principal (UGX): 125,000", "Interest (UGX): 37,500",
            "Total (UGX): 162,500"], Assert.Single(original));
    }

    // Loan details: add a guarantor pledging savings, then remove one (DetailsSections.AddGuarantorAsync, RemoveGuarantor)
    [Fact]
    public async Task AddingAGuarantorFindsTheCustomerReadsTheirStandingAndPostsThePledge()
    {
        // The guarantor flow searches clients, reads the allowed relationships, reads the
        // candidate's accounts and standing, posts the pledge, and then removes another guarantor.
        const string Search = "R_officeId=-1&R_status=300&R_search=Mugisha&R_fromDate=&R_toDate=";
        // Client search has its own report and count report, paged the same way as the loan
        // search.
        var ledger = new FakeLedger()
            .On("GET", "runreports/Clients Search?" + Search + "&R_maxResults=50&R_offsetRows=0",
                Report(["client_id", "customer_no", "client_name"], [6, "C006", "Peter Mugisha"]))
            .On("GET", "runreports/Clients Search Count?" + Search + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [1]))
            .On("GET", "loans/9/guarantors/template", """{"allowedClientRelationshipTypes":[{"id":31,"name":"Brother"}]}""")
            .On("GET", "loans/9/guarantors/accounts/template?clientId=6", """
                {"accountLinkingOptions":[{"id":12,"productName":"Voluntary Savings","accountNo":"SV012"},
                  {"id":13,"productName":"Fixed","accountNo":"FD013"}]}
                """)
            .On("GET", "clients/6/accounts", """
                {"savingsAccounts":[{"id":12,"status":{"active":true},"accountBalance":400000},
                  {"id":14,"status":{"active":true},"accountBalance":100000},{"id":13,"status":{"active":false},"accountBalance":900000}],
                 "loanAccounts":[{"inArrears":true},{"inArrears":false}]}
                """)
            .On("GET", "clients/6/obligeedetails", """
                [{"guaranteeAmount":500000,"amountReleased":200000},{"guaranteeAmount":100000,"amountReleased":100000}]
                """)
            .On("POST", "loans/9/guarantors", """{"resourceId":63}""")
            .On("DELETE", "loans/9/guarantors/61", """{"resourceId":61}""");
        var api = await ledger.SignedInAsync();

        // The client filters are office -1, status 300, the trimmed search text and blank dates,
        // with offset 0 and size 50.
        var found = await ClientsApi.SearchAsync(api, new ClientFilters(-1L, 300, " Mugisha ", "", ""), 0, 50, default);
        var relationships = await LoanDetailsApi.GuarantorRelationshipsAsync(api, 9);
        // The pledge read combines the template's account linking options with the candidate's
        // accounts and obligee details. Savings sums active balances, 400,000 plus 100,000 giving
        // 500,000, with the inactive 900,000 excluded. Guaranteed keeps only what is still held:
        // 500,000 less 200,000 released gives 300,000, and the fully released guarantee is counted
        // nowhere.
        var pledge = await LoanDetailsApi.GuarantorPledgeAsync(api, 9, found.Rows[0].ClientId);
        // The pledge draws on the first offered account, 12, for 200,000.
        await LoanDetailsApi.AddGuarantorAsync(api, 9, found.Rows[0].ClientId, relationships[0].Id,
            pledge.Accounts[0].Id, 200_000);
        // Removing a guarantor needs only its id.
        await LoanDetailsApi.RemoveGuarantorAsync(api, 9, 61);

        Assert.Equal([new Option(31, "Brother")], relationships);
        // The linking options decide what is offered; only an active account's balance is known.
        Assert.Equal([new PledgeAccount(12, "Voluntary Savings SV012", 400000), new PledgeAccount(13, "Fixed FD013", null)],
            pledge.Accounts);
        // One guarantee still held for 300,000, one loan in arrears out of two, savings of
        // 500,000, and PledgeHeld true for this candidate.
        Assert.Equal((1, 300_000m, 1, 500_000m, true),
            (pledge.Guarantees, pledge.Guaranteed, pledge.LoansInArrears, pledge.Savings, pledge.PledgeHeld));
        // guarantorTypeId is 1 and the candidate's client id goes as entityId, together with the
        // relationship id, the savings account id and the pledged amount.
        AssertBody("""
            {"guarantorTypeId":1,"entityId":6,"locale":"en","clientRelationshipTypeId":31,"savingsId":12,"amount":200000}
            """, ledger.Request("POST", "loans/9/guarantors"));
        // The delete is checked only by having been made exactly once.
        Assert.Single(ledger.Calls, c => c.Method == "DELETE" && c.Path == "loans/9/guarantors/61");
    }

    // Loan details: add, edit and delete collateral (Collateral(long?), DeleteCollateral)
    [Fact]
    public async Task CollateralIsAddedWithoutBlanksEditedWithBlanksClearedAndDeleted()
    {
        // The collateral forms read the types from the collateral template and the tenure and
        // registration choices from collateral-details. That answer also holds the land details of
        // collateral 71 that the edit form needs.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/collaterals/template", """
                {"allowedCollateralTypes":[{"id":3,"name":"Freehold Land Title"},{"id":4,"name":"Motorcycle"}]}
                """)
            .On("GET", "loans/9/collateral-details", """
                {"tenureOptions":[{"code":"FREEHOLD","label":"Freehold"}],
                 "registrationOptions":[{"code":"MORTGAGE","label":"Mortgage"}],
                 "details":[{"collateralId":71,"tenure":"FREEHOLD","reference":"GULU/123"}]}
                """)
            .On("GET", "loans/9/collaterals", """[{"id":71,"type":{"id":3},"value":25000000.9,"description":"Plot"}]""")
            .On("POST", "loans/9/collaterals", """{"resourceId":72}""")
            .On("PUT", "loans/9/collaterals/71", """{"resourceId":71}""")
            .On("DELETE", "loans/9/collaterals/71", """{"resourceId":71}""");
        var api = await ledger.SignedInAsync();

        // CollateralOptionsAsync returns the types as id and name options, and the tenures and
        // registrations as code and label options.
        var options = await LoanCollateralApi.CollateralOptionsAsync(api, 9);
        // A new motorcycle: no land fields, and the optional ones left blank.
        await LoanCollateralApi.AddCollateralAsync(api, 9, new CollateralInput(4, 3_000_000, null, " Bajaj Boxer ",
            null!, "UBA 123X", "", "", null, "2025-02-20", "", null!, "", null!));
        // CollateralRecordAsync joins collaterals entry 71 with its detail row; the value
        // 25000000.9 reads as 25,000,000, and the detail row stays available as JSON in Details.
        var record = await LoanCollateralApi.CollateralRecordAsync(api, 9, 71);
        // Editing passes the blanks and null dates on, and here they go out as empty strings,
        // unlike in the add above, where they are left out.
        await LoanCollateralApi.UpdateCollateralAsync(api, 9, record!.Id, new CollateralInput(record.TypeId, 26_000_000,
            18_000_000, record.Description, "FREEHOLD", "GULU/123", "", "", true, null!, "", "MORTGAGE", "REG-9", null!));
        await LoanCollateralApi.DeleteCollateralAsync(api, 9, 71);

        Assert.Equal([new Option(3, "Freehold Land Title"), new Option(4, "Motorcycle")], options.Types);
        Assert.Equal([new CodeOption("FREEHOLD", "Freehold")], options.Tenures);
        Assert.Equal([new CodeOption("MORTGAGE", "Mortgage")], options.Registrations);
        // IsLand is decided from the type name: the land title type counts as land and the
        // motorcycle type does not.
        Assert.True(LoanCollateralApi.IsLand(options.Types[0].Name));
        Assert.False(LoanCollateralApi.IsLand(options.Types[1].Name));
        // The add body keeps only filled fields: type, value, trimmed description, reference and
        // valuedOn, plus locale and format. The forced-sale value, tenure, spouse consent and the
        // empty strings are gone.
        AssertBody("""
            {"collateralTypeId":4,"value":3000000,"description":"Bajaj Boxer","reference":"UBA 123X",
             "valuedOn":"2025-02-20","locale":"en","dateFormat":"yyyy-MM-dd"}
            """, ledger.Request("POST", "loans/9/collaterals"));
        // Details is a JsonElement, so the tenure is read with GetProperty.
        Assert.Equal((71L, 3L, 25_000_000L, "Plot", "FREEHOLD"),
            (record.Id, record.TypeId, record.Value, record.Description, record.Details.GetProperty("tenure").GetString()));
        // Every detail field is present on edit, the nulls and blanks as empty strings and
        // spouseConsent as true.
        AssertBody("""
            {"collateralTypeId":3,"value":26000000,"description":"Plot","forcedSaleValue":18000000,"tenure":"FREEHOLD",
             "reference":"GULU/123","location":"","ownerName":"","spouseConsent":true,"valuedOn":"","valuer":"",
             "registrationKind":"MORTGAGE","registrationNumber":"REG-9","registeredOn":"","locale":"en","dateFormat":"yyyy-MM-dd"}
            """, ledger.Request("PUT", "loans/9/collaterals/71"));
        Assert.Single(ledger.Calls, c => c.Method == "DELETE" && c.Path == "loans/9/collaterals/71");
    }

    // Qualifications: run a CRB check, view the bureau report, run an AI pre-qualification (QualificationTab, CrbReport)
    [Fact]
    public async Task QualificationsShowTheCrbSummaryRunACheckReadTheReportAndAskForAnAssessment()
    {
        // The qualifications answer drives a summary card plus one card per CRB check. The CRB
        // report's reportData is a JSON object encoded as a string inside the JSON.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/qualifications", """
                {"crbCheck":"REQUIRED","crbFee":5000,"crbSatisfied":true,"clientId":5,
                 "crbChecks":[{"id":41,"status":"COMPLETED","creditScore":650,"providerName":"Metropol"}]}
                """)
            .On("POST", "loans/9/crb-checks", """{"resourceId":42}""")
            .On("GET", "loans/9/crb-checks/41", """
                {"customerName":"Ann Okello","nationalId":"CM900",
                 "reportData":"{\"full_name\":\"ANN OKELLO\",\"credit_score\":650,\"loan_amount_ugx\":1500000,\"remarks\":null}"}
                """)
            .On("GET", "loans/9/ai-prequalification", """
                [{"id":8,"createdDate":[2025,3,2],"status":"COMPLETED","decision":"PREQUALIFIED","score":81,
                  "requestedAmount":1500000,"requestedByName":"Ann"}]
                """)
            .On("POST", "loans/9/ai-prequalification", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // QualificationsAsync returns the rule, the client id, the formatted fee, whether any
        // check is pending, and the cards.
        var view = await LoanQualifications.QualificationsAsync(api, 9);
        await LoanQualifications.RunLoanCrbCheckAsync(api, 9);
        // Cards[1] is the first check card after the summary card, and its Id, 41, addresses the
        // report.
        var report = await LoanQualifications.CrbReportAsync(api, 9, view.Cards[1].Id);
        var assessments = await LoanQualifications.AiAssessmentsAsync(api, 9);
        await LoanQualifications.RunAiAssessmentAsync(api, 9);

        // crbFee 5000 comes back formatted as 5,000, and no check is pending.
        Assert.Equal(("REQUIRED", 5L, "5,000", false), (view.CrbCheck, view.ClientId, view.Fee, view.AnyPending));
        // The satisfied rule shows as Ready for Approval, REQUIRED reads as Required Before
        // Approval, and the latest score is the completed check's 650.
        AssertCard("CRB Check", ["Ready for Approval"], ["Product Rule: Required Before Approval", "Latest Score: 650",
            "Fee per Check (UGX): 5,000"], view.Cards[0]);
        Assert.Equal(41, view.Cards[1].Id);
        // Running a check sends checkAllRelations true.
        AssertBody("""{"checkAllRelations":true}""", ledger.Request("POST", "loans/9/crb-checks"));
        // The report lists the customer name and national id, then the decoded reportData keys
        // turned into words, with UGX in capitals, amounts with separators and a null remark as a
        // dash. full_name does not appear.
        Assert.Equal(["Customer: Ann Okello", "National ID: CM900", "Credit Score: 650", "Loan Amount UGX: 1,500,000",
            "Remarks: –"], report.Select(r => $"{r.Key}: {r.Value}"));
        // The title is AI Assessment and the created date. Status COMPLETED and decision
        // PREQUALIFIED become the Completed and Qualified tags, and the score is out of 100.
        AssertCard("AI Assessment, 2 Mar 2025", ["Completed", "Qualified"], ["Score: 81 / 100",
            "Amount Assessed (UGX): 1,500,000", "Requested By: Ann"], Assert.Single(assessments));
        // Asking for an assessment posts an empty object.
        AssertBody("{}", ledger.Request("POST", "loans/9/ai-prequalification"));
    }

    // Loan reschedule requests: approve or reject
    [Fact]
    public async Task RescheduleRequestsAreListedAndOnlyAPendingOneIsDecided()
    {
        // Only request 3 is flagged pendingApproval; request 2 has only a status value.
        var ledger = new FakeLedger()
            .On("GET", "rescheduleloans?loanId=9", """
                [{"id":3,"statusEnum":{"pendingApproval":true,"value":"Submitted and pending approval"},
                  "rescheduleFromDate":[2025,4,10],"rescheduleReasonCodeValue":{"name":"Crop failure"}},
                 {"id":2,"statusEnum":{"value":"Rejected"}}]
                """)
            .On("POST", "rescheduleloans/3?command=approve", """{"resourceId":3}""")
            .On("POST", "rescheduleloans/3?command=reject", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // The cards follow the answer's order.
        var cards = await LoanTabsApi.ReschedulesAsync(api, 9);
        // true approves and false rejects; both take the decision date.
        await LoanTabsApi.RescheduleCommandAsync(api, cards[0].Id, true, new DateTime(2025, 3, 12));
        await LoanTabsApi.RescheduleCommandAsync(api, cards[0].Id, false, new DateTime(2025, 3, 12));

        // The title is Reschedule and the id. The pending status shows as Pending Approval rather
        // than its long value, and the from date and reason become fields.
        AssertCard("Reschedule 3", ["Pending Approval"], ["From Date: 10 Apr 2025", "Reason: Crop failure"], cards[0]);
        // The rejected request takes its status value as its tag and has no fields.
        AssertCard("Reschedule 2", ["Rejected"], [], cards[1]);
        // IsPending follows the pendingApproval flag card by card.
        Assert.Equal([true, false], cards.Select(LoanTabsApi.IsPending));
        // Approval sends the date as approvedOnDate and rejection as rejectedOnDate.
        AssertBody("""{"approvedOnDate":"2025-03-12","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "rescheduleloans/3?command=approve"));
        AssertBody("""{"rejectedOnDate":"2025-03-12","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "rescheduleloans/3?command=reject"));
    }

    // Read-only loan tabs: overdue charges, floating rates, deferred income, buy-down fees, external asset owner
    [Fact]
    public async Task TheReadOnlyTabsReadTheirListsAsCards()
    {
        // Overdue charges and rate periods come from the same all-associations loan call the
        // account page uses; the other tabs each have their own route.
        var ledger = new FakeLedger()
            .On("GET", "loans/9?associations=all&exclude=guarantors,futureSchedule", """
                {"overdueCharges":[{"name":"Late Fee","chargeCalculationType":{"value":"Flat"},"amount":5000,
                   "chargeTimeType":{"value":"Overdue Fees"}}],
                 "interestRatesPeriods":[{"fromDate":[2025,1,1],"effectiveInterestRate":30},{"effectiveInterestRate":28.5}]}
                """)
            .On("GET", "loans/9/deferredincome", """
                {"capitalizedIncomeData":[{"amount":50000,"amortizedAmount":10000,"unrecognizedAmount":40000}]}
                """)
            .On("GET", "loans/9/buydown-fees", """[{"buyDownFeeDate":[2025,3,1],"buyDownFeeAmount":20000,"amortizedAmount":5000}]""")
            .On("GET", "external-asset-owners/transfers?loanId=9", """
                {"content":[{"transferId":4,"status":"ACTIVE","owner":{"externalId":"OWN-1"},"transferExternalId":"TR-4",
                  "effectiveFrom":[2025,3,1],"details":{"totalOutstanding":1200000}}]}
                """);
        var api = await ledger.SignedInAsync();

        // Both lists come from the one loan call.
        var (overdue, rates) = await LoanTabsApi.OverdueAndRatesAsync(api, 9);
        var deferred = await LoanTabsApi.DeferredIncomeAsync(api, 9);
        var buyDown = await LoanTabsApi.BuyDownFeesAsync(api, 9);
        var owners = await LoanTabsApi.AssetTransfersAsync(api, 9);

        AssertCard("Late Fee", [], ["Type: Flat", "Amount: 5,000", "Collected On: Overdue Fees"], Assert.Single(overdue));
        // A rate period with a fromDate is titled From and the date, and its rate is printed with
        // a percent sign.
        AssertCard("From 1 Jan 2025", [], ["Interest Rate: 30%"], rates[0]);
        // A rate period without a fromDate is titled by its position counting from 1, so the
        // second is Period 2; 28.5 keeps its decimal.
        AssertCard("Period 2", [], ["Interest Rate: 28.5%"], rates[1]);
        // Capitalized income items are titled by their position counting from 1.
        AssertCard("Capitalized Income 1", [], ["Amount (UGX): 50,000", "Amortized (UGX): 10,000",
            "Unrecognized (UGX): 40,000"], Assert.Single(deferred));
        // Buy-down fees are titled by their date alone.
        AssertCard("1 Mar 2025", [], ["Amount (UGX): 20,000", "Amortized (UGX): 5,000"], Assert.Single(buyDown));
        // The owner's externalId makes the title, status ACTIVE the Active tag, and
        // totalOutstanding from details a UGX field.
        AssertCard("Owner OWN-1", ["Active"], ["Transfer External ID: TR-4", "Effective From: 1 Mar 2025",
            "Total Outstanding (UGX): 1,200,000"], Assert.Single(owners));
    }

    // Loan notes and documents (EntityTabs on "loans/{id}")
    [Fact]
    public async Task LoanNotesAndDocumentsAreKeptOnTheLoan()
    {
        // Notes and documents go through the generic EntityRecordsApi helpers, addressed by the
        // resource path loans/9.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/notes", """
                [{"id":1,"note":"Visited the business","createdByUsername":"ann","createdOn":"2025-03-02T10:00:00"}]
                """)
            .On("POST", "loans/9/notes", """{"resourceId":2}""")
            .On("PUT", "loans/9/notes/1", """{"resourceId":1}""")
            .On("DELETE", "loans/9/notes/1", """{"resourceId":1}""")
            .On("GET", "loans/9/documents", """[{"id":3,"name":"Title Deed","fileName":"deed.pdf"}]""")
            .On("POST", "loans/9/documents", """{"resourceId":4}""")
            .On("GET", "loans/9/documents/3/attachment", "%PDF-deed")
            .On("DELETE", "loans/9/documents/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // The note's text becomes the card title; its creator and the date part of createdOn
        // become fields.
        var notes = await EntityRecordsApi.NotesOfAsync(api, "loans/9");
        // New and edited note text is trimmed before sending.
        await EntityRecordsApi.AddNoteOnAsync(api, "loans/9", " Called the guarantor ");
        await EntityRecordsApi.EditNoteOnAsync(api, "loans/9", notes[0].Id, "Visited the shop ");
        await EntityRecordsApi.DeleteNoteOnAsync(api, "loans/9", notes[0].Id);
        var documents = await EntityRecordsApi.DocumentsOfAsync(api, "loans/9");
        // The upload takes a padded name, the file bytes and the file name.
        await EntityRecordsApi.UploadDocumentOnAsync(api, "loans/9", " Title Deed ", "%PDF-1.7"u8.ToArray(), "deed.pdf");
        // The download returns the attachment route's body bytes.
        var file = await EntityRecordsApi.DownloadDocumentOfAsync(api, "loans/9", documents[0].Id);
        await EntityRecordsApi.DeleteDocumentOnAsync(api, "loans/9", documents[0].Id);

        AssertCard("Visited the business", [], ["Created By: ann", "Created On: 2 Mar 2025"], Assert.Single(notes));
        AssertBody("""{"note":"Called the guarantor"}""", ledger.Request("POST", "loans/9/notes"));
        AssertBody("""{"note":"Visited the shop"}""", ledger.Request("PUT", "loans/9/notes/1"));
        AssertCard("Title Deed", [], ["File: deed.pdf"], Assert.Single(documents));
        // The upload body is checked only for containing the name and the file name.
        var upload = ledger.Request("POST", "loans/9/documents").Body;
        Assert.Contains("Title Deed", upload);
        Assert.Contains("deed.pdf", upload);
        Assert.Equal("%PDF-deed", Encoding.UTF8.GetString(file));
        // The two deletes happen in the order called, the note first.
        Assert.Equal(["DELETE loans/9/notes/1", "DELETE loans/9/documents/3"],
            ledger.Calls.Where(c => c.Method == "DELETE").Select(c => $"{c.Method} {c.Path}"));
    }

    // Loan data tables (DatatablesPanel("m_loan"))
    [Fact]
    public async Task LoanDataTablesListTheLoansTablesTheirEntryAndAddOne()
    {
        // The table definition lists its columns and their display types. The entry answer is a
        // generic result set with column headers and one row: loan id 9, purpose code 51 and a
        // date array.
        var ledger = new FakeLedger()
            .On("GET", "datatables?apptable=m_loan", """
                [{"registeredTableName":"loan_purpose","applicationTableName":"m_loan","columnHeaderData":[
                   {"columnName":"loan_id","columnDisplayType":"INTEGER","isColumnNullable":false,"isColumnPrimaryKey":true},
                   {"columnName":"purpose","columnDisplayType":"CODELOOKUP","isColumnNullable":false,
                    "columnValues":[{"id":51,"value":"Boda Boda"}]},
                   {"columnName":"visited_on","columnDisplayType":"DATE"}]}]
                """)
            .On("GET", "datatables/loan_purpose/9?genericResultSet=true", """
                {"columnHeaders":[{"columnName":"loan_id"},{"columnName":"purpose"},{"columnName":"visited_on"}],
                 "data":[{"row":[9,51,[2025,3,2]]}]}
                """)
            .On("POST", "datatables/loan_purpose/9?genericResultSet=true", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // Single also requires exactly one table registered for m_loan.
        var table = Assert.Single(await DatatablesApi.DatatablesAsync(api, "m_loan"));
        // EntriesAsync needs the table definition to read the values, such as finding code 51 in
        // columnValues.
        var entries = await DatatablesApi.EntriesAsync(api, table, 9);
        // Values are keyed by column name; remarks is not a column of this table and is blank.
        await DatatablesApi.AddEntryAsync(api, table, 9, new Dictionary<string, object?>
        {
            ["purpose"] = 51L, ["visited_on"] = new DateTime(2025, 3, 2), ["remarks"] = "",
        });

        // MultiRow is false for this table.
        Assert.Equal(("loan_purpose", false), (table.Name, table.MultiRow));
        // The registered name loan_purpose becomes the title Loan Purpose, code 51 shows as its
        // text, and the date shows as day, short month and year. The loan_id column is not shown.
        AssertCard("Loan Purpose", [], ["Purpose: Boda Boda", "Visited On: 2 Mar 2025"], Assert.Single(entries));
        // The blank remarks is left out, the long code goes as a number, and the date goes as
        // yyyy-MM-dd, after the locale and format.
        AssertBody("""{"locale":"en","dateFormat":"yyyy-MM-dd","purpose":51,"visited_on":"2025-03-02"}""",
            ledger.Request("POST", "datatables/loan_purpose/9?genericResultSet=true"));
    }

    // Loan mobile-money payments (list; resolve one that needs attention)
    [Fact]
    public async Task LoanMobileMoneyPaymentsAreListedAndOneNeedingAttentionIsResolved()
    {
        // Payment 77 needs attention; payment 78 is pending, with little else filled in.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/mobile-money", """
                [{"id":77,"createdDate":[2025,3,10,9,30],"externalId":"MM-77","purposeLabel":"Loan Repayment",
                  "msisdn":"256772000111","amount":155000,"status":"NEEDS_ATTENTION","statusLabel":"Needs Attention",
                  "failureReason":"Posting failed"},
                 {"id":78,"status":"PENDING","amount":1000}]
                """)
            .On("POST", "mobile-money-payments/77?command=resolve", """{"resourceId":77}""");
        var api = await ledger.SignedInAsync();

        // Payments are read by entity path and id, here the loans path.
        var payments = await MobileMoneyApi.MobileMoneyAsync(api, "loans", 9);
        // Resolving as posted with a transaction id and a note passes validation.
        Assert.Empty(MobileMoneyApi.ValidateResolve("POSTED", 505, "Posted by teller"));
        // The note is trimmed before sending.
        await MobileMoneyApi.ResolveAsync(api, payments[0].Id, "POSTED", 505, " Posted by teller ");

        var p = payments[0];
        // A created array with hour and minute shows the time as hh:mm after the date. The amount
        // gets separators, and the status shows its label.
        Assert.Equal(("10 Mar 2025 09:30", "MM-77", "Loan Repayment", "155,000", "Needs Attention", "Posting failed"),
            (p.Created, p.ExternalId, p.Purpose, p.Amount, p.StatusLabel, p.FailureReason));
        // NEEDS_ATTENTION sets NeedsAttention and does not count as in flight.
        Assert.Equal((true, false), (p.NeedsAttention, p.InFlight));
        // A pending payment keeps the panel polling.
        Assert.True(payments[1].InFlight);
        // The body names the resolution, the ledger transaction id and the trimmed note.
        AssertBody("""{"resolution":"POSTED","transactionId":505,"note":"Posted by teller"}""",
            ledger.Request("POST", "mobile-money-payments/77?command=resolve"));
    }

    // ---- Rules, branches and error paths ---------------------------------------------------

    [Fact]
    public async Task TheLedgersOwnMessageSurfacesWhenACallIsRefused()
    {
        // A refused approval answers 400 with a general message and a list of specific errors; a
        // missing transaction answers 404 with only a general message.
        var ledger = new FakeLedger()
            .On("POST", "loans/9?command=approve",
                """{"defaultUserMessage":"Validation errors","errors":[{"defaultUserMessage":"Approval date cannot be before submission."}]}""",
                HttpStatusCode.BadRequest)
            .On("GET", "loans/9/transactions/32", """{"defaultUserMessage":"Transaction 32 does not exist."}""",
                HttpStatusCode.NotFound);
        var api = await ledger.SignedInAsync();

        // Each call is expected to throw ApiException carrying the HTTP status and a message.
        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            LoanApprovalApi.ApproveAsync(api, 9, "2025-01-01", 1_000_000, "", "", null, ""));
        var missing = await Assert.ThrowsAsync<ApiException>(() => LoanTransactionsApi.LoanTransactionAsync(api, 9, 32));
        // The search's count report is not answered, so the whole search fails rather than show a page.
        var search = await Assert.ThrowsAsync<ApiException>(() => LoansApi.SearchLoansAsync(api, new LoanFilters(), 0, 50));

        // With an errors list, the message is the first error's text, not the general Validation
        // errors.
        Assert.Equal((400, "Approval date cannot be before submission."), (refused.Status, refused.Message));
        // Without an errors list, the top-level defaultUserMessage is used.
        Assert.Equal((404, "Transaction 32 does not exist."), (missing.Status, missing.Message));
        // An unrouted call gets the fake ledger's 404, with Not found. as the message.
        Assert.Equal((404, "Not found."), (search.Status, search.Message));
    }

    /// <summary>
    /// An approval summary where only the CRB rule and the collateral answer are routed.
    /// </summary>
    [Fact]
    public async Task TheApprovalSummaryReadsAnOffCheckAndValuesCollateralByValueElseTotal()
    {
        // Collateral is valued by value, falling back to total when value is 0. The first item
        // gives its 500,000 total, and the second gives its 300,000 value, its 900,000 total
        // ignored, so two items total 800,000.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/qualifications", """{"crbCheck":"OFF"}""")
            .On("GET", "loans/9/collaterals", """[{"value":0,"total":500000},{"value":300000,"total":900000}]""");
        var api = await ledger.SignedInAsync();

        var summary = await LoanApprovalApi.ApprovalSummaryAsync(api, 9);

        // The AI and guarantor legs fail (404) and read as nothing to say.
        Assert.Equal(new ApprovalSummary("Off", false, null, "None", "2 · UGX 800,000"), summary);
    }

    /// <summary>
    /// ActionsFor and StageOf need no ledger; they work on the stage and on the JSON status object.
    /// </summary>
    [Fact]
    public void TheActionsOnOfferFollowTheStageFlagsAndThePermissionsHeld()
    {
        // With only approve and reject permitted, a pending loan offers exactly those two, in that
        // order.
        Assert.Equal(["Approve", "Reject"],
            LoansApi.ActionsFor(LoanStage.Pending, p => p is "APPROVE_LOAN" or "REJECT_LOAN").Select(a => a.Label));
        // A closed loan offers nothing, even with every permission.
        Assert.Empty(LoansApi.ActionsFor(LoanStage.Closed, _ => true));
        // A written-off loan offers only recovery repayment.
        Assert.Equal(["Recovery Repayment"], LoansApi.ActionsFor(LoanStage.WrittenOff, _ => true).Select(a => a.Label));
        // The earliest true flag wins, and only a literal true counts.
        Assert.Equal(LoanStage.WrittenOff, LoansApi.StageOf(Json("""{"closed":true,"closedWrittenOff":true}""")));
        // waitingForDisbursal outranks active here, giving Approved.
        Assert.Equal(LoanStage.Approved, LoansApi.StageOf(Json("""{"waitingForDisbursal":true,"active":true}""")));
        Assert.Equal(LoanStage.Other, LoansApi.StageOf(Json("""{"pendingApproval":"true"}""")));
    }

    [Fact]
    public void EachChannelOffersItsOwnInstrumentsAndANarrationNeedsWords()
    {
        // Four payment types: one cash, one bank transfer and two mobile-money types, the last of
        // which is not in the shared list.
        PaymentTypeChoice cash = new(1, "Cash", true), bank = new(2, "Stanbic Transfer", false),
            momo = new(3, "MTN Mobile Money", false), airtel = new(5, "Airtel Money", false);

        // The cash channel keeps only cash types.
        Assert.Equal([cash], LoanApprovalApi.ForChannel([cash, bank, momo], cash: true));
        // The non-cash channel keeps the bank type and drops both mobile-money types.
        Assert.Equal([bank], LoanApprovalApi.ForChannel([cash, bank, momo, airtel], cash: false));
        // No bank instrument: every non-mobile-money type is offered rather than none.
        Assert.Equal([cash], LoanApprovalApi.ForChannel([cash, momo], cash: false));
        // A narration of digits only fails.
        Assert.False(LoanApprovalApi.NarrationOk("12345"));
        // A four-letter word, once trimmed, fails.
        Assert.False(LoanApprovalApi.NarrationOk("  Rent "));
        // null fails rather than throwing.
        Assert.False(LoanApprovalApi.NarrationOk(null));
        // Five characters with letters pass once trimmed.
        Assert.True(LoanApprovalApi.NarrationOk(" Loan1 "));
    }

    /// <summary>
    /// Assessments without a decision still get cards.
    /// </summary>
    [Fact]
    public async Task AnAssessmentStillWaitingShowsItsStatusWithoutADecision()
    {
        var ledger = new FakeLedger().On("GET", "loans/9/ai-prequalification", """
            [{"id":9,"createdDate":[2025,3,3],"status":"PENDING"},
             {"id":10,"status":"FAILED","decision":"","failureReason":"Model timed out"}]
            """);
        var api = await ledger.SignedInAsync();

        var cards = await LoanQualifications.AiAssessmentsAsync(api, 9);

        // PENDING shows as Waiting for Answer, with no score or amount fields.
        AssertCard("AI Assessment, 3 Mar 2025", ["Waiting for Answer"], [], cards[0]);
        // With no createdDate, the title ends after the comma. FAILED with an empty decision gives
        // only the Failed tag, and the failure reason becomes a field.
        AssertCard("AI Assessment, ", ["Failed"], ["Reason: Model timed out"], cards[1]);
    }

    /// <summary>
    /// Three transaction types: a write-off known by its writeOff flag, one known only by its code,
    /// and a contract termination that also carries writeOff true.
    /// </summary>
    [Theory]
    [InlineData("""{"id":6,"value":"Write Off","writeOff":true}""", "", "POST loans/9/transactions?command=undowriteoff",
        """{"transactionDate":"2025-03-10","transactionAmount":0,"locale":"en","dateFormat":"yyyy-MM-dd"}""")]
    [InlineData("""{"id":6,"code":"loanTransactionType.writeOff","value":"Write Off"}""", "",
        "POST loans/9/transactions?command=undowriteoff",
        """{"transactionDate":"2025-03-10","transactionAmount":0,"locale":"en","dateFormat":"yyyy-MM-dd"}""")]
    [InlineData("""{"id":37,"value":"Contract Termination","contractTermination":true,"writeOff":true}""",
        " Signed in error ", "POST loans/9?command=undoContractTermination", """{"note":"Signed in error"}""")]
    public async Task UndoGoesToTheCommandTheTransactionsKindNeeds(string type, string note, string expected, string body)
    {
        // Each case's type JSON is spliced into the transaction answer, and both undo routes are
        // registered so each case can reach either.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/transactions/35", $$"""{"id":35,"type":{{type}},"date":[2025,3,10],"amount":800000}""")
            .On("POST", "loans/9/transactions?command=undowriteoff", "{}")
            .On("POST", "loans/9?command=undoContractTermination", "{}");
        var api = await ledger.SignedInAsync();

        var txn = await LoanTransactionsApi.LoanTransactionAsync(api, 9, 35);
        // UndoLoanTransactionAsync picks the command from the transaction it is given.
        await LoanTransactionsApi.UndoLoanTransactionAsync(api, 9, txn, note);

        // The undo is the last call made, after the transaction read.
        var sent = ledger.Calls.Last();
        // A write-off, known by flag or by code, is undone through the transactions collection
        // with undowriteoff. Contract termination wins over its writeOff flag and goes to the
        // loan's undoContractTermination.
        Assert.Equal(expected, $"{sent.Method} {sent.Path}");
        // The write-off undo sends the transaction's date and amount 0; the contract termination
        // undo sends only the trimmed note.
        AssertBody(body, sent);
    }

    /// <summary>
    /// Chargeback and edit depend on the transaction's type and on what of it is still live. The
    /// four transactions are a partly charged-back repayment, a reversed one, an accrual and a
    /// goodwill credit.
    /// </summary>
    [Fact]
    public async Task ChargebackAndEditAreOfferedOnlyForWhatIsLeftOfALiveMoneyTransaction()
    {
        // Only CHARGEBACK relations count against the amount: 155,000 less 55,000 leaves 100,000,
        // and the RELATED 99 is ignored.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/transactions/1", """
                {"id":1,"type":{"id":2,"repayment":true},"amount":155000,
                 "transactionRelations":[{"relationType":"CHARGEBACK","amount":55000},{"relationType":"RELATED","amount":99}]}
                """)
            .On("GET", "loans/9/transactions/2", """{"id":2,"type":{"id":2,"repayment":true},"amount":5000,"manuallyReversed":true}""")
            .On("GET", "loans/9/transactions/3", """{"id":3,"type":{"id":10,"accrual":true},"amount":3000}""")
            .On("GET", "loans/9/transactions/4", """{"id":4,"type":{"id":23,"goodwillCredit":true},"amount":3000}""");
        var api = await ledger.SignedInAsync();

        // The same reads are used here in extension form on api.
        var charged = await api.LoanTransactionAsync(9, 1);
        var reversed = await api.LoanTransactionAsync(9, 2);
        var accrual = await api.LoanTransactionAsync(9, 3);
        var goodwill = await api.LoanTransactionAsync(9, 4);

        // Part charged back: the rest may still be, but a charged-back row is not undone.
        Assert.Equal((false, true, true, 100_000L), (charged.CanUndo, charged.CanChargeback, charged.CanEdit, charged.ChargebackAllowed));
        // A reversed transaction offers nothing and shows Undone as its status.
        Assert.Equal((false, false, false, "Undone"), (reversed.CanUndo, reversed.CanChargeback, reversed.CanEdit,
            reversed.Fields.Single(f => f.Key == "Status").Value));
        // An accrual may be undone but neither charged back nor edited.
        Assert.Equal((true, false, false), (accrual.CanUndo, accrual.CanChargeback, accrual.CanEdit));
        // A goodwill credit may be charged back but its type is never edited.
        Assert.Equal((true, false), (goodwill.CanChargeback, goodwill.CanEdit));
    }

    /// <summary>
    /// Every reader here gets an empty, partial or differently shaped answer and is expected to
    /// return nothing rather than fail.
    /// </summary>
    [Fact]
    public async Task EmptyOrMisshapenAnswersReadAsNoRows()
    {
        // Guarantors gets an error-shaped object instead of a list, mobile money an empty object,
        // and reschedules a page wrapper with no items. The officer choices get a loan without the
        // asked field, and the search reports a header with no rows.
        var ledger = new FakeLedger()
            .On("GET", "loans/9/charges", "[]")
            .On("GET", "loans/9/guarantors", """{"defaultUserMessage":"none"}""")
            .On("GET", "loans/9?associations=originalSchedule", """{"id":9}""")
            .On("GET", "loans/9/mobile-money", "{}")
            .On("GET", "rescheduleloans?loanId=9", """{"pageItems":[]}""")
            .On("GET", "loans/9?template=true&staffInSelectedOfficeOnly=true&fields=id,loanOfficerOptions", """{"id":9}""")
            .On("GET", "loans/9/qualifications", "{}")
            .On("GET", "runreports/Loan Accounts Search?" + LoansApiQuery(50), Report(["loan_account_id"]))
            .On("GET", "runreports/Loan Accounts Search Count?" + LoansApiQuery(5000), Report(["total_count"]));
        var api = await ledger.SignedInAsync();

        Assert.Empty(await api.LoanChargesAsync(9));
        Assert.Empty(await api.GuarantorsAsync(9));
        Assert.Empty(await api.OriginalScheduleAsync(9));
        // The original-schedule route is registered again, this time with originalSchedule present
        // but null.
        ledger.On("GET", "loans/9?associations=originalSchedule", """{"id":9,"originalSchedule":null}""");
        Assert.Empty(await api.OriginalScheduleAsync(9));
        Assert.Empty(await api.MobileMoneyAsync("loans", 9));
        Assert.Empty(await api.ReschedulesAsync(9));
        Assert.Empty(await api.LoanChoicesAsync(9, "loanOfficerOptions"));
        // With no checks and no rule the summary card alone shows, on the default rule.
        var view = await api.QualificationsAsync(9);
        // With an empty answer, the rule defaults to OPTIONAL, the client id to 0 and the fee to
        // null, and nothing is pending.
        Assert.Equal(("OPTIONAL", 0L, null, false), (view.CrbCheck, view.ClientId, view.Fee, view.AnyPending));
        // Optional shows as Optional, the missing score and fee show as dashes, and the card is
        // tagged Needs a Check.
        AssertCard("CRB Check", ["Needs a Check"], ["Product Rule: Optional", "Latest Score: –", "Fee per Check (UGX): –"],
            Assert.Single(view.Cards));
        // A count report with no row gives a total of 0.
        var page = await api.SearchLoansAsync(new LoanFilters(), 0, 50);
        Assert.Equal((0, 0L), (page.Rows.Count, page.Total));

        // Builds the default-filter query for a given R_maxResults; as a static local function it
        // can be used by the routes declared above it.
        static string LoansApiQuery(int max) => "R_officeId=-1&R_status=-1&R_clientName=&R_accountNo=&R_minBalance=-1"
            + $"&R_maxBalance=-1&R_fromDate=&R_toDate=&R_maxResults={max}&R_offsetRows=0";
    }
}
