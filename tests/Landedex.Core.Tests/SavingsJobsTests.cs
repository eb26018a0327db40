/*
 * Drives the savings and deposit jobs against a ledger that answers registered method-and-path
 * pairs. Each test signs in, calls the Core APIs in the order a page would, and checks the
 * requests sent, their JSON bodies and the rows, cards and labels read back. Report searches pair
 * a page query with a Count query that has the same filters, but R_maxResults=5000 and
 * R_offsetRows=0. The last group of tests checks rules that need no requests, such as validation,
 * stages, action lists and the mobile money wait. It also covers paths where the ledger refuses a
 * call or has no answer.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// The savings and deposit jobs: the Core calls the savings list, the savings and deposit
/// account pages, the transfer page and the panels they host make, joined as the pages join them,
/// then the rules, branches and error paths those jobs rest on.
/// </summary>
public class SavingsJobsTests
{
    /// <summary>
    /// The payment types are listed out of order, with one cash type and one system-defined type.
    /// This lets the deposit test see that cash types sort first and that system-defined ones are
    /// dropped.
    /// </summary>
    const string PaymentTypes = """
        [{"id":2,"name":"Stanbic Transfer","isCashPayment":false},{"id":1,"name":"Cash","isCashPayment":true},
         {"id":4,"name":"Accrual","isSystemDefined":true}]
        """;

    // Search and page savings accounts
    [Fact]
    public async Task SearchingSavingsSendsEveryFilterAndReadsThePageAndItsTotal()
    {
        // The filters go in the report's own order. Unset text goes as an empty value and an unset
        // number as -1, and the account-for choice goes as its code.
        const string Filters = "R_officeId=2&R_status=300&R_clientName=Okello&R_accountNo=&R_minBalance=100000"
                               + "&R_maxBalance=-1&R_fromDate=&R_toDate=2025-03-31&R_accountFor=JOINT";
        // A search makes three calls: offices for the filter, the page, and the count.
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":2,"name":"Gulu"}]""")
            .On("GET", "runreports/Savings Accounts Search?" + Filters + "&R_maxResults=50&R_offsetRows=100", Report(
                ["savings_account_id", "account_no", "client_name", "office_name", "product_name", "status",
                 "account_balance", "submitted_date"],
                [4, "SV004", "Ann Okello", "Gulu", "Joint Savings", "Active", 250000.4, new[] { 2025, 3, 1 }]))
            .On("GET", "runreports/Savings Accounts Search Count?" + Filters + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [101]));
        var api = await ledger.SignedInAsync();

        var offices = await ClientsApi.OfficesAsync(api);
        // Page 2 at 50 a page gives R_offsetRows=100, so pages count from zero. The client name "
        // Okello " is trimmed, offices[1] is the office with id 2, and AccountFor[2] gives the
        // JOINT code.
        var page = await SavingsApi.SearchSavingsAsync(api, new SavingsFilters(offices[1].Id, 300,
            SavingsApi.AccountFor[2].Value, " Okello ", "", 100000, -1, "", "2025-03-31"), 2, 50);

        // The count is exact, so any extra read during the search would fail the test.
        Assert.Equal(3, ledger.Calls.Count());
        // The balance 250000.4 is shown as "250,000": whole units with a thousands separator. A
        // [year, month, day] array reads as day, short month and year.
        Assert.Equal([new SavingsRow(4, "SV004", "Ann Okello", "Gulu", "Joint Savings", "Active", "250,000", "1 Mar 2025")],
            page.Rows);
        // The total comes from the count report's single total_count cell, not from the number of
        // rows on the page.
        Assert.Equal(101, page.Total);
    }

    // Export savings accounts to PDF/Excel
    [Fact]
    public async Task ExportingSavingsDownloadsTheServersFileWithTheSameFilters()
    {
        // An export puts exportPDF=true first and uses the page-free limits, 5000 rows from offset
        // 0. Every filter is still sent at its default.
        var ledger = new FakeLedger().On("GET", "runreports/Savings Accounts Search?exportPDF=true&R_officeId=-1"
            + "&R_status=-1&R_clientName=&R_accountNo=&R_minBalance=-1&R_maxBalance=-1&R_fromDate=&R_toDate="
            + "&R_accountFor=ALL&R_maxResults=5000&R_offsetRows=0", "%PDF-savings");
        var api = await ledger.SignedInAsync();

        // Default SavingsFilters give -1 for numbers, empty text and ALL for the account-for
        // choice.
        var bytes = await SavingsApi.ExportSavingsAsync(api, new SavingsFilters(), pdf: true);

        // The download's bytes are returned exactly as the ledger answered.
        Assert.Equal("%PDF-savings", Encoding.UTF8.GetString(bytes));
    }

    // Search savings transactions
    [Fact]
    public async Task SearchingSavingsTransactionsSendsEveryFilterAndOpensTheAccount()
    {
        // The two accrual and reversal flags are sent as false though the test never sets them, so
        // the spec fills them in.
        const string Query = "R_startDate=2025-02-01&R_endDate=2025-03-01&R_officeId=2&R_transactionType=-1"
            + "&R_accountNo=SV004&R_minAmount=-1&R_maxAmount=-1&R_clientName=&R_transactionId=&R_showAccruals=false"
            + "&R_showReversed=false";
        var ledger = new FakeLedger()
            .On("GET", "runreports/Savings Transactions Search?" + Query + "&R_maxResults=25&R_offsetRows=25", Report(
                ["id", "transaction_date", "transaction_type", "account_no", "savings_account_id", "amount", "running_balance"],
                [91, new[] { 2025, 2, 3 }, "Deposit", "SV004", 4, 100000, 250000]))
            .On("GET", "runreports/Savings Transactions Search Count?" + Query + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [26]));
        var api = await ledger.SignedInAsync();
        var spec = ReportSearch.SavingsTransactions;

        // Page 1 at 25 a page gives an offset of 25. The trailing space in the account number is
        // trimmed before sending.
        var result = await ReportSearch.RunSearchAsync(api, spec, new Dictionary<string, string>
        {
            ["R_startDate"] = "2025-02-01", ["R_endDate"] = "2025-03-01", ["R_officeId"] = "2", ["R_accountNo"] = "SV004 ",
        }, 1, 25);

        // The total of 26 is larger than this single row, so the page only shows part of the
        // results.
        Assert.Equal(26, result.Total);
        var row = Assert.Single(result.Rows);
        // There are nine columns, and any the row lacks read as empty strings. Amounts get
        // thousands separators, and the date array is formatted.
        Assert.Equal(["91", "3 Feb 2025", "Deposit", "SV004", "", "", "100,000", "250,000", ""],
            spec.Columns.Select(c => ReportSearch.Cell(row, c)));
        // The spec names savings_account_id as the row's id column, which gives 4L, and "savings"
        // is the kind of page the row opens.
        Assert.Equal((4L, "savings"), (ReportSearch.RowId(row, spec.RowId), spec.Open));
    }

    // View a savings account
    [Fact]
    public async Task ViewingASavingsAccountReadsItsBalancesTransactionsAndStage()
    {
        // The account is read with associations=all, so its transactions come in the same answer.
        var ledger = new FakeLedger().On("GET", "savingsaccounts/4?associations=all", """
            {"id":4,"accountNo":"SV004","savingsProductName":"Voluntary Savings","clientId":5,"clientName":"Ann Okello",
             "status":{"id":300,"value":"Active","active":true},
             "summary":{"accountBalance":250000.4,"availableBalance":200000},
             "transactions":[
               {"id":91,"date":[2025,3,3],"transactionType":{"value":"Deposit","deposit":true},"amount":100000,"runningBalance":250000},
               {"id":92,"date":[2025,3,4],"transactionType":{"value":"Withdrawal","withdrawal":true},"amount":5000,
                "runningBalance":245000,"reversed":true}]}
            """);
        var api = await ledger.SignedInAsync();

        // The whole view model is built from that one read.
        var a = await SavingsApi.SavingsAccountAsync(api, 4);

        // The balance 250000.4 rounds down in display to "250,000". The stage comes from the
        // status flags, where active gives SavingsStage.Active.
        Assert.Equal(("SV004", "Voluntary Savings", "Active", "Ann Okello", 5L, "250,000", "200,000", SavingsStage.Active),
            (a.AccountNo, a.Product, a.Status, a.Customer, a.ClientId, a.Balance, a.Available, a.Stage));
        // Deposits go in the credit column, everything else in the debit one; reversed rows stay, marked.
        Assert.Equal([new SavingsTransaction(91, "3 Mar 2025", "Deposit", "", "100,000", "250,000", false),
            new SavingsTransaction(92, "4 Mar 2025", "Withdrawal", "5,000", "", "245,000", true)], a.Transactions);
        // ActionsFor filters the stage's actions through a permission check. This check rejects
        // every BLOCK permission except BLOCK_SAVINGSACCOUNT, leaving these three labels for an
        // active account.
        Assert.Equal(["Post Interest", "Calculate Interest", "Block Account"],
            SavingsOps.ActionsFor(a.Stage, p => !p.StartsWith("BLOCK") || p == "BLOCK_SAVINGSACCOUNT").Select(x => x.Label));
    }

    // Deposit or withdraw (cash/bank)
    [Fact]
    public async Task DepositsAndWithdrawalsPostTheirCommandWithTheChosenPaymentType()
    {
        var ledger = new FakeLedger()
            .On("GET", "paymenttypes", PaymentTypes)
            .On("POST", "savingsaccounts/4/transactions?command=deposit", """{"resourceId":93}""")
            .On("POST", "savingsaccounts/4/transactions?command=withdrawal", """{"resourceId":94}""");
        var api = await ledger.SignedInAsync();

        // The options come back sorted and filtered, so index 0 is cash (id 1), not the first in
        // the answer.
        var types = await ClientCharges.PaymentTypesAsync(api);
        // The note " counter deposit " is trimmed before sending.
        await SavingsApi.TransactAsync(api, 4, "deposit", "2025-03-05", 100_000, types[0].Id, " counter deposit ");
        // With no payment type and a note of only spaces, neither paymentTypeId nor note goes in
        // the body.
        await SavingsApi.TransactAsync(api, 4, "withdrawal", "2025-03-06", 20_000, null, "  ");

        // Cash types come first, and system-defined ones are not offered.
        Assert.Equal([new Option(1, "Cash"), new Option(2, "Stanbic Transfer")], types);
        AssertBody("""
            {"transactionDate":"2025-03-05","transactionAmount":100000,"dateFormat":"yyyy-MM-dd","locale":"en",
             "paymentTypeId":1,"note":"counter deposit"}
            """, ledger.Request("POST", "savingsaccounts/4/transactions?command=deposit"));
        AssertBody("""{"transactionDate":"2025-03-06","transactionAmount":20000,"dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "savingsaccounts/4/transactions?command=withdrawal"));
    }

    // Deposit or withdraw by mobile money (MobileMoneyStart.RunAsync with SavingsDeposit)
    [Fact]
    public async Task DepositingByMobileMoneyPromptsTheHandsetWaitsAndPrintsTheReceipt()
    {
        // A mobile money deposit needs answers along the whole path: account, client, recipient
        // check, quote, start, status, and then the receipt report.
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/4", """{"id":4,"clientId":5}""")
            .On("GET", "clients/5", """{"id":5,"mobileNo":"256772000111"}""")
            .On("GET", "mobile-money/recipient?msisdn=256772000111", """{"msisdn":"256772000111","network":"MTN"}""")
            .On("GET", "mobile-money/quote?purpose=SAVINGS_DEPOSIT&msisdn=256772000111&amount=50000", """
                {"amount":50000,"fee":1000,"feeBearer":"CUSTOMER","customerPays":51000}
                """)
            .On("POST", "savingsaccounts/4/mobile-money", """{"resourceId":78}""")
            .On("GET", "mobile-money-payments/78", """{"id":78,"status":"COMPLETED","transactionId":93}""")
            .On("GET", "runreports/Savings Transaction Receipt?exportPDF=true&R_transactionId=93", "%PDF-receipt");
        var api = await ledger.SignedInAsync();

        // The number is found through the account's clientId and then the client's mobileNo.
        var mobile = await MobileMoneyStartApi.AccountHolderMobileAsync(api, "savingsaccounts", 4);
        var holder = await MobileMoneyStartApi.MobileMoneyHolderAsync(api, mobile!);
        var quote = await MobileMoneyStartApi.MobileMoneyQuoteAsync(api, "SAVINGS_DEPOSIT", mobile!, 50_000m);
        // The start returns the payment's id, 78, which is then used to poll its status.
        var paymentId = await MobileMoneyStartApi.StartMobileMoneyAsync(api, "savingsaccounts", 4, "DEPOSIT", mobile!, 50_000m);
        var status = await MobileMoneyStartApi.MobileMoneyStatusAsync(api, paymentId);
        // The receipt is fetched by the posted savings transaction id from the status (93), not by
        // the payment id.
        var receipt = await ReportsApi.ExportReportAsync(api, "Savings Transaction Receipt",
            new Dictionary<string, string> { ["R_transactionId"] = status.TransactionId!.Value.ToString() }, true);

        // The network reads no name for this number; a collection goes ahead, the handset prompt confirming it.
        Assert.Equal(new MobileMoneyHolder("256772000111", "MTN", "", null, false), holder);
        // The first argument true marks a collection, so it is not held back even though the
        // holder is unverified.
        Assert.False(MobileMoneyWait.BlockedPayout(true, holder, mobile, null));
        // The fee text uses the quote's fee and the customerPays total: a fee of 1,000 on 50,000
        // gives 51,000.
        Assert.Equal("Fee UGX 1,000, total UGX 51,000.", quote!.FeeText(collection: true));
        // The purpose sent is DEPOSIT, the value passed to StartMobileMoneyAsync, not the
        // SAVINGS_DEPOSIT used for the quote.
        AssertBody("""{"purpose":"DEPOSIT","msisdn":"256772000111","amount":50000}""",
            ledger.Request("POST", "savingsaccounts/4/mobile-money"));
        // A COMPLETED status ends the wait as Completed, well inside the time limit.
        Assert.Equal(MobileMoneyOutcome.Completed, MobileMoneyWait.Decide(status.Status, TimeSpan.FromSeconds(6)));
        Assert.Equal("%PDF-receipt", Encoding.UTF8.GetString(receipt));
    }

    // Savings lifecycle: approve, activate, block, …
    [Fact]
    public async Task LifecycleCommandsPostOnlyWhatEachActionAsksFor()
    {
        // Each command posts to the account path with command=name.
        var ledger = new FakeLedger()
            .On("POST", "savingsaccounts/4?command=approve", """{"resourceId":4}""")
            .On("POST", "savingsaccounts/4?command=activate", """{"resourceId":4}""")
            .On("POST", "savingsaccounts/4?command=block", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();
        // For a pending account the first action is approve, and for an approved account it is
        // activate; the check allows every permission.
        var approve = SavingsOps.ActionsFor(SavingsStage.Pending, _ => true)[0];
        var activate = SavingsOps.ActionsFor(SavingsStage.Approved, _ => true)[0];
        // An active account has several actions, so Block is picked by its label.
        var block = SavingsOps.ActionsFor(SavingsStage.Active, _ => true).Single(a => a.Label == "Block Account");

        // The note " checked " is trimmed, and a null payment type adds no key.
        await SavingsOps.RunAsync(api, 4, approve, "2025-03-01", " checked ", null);
        // Activate asks for a payment type but no note, so a typed note is not sent.
        await SavingsOps.RunAsync(api, 4, activate, "2025-03-02", "ignored", 1);
        // An action with no date field is only confirmed; the page passes no date.
        await SavingsOps.RunAsync(api, 4, block, null!, "", null);

        // The date key is named for the action (approvedOnDate) and comes with the date format and
        // locale.
        AssertBody("""{"approvedOnDate":"2025-03-01","dateFormat":"yyyy-MM-dd","locale":"en","note":"checked"}""",
            ledger.Request("POST", "savingsaccounts/4?command=approve"));
        // The typed "ignored" note is dropped because activate has no note field; the payment type
        // does go.
        AssertBody("""{"paymentTypeId":1,"activatedOnDate":"2025-03-02","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "savingsaccounts/4?command=activate"));
        // With no date and an empty note, block sends an empty object.
        AssertBody("{}", ledger.Request("POST", "savingsaccounts/4?command=block"));
    }

    // Close a savings account
    [Fact]
    public async Task ClosingAnAccountSendsTheDateAndWhetherToWithdrawTheBalance()
    {
        var ledger = new FakeLedger().On("POST", "savingsaccounts/4?command=close", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // The two middle arguments are the close date and whether to withdraw the balance; the
        // note " member left " is trimmed.
        await SavingsOps.CloseAsync(api, 4, "2025-03-31", true, " member left ");

        AssertBody("""
            {"closedOnDate":"2025-03-31","withdrawBalance":true,"dateFormat":"yyyy-MM-dd","locale":"en","note":"member left"}
            """, ledger.Request("POST", "savingsaccounts/4?command=close"));
    }

    // Modify or delete a pending savings application
    [Fact]
    public async Task ModifyingAnApplicationSendsBackItsOwnerAndWhatChangedAndDeletingRemovesIt()
    {
        // The record has a fractional minimum opening balance, 10000.7, to show how it is rounded
        // when read.
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/4", """
                {"id":4,"clientId":5,"externalId":"EXT-4","nominalAnnualInterestRate":5.5,"minRequiredOpeningBalance":10000.7,
                 "timeline":{"submittedOnDate":[2025,3,1]}}
                """)
            .On("PUT", "savingsaccounts/4", """{"resourceId":4}""")
            .On("DELETE", "savingsaccounts/4", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // SavingsTermsAsync reads the fields the modify dialog prefills.
        var saved = await SavingsModifyApi.SavingsTermsAsync(api, 4);
        // Validate takes the submitted date, the rate and today. An earlier date and a
        // non-negative rate pass.
        Assert.Empty(SavingsModifyApi.Validate(new DateTime(2025, 3, 2), 6m, new DateTime(2025, 3, 10)));
        // Body compares each new value with the saved one. " EXT-4 " trims to the saved id and the
        // opening balance is null, so neither is sent.
        await SavingsModifyApi.ModifySavingsAsync(api, 4,
            SavingsModifyApi.Body(saved, new DateTime(2025, 3, 2), " EXT-4 ", 6m, null));
        // Deleting is a single DELETE on the account path.
        await SavingsOps.DeleteSavingsAsync(api, 4);

        // The terms hold the client id, no group, the submitted date, the external id, the rate
        // 5.5 and the minimum. The minimum 10000.7 is cut to the whole number 10000.
        Assert.Equal(new SavingsTerms(5, null, new DateTime(2025, 3, 1), "EXT-4", 5.5m, 10000), saved);
        // The unchanged external id and the cleared opening balance are not sent.
        AssertBody("""
            {"submittedOnDate":"2025-03-02","dateFormat":"yyyy-MM-dd","locale":"en","clientId":5,"nominalAnnualInterestRate":6}
            """, ledger.Request("PUT", "savingsaccounts/4"));
        // Exactly one DELETE was made on the account.
        Assert.Single(ledger.Calls, c => c.Method == "DELETE" && c.Path == "savingsaccounts/4");
        // The prefilled, whole-number copy of a fractional minimum goes back unchanged, so it is not sent.
        Assert.False(SavingsModifyApi.Body(saved, new DateTime(2025, 3, 2), "EXT-4", 6m, saved.MinOpeningBalance)
            .ContainsKey("minRequiredOpeningBalance"));
    }

    // Savings charges: add, pay, waive
    [Fact]
    public async Task SavingsChargesAreAddedFromTheCatalogueListedPaidAndWaived()
    {
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/4/charges/template", """
                {"chargeOptions":[{"id":7,"name":"Ledger Fee","amount":2000.5,"chargeTimeType":{"value":"Specified due date"}},
                  {"id":8,"name":"Withdrawal Fee","amount":1000,"chargeTimeType":{"value":"Withdrawal Fee"}}]}
                """)
            .On("POST", "savingsaccounts/4/charges", """{"resourceId":31}""")
            .On("GET", "savingsaccounts/4/charges", """
                [{"id":31,"name":"Ledger Fee","dueDate":[2025,3,31],"amount":2000,"amountPaid":0,"amountWaived":0,
                  "amountOutstanding":2000}]
                """)
            .On("POST", "savingsaccounts/4/charges/31?command=paycharge", """{"resourceId":31}""")
            .On("POST", "savingsaccounts/4/charges/31?command=waive", """{"resourceId":31}""");
        var api = await ledger.SignedInAsync();

        // Each charge option records whether it needs a due date. The option charged on a
        // specified due date gives true, the other false.
        var options = await SavingsOps.SavingsChargeOptionsAsync(api, 4);
        // The amount is cast to long, so 2000.5 goes out as 2000. A due date is passed because the
        // chosen charge asks for one.
        await SavingsOps.AddSavingsChargeAsync(api, 4, options[0].Id, (long)options[0].Amount, "2025-03-31");
        var cards = await SavingsOps.SavingsChargesAsync(api, 4);
        // The outstanding card text "2,000" is parsed back to the number 2000, which becomes the
        // amount to pay.
        var outstanding = ClientCharges.ParseAmount(cards[0].Fields.First(f => f.Key == "Outstanding (UGX)").Value);
        await SavingsOps.PaySavingsChargeAsync(api, 4, cards[0].Id, outstanding!.Value, "2025-03-10");
        // A waive sends no body fields.
        await SavingsOps.WaiveSavingsChargeAsync(api, 4, cards[0].Id);

        Assert.Equal([new ChargeOption(7, "Ledger Fee", 2000.5m, true), new ChargeOption(8, "Withdrawal Fee", 1000m, false)],
            options);
        // The due date goes with the charge because one was given; compare the recurring test,
        // where a null date leaves it out.
        AssertBody("""{"chargeId":7,"amount":2000,"locale":"en","dateFormat":"yyyy-MM-dd","dueDate":"2025-03-31"}""",
            ledger.Request("POST", "savingsaccounts/4/charges"));
        // The card is titled with the charge name, and each amount line carries the currency. The
        // due date array is formatted for display.
        AssertCard("Ledger Fee", [], ["Due As Of: 31 Mar 2025", "Due (UGX): 2,000", "Paid (UGX): 0", "Waived (UGX): 0",
            "Outstanding (UGX): 2,000"], Assert.Single(cards));
        // A payment sends its date under dueDate, with the amount taken from the outstanding
        // field.
        AssertBody("""{"amount":2000,"dueDate":"2025-03-10","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "savingsaccounts/4/charges/31?command=paycharge"));
        AssertBody("{}", ledger.Request("POST", "savingsaccounts/4/charges/31?command=waive"));
    }

    // Transfer between accounts (TransferPage, narrowing each pick list)
    [Fact]
    public async Task TransferringNarrowsEachPickListByThePicksSoFarThenPostsTheTransfer()
    {
        // Each narrowing read adds the pick made so far to this base query, in the fixed order
        // office, client, account type.
        const string From = "accounttransfers/template?fromAccountId=4&fromAccountType=2";
        // Each answer carries only the options for the next pick, so every pick list needs its own
        // read.
        var ledger = new FakeLedger()
            .On("GET", From, """
                {"fromClient":{"id":5,"officeId":2},"fromAccount":{"productName":"Voluntary Savings","accountNo":"SV004"},
                 "toOfficeOptions":[{"id":2,"name":"Gulu"}]}
                """)
            .On("GET", From + "&toOfficeId=2", """{"toClientOptions":[{"id":5,"displayName":"Ann Okello"}]}""")
            .On("GET", From + "&toOfficeId=2&toClientId=5", """
                {"toAccountTypeOptions":[{"id":1,"value":"Loan Account"},{"id":2,"value":"Savings Account"}]}
                """)
            .On("GET", From + "&toOfficeId=2&toClientId=5&toAccountType=1", """
                {"toAccountOptions":[{"id":9,"productName":"Boda Loan","accountNo":"000000009"}]}
                """)
            .On("POST", "accounttransfers", """{"resourceId":82}""");
        var api = await ledger.SignedInAsync();

        // The last three arguments are the picks so far. With none, the read gives the source
        // account and client details.
        var template = await TransfersApi.TransferTemplateAsync(api, 4, 2, null, null, null);
        var clients = (await TransfersApi.TransferTemplateAsync(api, 4, 2, 2, null, null)).Clients;
        var types = (await TransfersApi.TransferTemplateAsync(api, 4, 2, 2, 5, null)).AccountTypes;
        // types[0] is the loan account type (id 1), which selects the account list for that type.
        var accounts = (await TransfersApi.TransferTemplateAsync(api, 4, 2, 2, 5, types[0].Id)).Accounts;
        var request = new NewTransfer
        {
            FromAccountId = 4, FromAccountType = 2, FromClientId = template.FromClientId, FromOfficeId = template.FromOfficeId,
            ToOfficeId = 2, ToClientId = clients[0].Id, ToAccountType = types[0].Id, ToAccountId = accounts[0].Id,
            Amount = 150_000, Date = new DateTime(2025, 3, 10), Description = "Repay from savings",
        };
        // A transfer dated the same day as today passes validation, so only future dates are
        // rejected.
        Assert.Empty(TransfersApi.Validate(request, new DateTime(2025, 3, 10)));
        await TransfersApi.TransferAsync(api, request);

        // The source account shows as product name and account number. The template gives no
        // amount, so Amount is null.
        Assert.Equal(("Voluntary Savings SV004", (decimal?)null), (template.FromAccount, template.Amount));
        Assert.Equal([new Option(5, "Ann Okello")], clients);
        Assert.Equal([new Option(1, "Loan Account"), new Option(2, "Savings Account")], types);
        // Account options join product name and account number the same way.
        Assert.Equal([new Option(9, "Boda Loan 000000009")], accounts);
        // fromAccountType goes out as the string "2" while toAccountType is the number 1. The tree
        // comparison is exact, so that difference is part of the expected body.
        AssertBody("""
            {"fromAccountId":4,"fromAccountType":"2","fromClientId":5,"fromOfficeId":2,"toOfficeId":2,"toClientId":5,
             "toAccountType":1,"toAccountId":9,"transferAmount":150000,"transferDate":"2025-03-10",
             "transferDescription":"Repay from savings","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "accounttransfers"));
    }

    // Export the account statement
    [Fact]
    public async Task ExportingTheStatementDownloadsTheClientSavingsTransactionsReport()
    {
        // With pdf false the export asks for exportExcel=true, and the filters follow in the order
        // given.
        var ledger = new FakeLedger().On("GET", "runreports/Client Savings Transactions?exportExcel=true&R_savingsId=4"
            + "&R_startDate=2025-02-10&R_endDate=2025-03-10&R_showAccruals=true&R_showReversed=false", "PK-statement");
        var api = await ledger.SignedInAsync();

        // ExportReportAsync adds the export flag ahead of the caller's parameters and sends no
        // paging parameters.
        var bytes = await ReportsApi.ExportReportAsync(api, "Client Savings Transactions", new Dictionary<string, string>
        {
            ["R_savingsId"] = "4", ["R_startDate"] = "2025-02-10", ["R_endDate"] = "2025-03-10",
            ["R_showAccruals"] = "true", ["R_showReversed"] = "false",
        }, pdf: false);

        Assert.Equal("PK-statement", Encoding.UTF8.GetString(bytes));
    }

    // View, undo, release a hold on, or modify a savings transaction (SavingsTransactionDialog)
    [Fact]
    public async Task ASavingsTransactionShowsItsFieldsAndIsUndoneReleasedOrEdited()
    {
        // Two transactions cover both kinds of follow-up: an ordinary deposit that can be undone
        // or edited, and a hold that can be released.
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/4/transactions/91", """
                {"id":91,"transactionType":{"id":1,"value":"Deposit","deposit":true},"date":[2025,3,3],"amount":100000.4,
                 "currency":{"code":"UGX"},"runningBalance":250000,
                 "paymentDetailData":{"paymentType":{"name":"Cash"},"receiptNumber":"R-1"},"note":"counter","reversed":false}
                """)
            .On("GET", "savingsaccounts/4/transactions/95", """
                {"id":95,"transactionType":{"id":20,"value":"Amount on hold","amountHold":true},"amount":30000}
                """)
            .On("POST", "savingsaccounts/4/transactions/91?command=undo", """{"resourceId":91}""")
            .On("POST", "savingsaccounts/4/transactions/95?command=releaseAmount", """{"resourceId":95}""")
            .On("POST", "savingsaccounts/4/transactions/91?command=modify", """{"resourceId":91}""");
        var api = await ledger.SignedInAsync();

        var deposit = await SavingsTransactionsApi.SavingsTransactionAsync(api, 4, 91);
        // Undo takes the whole transaction, not its id, because the body reuses its date.
        await SavingsTransactionsApi.UndoSavingsTransactionAsync(api, 4, deposit);
        var hold = await SavingsTransactionsApi.SavingsTransactionAsync(api, 4, 95);
        // Release needs only the transaction id.
        await SavingsTransactionsApi.ReleaseAmountAsync(api, 4, hold.Id);
        // Modify takes a new date, amount and note, and the note " corrected " is trimmed.
        await SavingsTransactionsApi.ModifySavingsTransactionAsync(api, 4, deposit.Id, new DateTime(2025, 3, 4), 90_000, " corrected ");

        // The amount 100000.4 reads as the whole number 100_000L, and the date array becomes a
        // DateTime.
        Assert.Equal(("Deposit", 1, new DateTime(2025, 3, 3), 100_000L, "UGX"),
            (deposit.Type, deposit.TypeId, deposit.Date, deposit.Amount, deposit.Currency));
        // The fields follow this fixed order. The payment type and receipt number come from
        // paymentDetailData, and reversed false reads as "Status: Active".
        Assert.Equal(["ID: 91", "Transaction Type: Deposit", "Transaction Date: 3 Mar 2025", "Currency: UGX",
            "Amount: 100,000", "Running Balance: 250,000", "Payment Type: Cash", "Receipt Number: R-1", "Note: counter",
            "Status: Active"], deposit.Fields.Select(f => $"{f.Key}: {f.Value}"));
        // A deposit can be undone and edited but not released, since it is not a hold.
        Assert.Equal((true, false, true), (deposit.CanUndo, deposit.CanRelease, deposit.CanEdit));
        // A hold that is not reversed can be released but not edited.
        Assert.Equal((true, false), (hold.CanRelease, hold.CanEdit));
        // The undo body sends the transaction's own date with an amount of 0.
        AssertBody("""{"transactionDate":"2025-03-03","transactionAmount":0,"locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "savingsaccounts/4/transactions/91?command=undo"));
        AssertBody("{}", ledger.Request("POST", "savingsaccounts/4/transactions/95?command=releaseAmount"));
        // The modify body sends the new date and amount with the trimmed note.
        AssertBody("""
            {"transactionDate":"2025-03-04","transactionAmount":90000,"note":"corrected","locale":"en","dateFormat":"yyyy-MM-dd"}
            """, ledger.Request("POST", "savingsaccounts/4/transactions/91?command=modify"));
    }

    // Signatories and mandates: change, consent, instruct, sign, execute, cancel (SignatoriesPanel)
    [Fact]
    public async Task TheMandateIsReadAndItsInstructionsCreatedSignedExecutedAndCancelled()
    {
        // The mandate answer holds the parties, the mandates with their signers, and the pending
        // instructions. An instruction's details field is JSON held inside a string.
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/4/mandate", """
                {"accountType":"JOINT","accountTitle":"Ann and Peter Okello","canSetUp":true,"maximumSignatories":4,
                 "parties":[{"clientId":5,"displayName":"Ann Okello","accountNo":"C005","role":"HOLDER","validFrom":[2025,1,1],"current":true}],
                 "mandates":[{"id":1,"version":2,"status":"ACTIVE","operation":"DEBIT","signingRule":"QUORUM","requiredApprovals":2,
                   "survivorship":"EITHER_OR_SURVIVOR","evidenceReference":"MF-1","validFrom":[2025,1,1],
                   "signers":[{"clientId":5,"displayName":"Ann Okello","consentedAt":[2025,1,2,10,0],"evidenceReference":"C-1"},
                              {"clientId":6,"displayName":"Peter Okello","consentedAt":null}]}],
                 "instructions":[{"id":11,"operation":"DEBIT","details":"{\"method\":\"TRANSFER\"}","amount":50000,
                   "status":"PENDING","createdAt":[2025,3,1,9,0],"createdBy":"ann","requiredApprovals":2,"approvals":2}]}
                """)
            .On("POST", "savingsaccounts/4/mandate/instructions", """{"resourceId":12}""")
            .On("POST", "savingsaccounts/4/mandate/consents", """{"resourceId":6}""")
            .On("POST", "savingsaccounts/4/mandate/instructions/11?command=approve", """{"resourceId":11}""")
            .On("POST", "savingsaccounts/4/mandate/instructions/11?command=execute", """{"resourceId":11}""")
            .On("POST", "savingsaccounts/4/mandate/instructions/12?command=cancel", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();

        var d = await MandatesApi.MandateAsync(api, 4);
        // This record has a mandate, so Current is present. The group test below shows that a
        // record without one gives null.
        var current = d.Current!;
        // The arguments are the number of people, the maximum, the rule, the number to sign and
        // the evidence. Two people under ALL with a maximum of 4 pass.
        Assert.Empty(MandatesApi.ValidateSetUp(2, d.MaximumSignatories, "ALL", 2, "MF-2"));
        // ChangeMandateBody trims the evidence and leaves out the blank survivorship value. Under
        // ALL it sends no count, and it tags the operation as CHANGE_MANDATE.
        await MandatesApi.CreateInstructionAsync(api, 4,
            MandatesApi.ChangeMandateBody([5, 6], "ALL", 2, " MF-2 ", "", "key-1"));
        // Consent is recorded for the second signer, the one with no consentedAt; the evidence "
        // C-2 " is trimmed.
        await MandatesApi.RecordConsentAsync(api, 4, current.Signers[1].ClientId, " C-2 ");
        // A WITHDRAWAL becomes operation DEBIT with method WITHDRAWAL. The receipt and note are
        // trimmed, and payment type 1 goes along.
        await MandatesApi.CreateInstructionAsync(api, 4,
            MandatesApi.InstructionBody("WITHDRAWAL", 50_000, 1, " R-9 ", " rent ", "key-2"));
        // Signing posts the approve command with the signer's client id and the trimmed evidence.
        await MandatesApi.SignAsync(api, 4, d.Instructions[0].Id, 6, " S-6 ");
        await MandatesApi.ExecuteAsync(api, 4, d.Instructions[0].Id);
        // Cancelling sends only the trimmed reason.
        await MandatesApi.CancelInstructionAsync(api, 4, 12, " duplicate ");

        // QUORUM with 2 required reads "Any 2 to Sign". A JOINT account is not a group, and the
        // status ACTIVE is shown as "Active".
        Assert.Equal(("Ann and Peter Okello", false, "Any 2 to Sign", "Active"),
            (d.Title, d.IsGroup, current.RuleLabel, MandatesApi.Status(current.Status)));
        // A signer counts as consented when consentedAt is set; a null value reads as not
        // consented.
        Assert.Equal([true, false], current.Signers.Select(s => s.Consented));
        // The summary "Transfer" comes from the method inside details. Two approvals of two
        // required make the instruction ready.
        Assert.Equal(("Transfer", 50_000L, true), (d.Instructions[0].Summary, d.Instructions[0].Amount, d.Instructions[0].Ready));
        // Both instruction POSTs go to the same path, so they are told apart by call order.
        var instructions = ledger.Calls.Where(c => c.Path == "savingsaccounts/4/mandate/instructions").ToList();
        AssertBody("""
            {"holderIds":[5,6],"signingRule":"ALL","evidenceReference":"MF-2","operation":"CHANGE_MANDATE","idempotencyKey":"key-1"}
            """, instructions[0]);
        AssertBody("""{"clientId":6,"evidenceReference":"C-2"}""", ledger.Request("POST", "savingsaccounts/4/mandate/consents"));
        // The body keys need not follow the builder's order, because the comparison is between
        // parsed trees.
        AssertBody("""
            {"idempotencyKey":"key-2","note":"rent","operation":"DEBIT","method":"WITHDRAWAL","amount":50000,
             "paymentTypeId":1,"receiptNumber":"R-9"}
            """, instructions[1]);
        AssertBody("""{"clientId":6,"evidenceReference":"S-6"}""",
            ledger.Request("POST", "savingsaccounts/4/mandate/instructions/11?command=approve"));
        AssertBody("{}", ledger.Request("POST", "savingsaccounts/4/mandate/instructions/11?command=execute"));
        AssertBody("""{"reason":"duplicate"}""", ledger.Request("POST", "savingsaccounts/4/mandate/instructions/12?command=cancel"));
    }

    // Savings notes, documents, data tables and mobile money tabs
    [Fact]
    public async Task TheSavingsTabsReadTheAccountsNotesDocumentsTablesAndMobileMoney()
    {
        var ledger = new FakeLedger()
            .On("GET", "savings/4/notes", """[{"id":1,"note":"Joint holders visited","createdByUsername":"ann"}]""")
            .On("POST", "savings/4/notes", """{"resourceId":2}""")
            .On("GET", "savings/4/documents", "[]")
            .On("GET", "datatables?apptable=m_savings_account", "[]")
            .On("GET", "savingsaccounts/4/mobile-money", """
                [{"id":78,"createdDate":"2025-03-10T09:30:00","purposeLabel":"Savings Deposit","amount":50000,
                  "status":"COMPLETED","statusLabel":"Completed","resolution":"","requestedByName":"ann"}]
                """);
        var api = await ledger.SignedInAsync();

        // Notes and documents sit under the "savings/4" prefix, not the savingsaccounts path the
        // account itself uses.
        var notes = await EntityRecordsApi.NotesOfAsync(api, "savings/4");
        // The trailing space in the note is trimmed before it is posted.
        await EntityRecordsApi.AddNoteOnAsync(api, "savings/4", "Statement collected ");
        var documents = await EntityRecordsApi.DocumentsOfAsync(api, "savings/4");
        // Data tables are looked up by the account's application table name.
        var tables = await DatatablesApi.DatatablesAsync(api, "m_savings_account");
        // Mobile money payments are listed under the account's savingsaccounts path.
        var payments = await MobileMoneyApi.MobileMoneyAsync(api, "savingsaccounts", 4);

        // A note card is titled with the note text, and its creator is shown as a field.
        AssertCard("Joint holders visited", [], ["Created By: ann"], Assert.Single(notes));
        AssertBody("""{"note":"Statement collected"}""", ledger.Request("POST", "savings/4/notes"));
        Assert.Empty(documents);
        Assert.Empty(tables);
        var p = Assert.Single(payments);
        // The ISO creation time shows as a day, short month, year and 24-hour time. A COMPLETED
        // payment is neither waiting nor flagged, and an empty resolution stays empty.
        Assert.Equal(("10 Mar 2025 09:30", "Savings Deposit", "50,000", "Completed", false, false, ""),
            (p.Created, p.Purpose, p.Amount, p.StatusLabel, p.NeedsAttention, p.InFlight, p.ResolutionText));
    }

    // Savings forms (RecordFormsPage scope "savings": FormCards)
    [Fact]
    public async Task SavingsFormsFindTheirSignedCopiesAmongTheAccountsDocuments()
    {
        var ledger = new FakeLedger()
            .On("GET", "formtemplates", """
                [{"id":1,"formType":"savings_mandate","name":"Savings Mandate","entityType":"savings","active":true,"steps":["savings.open"]},
                 {"id":2,"formType":"loan_contract","name":"Loan Contract","entityType":"loan","active":true,"steps":["loan.approve"]}]
                """)
            .On("GET", "savings/4/documents", """
                [{"id":7,"name":"Savings Mandate (Signed)","fileName":"mandate.pdf","type":"application/pdf"},
                 {"id":8,"name":"ID copy","fileName":"id.jpg"}]
                """);
        var api = await ledger.SignedInAsync();
        // SignedTarget turns this record into the "savings/4" document prefix.
        var record = new FormRecord(5, null, 4, null);

        var all = await FormTemplatesApi.FormTemplatesAsync(api);
        // Only active templates with a step starting "savings." are kept, using an ordinal
        // comparison. Templates with no steps drop out through the ?? false.
        var forms = all.Where(f => f.Active && (f.Steps?.Any(s => s.StartsWith("savings.", StringComparison.Ordinal)) ?? false))
            .ToList();
        // Signed copies are looked up among the account's documents for each kept form.
        var copies = await FormTemplatesApi.SignedCopiesAsync(api, record, forms);

        Assert.Equal("savings/4", FormTemplatesApi.SignedTarget(record)!.Value.Prefix);
        Assert.Equal(["savings_mandate"], forms.Select(f => f.FormType));
        // There is one form with one matching copy. "ID copy" is not named after the form, so it
        // is not taken.
        var copy = Assert.Single(Assert.Single(copies).Value);
        // The label is the file name, and IsPdf follows the document's PDF content type.
        Assert.Equal((7L, "mandate.pdf", true), (copy.Id, copy.Label, copy.IsPdf));
    }

    // List and search fixed/recurring deposit accounts
    [Fact]
    public async Task DepositAccountSearchesRunTheirReportAndOpenTheirKindOfAccount()
    {
        // Only the status is given; every other filter goes at its default, and deposit searches
        // send no account-for filter.
        const string Query = "R_officeId=-1&R_status=300&R_clientName=&R_accountNo=&R_minBalance=-1&R_maxBalance=-1"
            + "&R_fromDate=&R_toDate=";
        var ledger = new FakeLedger()
            .On("GET", "runreports/Fixed Deposit Accounts Search?" + Query + "&R_maxResults=50&R_offsetRows=0", Report(
                ["savings_account_id", "account_no", "client_name", "office_name", "product_name", "status",
                 "account_balance", "deposit_amount", "maturity_date"],
                [21, "FD021", "Ann Okello", "Gulu", "Fixed 12M", "Active", 1000000, 1000000, new[] { 2026, 3, 1 }]))
            .On("GET", "runreports/Fixed Deposit Accounts Search Count?" + Query + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [1]));
        var api = await ledger.SignedInAsync();
        var spec = DepositsApi.FixedAccounts;

        // Page 0 at 50 gives offset 0.
        var result = await ReportSearch.RunSearchAsync(api, spec, new Dictionary<string, string> { ["R_status"] = "300" }, 0, 50);

        var row = Assert.Single(result.Rows);
        // The id column is not shown, which leaves eight cells. Both amounts are formatted and the
        // maturity date array is turned into a date.
        Assert.Equal(["FD021", "Ann Okello", "Gulu", "Fixed 12M", "Active", "1,000,000", "1,000,000", "1 Mar 2026"],
            spec.Columns.Select(c => ReportSearch.Cell(row, c)));
        // The row id is savings_account_id 21, and the row opens a fixed deposit page.
        Assert.Equal((21L, "fixed"), (ReportSearch.RowId(row, spec.RowId), spec.Open));
        // The recurring spec uses its own report, shows installment_amount in column 6 where the
        // fixed spec shows the deposit amount, and opens a recurring page.
        Assert.Equal(("Recurring Deposit Accounts Search", "installment_amount", "recurring"), (DepositsApi.RecurringAccounts.Report,
            DepositsApi.RecurringAccounts.Columns[6].Column, DepositsApi.RecurringAccounts.Open));
    }

    // Search FD/RD transactions
    [Fact]
    public async Task DepositTransactionSearchesRunTheirReportAndOpenTheAccount()
    {
        // Unlike the savings transaction search, this query has no accrual or reversal flags.
        const string Query = "R_startDate=2025-02-01&R_endDate=2025-03-01&R_officeId=-1&R_transactionType=1&R_accountNo="
            + "&R_minAmount=-1&R_maxAmount=-1&R_clientName=&R_transactionId=";
        // Here the transaction date comes as ISO text rather than an array, and it is still shown
        // as a date.
        var ledger = new FakeLedger()
            .On("GET", "runreports/Recurring Deposit Transactions Search?" + Query + "&R_maxResults=50&R_offsetRows=0", Report(
                ["id", "transaction_date", "transaction_type", "account_no", "savings_account_id", "amount"],
                [301, "2025-02-05", "Deposit", "RD022", 22, 50000]))
            .On("GET", "runreports/Recurring Deposit Transactions Search Count?" + Query + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [1]));
        var api = await ledger.SignedInAsync();
        var spec = DepositsApi.RecurringTransactions;

        var result = await ReportSearch.RunSearchAsync(api, spec, new Dictionary<string, string>
        {
            ["R_startDate"] = "2025-02-01", ["R_endDate"] = "2025-03-01", ["R_transactionType"] = "1",
        }, 0, 50);

        var row = Assert.Single(result.Rows);
        // Only the first four cells are checked, and the date text is formatted the same way as an
        // array date.
        Assert.Equal(["301", "5 Feb 2025", "Deposit", "RD022"], spec.Columns.Take(4).Select(c => ReportSearch.Cell(row, c)));
        // The row opens the recurring account it belongs to, id 22.
        Assert.Equal((22L, "recurring"), (ReportSearch.RowId(row, spec.RowId), spec.Open));
    }

    // View a deposit account and act on it (DepositAccountPage: facts, tabs, premature close)
    [Fact]
    public async Task ADepositAccountShowsItsFactsTabsAndActionsAndClosesEarlyAtTheQuotedAmount()
    {
        // One read with transactions and template=true brings the facts, the closure options, the
        // savings accounts and the interest chart together.
        var ledger = new FakeLedger()
            .On("GET", "fixeddepositaccounts/21?associations=transactions&template=true", """
                {"id":21,"accountNo":"FD021","depositProductName":"Fixed 12M","clientId":5,"clientName":"Ann Okello",
                 "status":{"id":300,"value":"Active"},"depositAmount":1000000,"depositPeriod":12,
                 "depositPeriodFrequency":{"id":2,"value":"Months"},"nominalAnnualInterestRate":12.5,"maturityAmount":1125000,
                 "maturityDate":[2026,3,1],"summary":{"accountBalance":1000000},"timeline":{"submittedOnDate":[2025,3,1]},
                 "transactions":[{"id":101,"transactionType":{"value":"Deposit"},"date":[2025,3,1],"amount":1000000,"runningBalance":1000000},
                   {"id":102,"transactionType":{"value":"Deposit"},"date":[2025,3,2],"amount":5,"runningBalance":5,"reversed":true}],
                 "onAccountClosureOptions":[{"id":100,"value":"Withdraw Deposit"},{"id":200,"value":"Transfer To Savings"}],
                 "savingsAccounts":[{"id":4,"accountNo":"SV004"}],
                 "accountChart":{"chartSlabs":[{"id":1,"periodType":{"value":"Months"},"fromPeriod":1,"toPeriod":12,"annualInterestRate":12.5}]}}
                """)
            .On("GET", "standinginstructions?clientId=5&fromAccountId=21&fromAccountType=2&limit=200", """
                {"pageItems":[{"id":3,"name":"Monthly top-up","status":{"value":"Active"},"toAccount":{"accountNo":"SV004"},
                  "amount":50000,"validFrom":[2025,3,1]}]}
                """)
            .On("POST", "fixeddepositaccounts/21?command=calculatePrematureAmount", """
                {"maturityAmount":1050000.4,"onAccountClosureOptions":[{"id":100,"value":"Withdraw Deposit"}]}
                """)
            .On("POST", "fixeddepositaccounts/21?command=prematureClose", """{"resourceId":21}""");
        var api = await ledger.SignedInAsync();

        var a = await DepositsApi.DepositAccountAsync(api, DepositKind.Fixed, 21);
        // Standing instructions are read for this client and account, with account type 2 and a
        // limit of 200.
        var instructions = await DepositsApi.DepositInstructionsAsync(api, a.ClientId, a.Id);
        // The check passed here drops only the undo-activate permission, which leaves four actions
        // for status 300.
        var actions = DepositsApi.ActionsFor(DepositKind.Fixed, a.StatusCode, p => p != "UNDOACTIVATE_FIXEDDEPOSITACCOUNT");
        // The quote is asked for on the close date and returns the amount together with the
        // closure and savings choices.
        var (amount, closures, savings) = await DepositsApi.PrematureAmountAsync(api, DepositKind.Fixed, 21, "2025-09-01");
        // actions[0] is Premature Close. Closure option 200 moves the money to savings account 4,
        // and the note is trimmed.
        await DepositsApi.RunDepositActionAsync(api, DepositKind.Fixed, 21, actions[0], "2025-09-01", null, null,
            a.ClosureOptions[1].Id, a.SavingsAccounts[0].Id, " needs cash ");

        Assert.Equal(("FD021", "Fixed 12M", "Ann Okello", "Active", 300), (a.AccountNo, a.Product, a.Client, a.Status, a.StatusCode));
        // The term joins the period and its frequency, and the rate gets a % sign. Amounts and
        // date arrays are formatted.
        Assert.Equal(["Account Number: FD021", "Customer: Ann Okello", "Deposit Amount: 1,000,000", "Term: 12 Months",
            "Interest Rate: 12.5%", "Maturity Amount: 1,125,000", "Maturity Date: 1 Mar 2026", "Balance: 1,000,000",
            "Submitted On: 1 Mar 2025"], a.Facts.Select(f => $"{f.Key}: {f.Value}"));
        // Only one card appears, so the reversed transaction 102 is dropped here. The savings
        // page, by contrast, keeps reversed rows and marks them.
        AssertCard("Deposit, 1 Mar 2025", [], ["Amount (UGX): 1,000,000", "Balance (UGX): 1,000,000"], Assert.Single(a.Transactions));
        // A chart slab's title is its period range with the period type.
        AssertCard("1 - 12 Months", [], ["Interest Rate: 12.5%"], Assert.Single(a.Chart));
        Assert.Equal([new Option(100, "Withdraw Deposit"), new Option(200, "Transfer To Savings")], a.ClosureOptions);
        Assert.Equal([new Option(4, "SV004")], a.SavingsAccounts);
        // The raw term values are kept for the modify dialog: the deposit amount as a long, the
        // period, and the frequency id.
        Assert.Equal((1_000_000L, 12, 2L), (a.DepositAmount, a.Period, a.PeriodFrequencyId));
        AssertCard("Monthly top-up", ["Active"], ["To Account: SV004", "Amount (UGX): 50,000", "Valid From: 1 Mar 2025"],
            Assert.Single(instructions));
        Assert.Equal(["Premature Close", "Calculate Interest", "Post Interest", "Add Charge"], actions.Select(x => x.Label));
        // The quoted 1050000.4 is reduced to the whole number 1_050_000L. The quote lists one
        // closure option and no savings accounts.
        Assert.Equal((1_050_000L, 1, 0), (amount, closures.Count, savings.Count));
        // The quote request sends only the close date with its format and locale.
        AssertBody("""{"closedOnDate":"2025-09-01","locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "fixeddepositaccounts/21?command=calculatePrematureAmount"));
        // The close sends the note, the chosen closure option and the target savings account along
        // with the date.
        AssertBody("""
            {"locale":"en","dateFormat":"yyyy-MM-dd","closedOnDate":"2025-09-01","note":"needs cash",
             "onAccountClosureId":200,"toSavingsAccountId":4}
            """, ledger.Request("POST", "fixeddepositaccounts/21?command=prematureClose"));
    }

    // View a deposit account and act on it: each action kind goes where it belongs
    [Fact]
    public async Task RecurringDepositActionsGoToTheirOwnEndpointsWithTheirOwnBodies()
    {
        // The actions go to different places: deposits to the recurring transactions path,
        // activate and charges to savingsaccounts paths, and the rest to the recurring account
        // path.
        var ledger = new FakeLedger()
            .On("POST", "recurringdepositaccounts/22/transactions?command=deposit", """{"resourceId":310}""")
            .On("POST", "recurringdepositaccounts/22?command=postInterest", """{"resourceId":22}""")
            .On("POST", "savingsaccounts/22?command=activate", """{"resourceId":22}""")
            .On("POST", "recurringdepositaccounts/22?command=undoapproval", """{"resourceId":22}""")
            .On("PUT", "recurringdepositaccounts/22", """{"resourceId":22}""")
            .On("POST", "savingsaccounts/22/charges", """{"resourceId":33}""")
            .On("DELETE", "recurringdepositaccounts/22", """{"resourceId":22}""");
        var api = await ledger.SignedInAsync();
        var k = DepositKind.Recurring;
        // This helper picks the action for a status by its command rather than by its position in
        // the list.
        DepositAction Action(int status, string command) => DepositsApi.ActionsFor(k, status).Single(a => a.Command == command);

        // After the date come the amount, the payment type, the closure option, the savings
        // account and the note. A deposit uses the first two and the trimmed note.
        await DepositsApi.RunDepositActionAsync(api, k, 22, Action(300, "deposit"), "2025-03-05", 50_000, 1, null, null, " ignored ");
        // With an empty date and an empty note, postInterest sends an empty object.
        await DepositsApi.RunDepositActionAsync(api, k, 22, Action(300, "postInterest"), "", null, null, null, null, "");
        // Activate is sent to the savings account path with its date.
        await DepositsApi.RunDepositActionAsync(api, k, 22, Action(200, "activate"), "2025-03-02", null, null, null, null, "");
        // With an empty date, undoapproval sends only the trimmed note.
        await DepositsApi.RunDepositActionAsync(api, k, 22, Action(200, "undoapproval"), "", null, null, null, null, " wrong product ");
        // The amount goes out as mandatoryRecommendedDepositAmount, next to the period and its
        // frequency id.
        await DepositsApi.ModifyDepositAsync(api, k, 22, 60_000, 12, 2);
        // A null due date leaves dueDate out of the charge body.
        await SavingsOps.AddSavingsChargeAsync(api, 22, 7, 2000, null!);
        await DepositsApi.DeleteDepositAsync(api, k, 22);

        // A deposit carries its amount and payment type; the note goes too.
        AssertBody("""
            {"locale":"en","dateFormat":"yyyy-MM-dd","transactionDate":"2025-03-05","note":"ignored",
             "transactionAmount":50000,"paymentTypeId":1}
            """, ledger.Request("POST", "recurringdepositaccounts/22/transactions?command=deposit"));
        AssertBody("{}", ledger.Request("POST", "recurringdepositaccounts/22?command=postInterest"));
        AssertBody("""{"locale":"en","dateFormat":"yyyy-MM-dd","activatedOnDate":"2025-03-02"}""",
            ledger.Request("POST", "savingsaccounts/22?command=activate"));
        AssertBody("""{"note":"wrong product"}""", ledger.Request("POST", "recurringdepositaccounts/22?command=undoapproval"));
        AssertBody("""
            {"mandatoryRecommendedDepositAmount":60000,"depositPeriod":12,"depositPeriodFrequencyId":2,"locale":"en",
             "dateFormat":"yyyy-MM-dd"}
            """, ledger.Request("PUT", "recurringdepositaccounts/22"));
        AssertBody("""{"chargeId":7,"amount":2000,"locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "savingsaccounts/22/charges"));
        Assert.Single(ledger.Calls, c => c.Method == "DELETE" && c.Path == "recurringdepositaccounts/22");
    }

    // Standing-instruction list and run history (module tabs → catalogue lists)
    [Fact]
    public async Task StandingInstructionsAndTheirRunHistoryReadAsCatalogueRows()
    {
        var ledger = new FakeLedger()
            .On("GET", "standinginstructions?limit=200", """
                {"totalFilteredRecords":1,"pageItems":[{"id":3,"name":"Monthly top-up","fromClient":{"displayName":"Ann Okello"},
                  "fromAccount":{"accountNo":"SV004"},"toAccount":{"accountNo":"000000009"},"amount":50000,
                  "status":{"value":"Active"},"validFrom":[2025,3,1]}]}
                """)
            .On("GET", "standinginstructionrunhistory?limit=200", """
                {"totalFilteredRecords":1,"pageItems":[{"id":9,"name":"Monthly top-up","fromAccount":{"accountNo":"SV004"},
                  "toAccount":{"accountNo":"000000009"},"amount":50000,"status":"success","executionTime":"2025-04-01T06:00:00"}]}
                """);
        var api = await ledger.SignedInAsync();

        // A catalogue reads its rows from the answer's pageItems, taking cells from nested fields
        // in the spec's column order.
        var instructions = await ProductCatalog.CatalogAsync(api, TransfersApi.StandingInstructions);
        var history = await ProductCatalog.CatalogAsync(api, TransfersApi.StandingInstructionHistory);

        var i = Assert.Single(instructions);
        Assert.Equal(3, i.Id);
        // The cells come from nested objects (client name, account numbers, status value), with
        // the amount formatted.
        Assert.Equal(["Monthly top-up", "Ann Okello", "SV004", "000000009", "50,000", "Active", "1 Mar 2025"], i.Cells);
        var h = Assert.Single(history);
        // The run status stays as sent, and the ISO execution time is shown as its date only.
        Assert.Equal(["Monthly top-up", "SV004", "000000009", "50,000", "success", "1 Apr 2025"], h.Cells);
        // The detail path keeps an {id} placeholder for the row's id.
        Assert.Equal("standinginstructions/{id}", TransfersApi.StandingInstructions.Detail);
    }

    // ---- Rules, branches and error paths ---------------------------------------------------

    [Fact]
    public async Task TheLedgersOwnMessageSurfacesAndAnEmptyReportGivesAnEmptyPage()
    {
        const string Filters = "R_officeId=-1&R_status=-1&R_clientName=&R_accountNo=&R_minBalance=-1&R_maxBalance=-1"
                               + "&R_fromDate=&R_toDate=&R_accountFor=ALL";
        // The withdrawal is refused with 403 and an errors array. Both reports answer with columns
        // but no rows.
        var ledger = new FakeLedger()
            .On("POST", "savingsaccounts/4/transactions?command=withdrawal",
                """{"errors":[{"defaultUserMessage":"Insufficient account balance."}]}""", HttpStatusCode.Forbidden)
            .On("GET", "runreports/Savings Accounts Search?" + Filters + "&R_maxResults=50&R_offsetRows=0",
                Report(["savings_account_id"]))
            .On("GET", "runreports/Savings Accounts Search Count?" + Filters + "&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"]));
        var api = await ledger.SignedInAsync();

        // The refusal arrives as an ApiException carrying the HTTP status.
        var refused = await Assert.ThrowsAsync<ApiException>(() =>
            SavingsApi.TransactAsync(api, 4, "withdrawal", "2025-03-05", 9_000_000, null, ""));
        // An empty page report and an empty count report give no rows and a total of 0, not an
        // error.
        var empty = await SavingsApi.SearchSavingsAsync(api, new SavingsFilters(), 0, 50);
        // An unanswered account read fails with the ledger's words, not a blank page.
        var missing = await Assert.ThrowsAsync<ApiException>(() => SavingsApi.SavingsAccountAsync(api, 5));

        // The message comes from the error's defaultUserMessage.
        Assert.Equal((403, "Insufficient account balance."), (refused.Status, refused.Message));
        Assert.Equal((0, 0L), (empty.Rows.Count, empty.Total));
        // A path with no registered answer fails with 404 and "Not found.".
        Assert.Equal((404, "Not found."), (missing.Status, missing.Message));
    }

    [Fact]
    public void TheSavingsActionsFollowTheStatusFlagsAndThePermissionsHeld()
    {
        // When both flags are set, pending approval wins over approved.
        Assert.Equal(SavingsStage.Pending, SavingsOps.StageOf(Json("""{"submittedAndPendingApproval":true,"approved":true}""")));
        // A closed flag alone gives the Closed stage.
        Assert.Equal(SavingsStage.Closed, SavingsOps.StageOf(Json("""{"closed":true}""")));
        // The string "true" is not a JSON true, so it matches no stage and gives Other.
        Assert.Equal(SavingsStage.Other, SavingsOps.StageOf(Json("""{"active":"true"}""")));
        // A closed account offers no actions, whatever permissions are held.
        Assert.Empty(SavingsOps.ActionsFor(SavingsStage.Closed, _ => true));
        // With only the reject permission, a pending account offers just Reject.
        Assert.Equal(["Reject"], SavingsOps.ActionsFor(SavingsStage.Pending, p => p == "REJECT_SAVINGSACCOUNT").Select(a => a.Label));
    }

    [Fact]
    public void ModifyingAnApplicationIsCheckedAndSendsTheGroupOwnerAndOnlyChangedValues()
    {
        var today = new DateTime(2025, 3, 10);
        // A missing date and a negative rate are both reported in one pass.
        Assert.Equal(["Submitted On is required.", "The interest rate cannot be negative."],
            SavingsModifyApi.Validate(null, -1m, today));
        // A date one day after today is in the future and is refused; a rate of 0 is allowed.
        Assert.Equal(["Submitted On cannot be in the future."], SavingsModifyApi.Validate(today.AddDays(1), 0m, today));
        // A null rate passes, since the rate is only checked when given.
        Assert.Empty(SavingsModifyApi.Validate(today, null, today));

        // The terms belong to group 8, so groupId is sent instead of clientId. "G-8" differs from
        // the saved empty id and goes out trimmed, and the new minimum goes out as 5_000L.
        var body = SavingsModifyApi.Body(new SavingsTerms(null, 8, today, "", null, null), today, " G-8 ", null, 5_000);
        Assert.Equal(new Dictionary<string, object?>
        {
            ["submittedOnDate"] = "2025-03-10", ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en", ["groupId"] = 8L,
            ["externalId"] = "G-8", ["minRequiredOpeningBalance"] = 5_000L,
        }, body);
    }

    [Fact]
    public void SignatoriesAreCheckedAndEachInstructionCarriesOnlyItsOwnFields()
    {
        // One person fails the two-person minimum. A count of 3 exceeds the one person, and blank
        // evidence is refused.
        Assert.Equal(["Choose at least two people.", "The number to sign is from 2 to the number of people.",
            "Enter the signed mandate form reference."], MandatesApi.ValidateSetUp(1, 4, "QUORUM", 3, " "));
        // Five people are over the maximum of 4.
        Assert.Equal(["At most 4 people can sign."], MandatesApi.ValidateSetUp(5, 4, "ANY", 0, "MF-3"));
        // A maximum of 0 puts no cap on five people here, and a quorum of 5 out of 5 is allowed.
        Assert.Empty(MandatesApi.ValidateSetUp(5, 0, "QUORUM", 5, "MF-3"));

        // A group sets up without survivorship, and only a quorum sends its count.
        var setUp = MandatesApi.SetUpBody([5, 6], "ANY", 2, null, " MF-3 ");
        // The keys come out in exactly this order: people, rule, evidence.
        Assert.Equal(["holderIds", "signingRule", "evidenceReference"], setUp.Keys);
        // A QUORUM body includes requiredApprovals; survivorship is also given here, but only the
        // count is checked.
        Assert.Equal(2, MandatesApi.SetUpBody([5, 6], "QUORUM", 2, "ESTATE", "MF-3")["requiredApprovals"]);
        // CLOSE sends no amount, even though one is passed. The blank receipt and note are left
        // out too.
        var close = MandatesApi.InstructionBody("CLOSE", 50_000, null, " ", "", "key-3");
        Assert.Equal(new Dictionary<string, object?> { ["idempotencyKey"] = "key-3", ["operation"] = "CLOSE" }, close);
        // A WITHDRAWAL with no amount still sends an amount, of 0.
        Assert.Equal(0L, MandatesApi.InstructionBody("WITHDRAWAL", null, null, "", "", "key-4")["amount"]);
        // ANY and ALL have fixed labels, and an unknown status is shown as it comes.
        Assert.Equal(("Any One to Sign", "All to Sign", "EXPIRING"),
            (MandatesApi.RuleLabel("ANY", 0), MandatesApi.RuleLabel("ALL", 0), MandatesApi.Status("EXPIRING")));
    }

    [Fact]
    public async Task AMandatesInstructionsAreNamedByTheirOperationAndDetails()
    {
        // The account is a group with no mandates or parties. The instructions cover details that
        // are not JSON, missing details, and the other operations.
        var ledger = new FakeLedger().On("GET", "savingsaccounts/4/mandate", """
            {"accountType":"GROUP","instructions":[
              {"id":1,"operation":"DEBIT","details":"not json","status":"PENDING","requiredApprovals":2,"approvals":1},
              {"id":2,"operation":"DEBIT","status":"EXECUTED"},
              {"id":3,"operation":"CLOSE","status":"PENDING"},{"id":4,"operation":"CHANGE_MANDATE","status":"CANCELLED"}]}
            """);
        var api = await ledger.SignedInAsync();

        var d = await MandatesApi.MandateAsync(api, 4);

        // A GROUP account type reads as a group.
        Assert.True(d.IsGroup);
        Assert.Null(d.Current);
        Assert.Empty(d.Parties);
        // DEBIT reads as Withdrawal whether its details fail to parse or are missing.
        Assert.Equal(["Withdrawal", "Withdrawal", "Close Account", "Change Signatories"], d.Instructions.Select(i => i.Summary));
        // 1 of 2 signed is not ready; a request needing no signature is ready while pending.
        Assert.Equal([false, false, true, false], d.Instructions.Select(i => i.Ready));
    }

    [Fact]
    public void ATransferIsCheckedForEveryMissingPickAtOnce()
    {
        var today = new DateTime(2025, 3, 10);
        // Every empty pick is reported at once, in the form's order. The other errors cover a zero
        // amount, a future date and a blank description.
        Assert.Equal(["Office is required.", "Customer is required.", "Account Type is required.", "Account is required.",
            "Amount must be more than zero.", "Transaction Date cannot be in the future.", "Description is required."],
            TransfersApi.Validate(new NewTransfer { Amount = 0, Date = today.AddDays(1), Description = " " }, today));
    }

    [Fact]
    public void DepositActionsFollowTheStatusAndThePermissionsHeld()
    {
        // With no permission check passed, every action for status 100 is offered, in this order.
        Assert.Equal(["Approve", "Modify Application", "Reject", "Withdrawn by Client", "Add Charge", "Delete"],
            DepositsApi.ActionsFor(DepositKind.Fixed, 100).Select(a => a.Label));
        // The check keeps only the two named permissions, so only those labels remain.
        Assert.Equal(["Approve", "Add Charge"], DepositsApi.ActionsFor(DepositKind.Recurring, 100,
            p => p is "APPROVE_RECURRINGDEPOSITACCOUNT" or "CREATE_SAVINGSACCOUNTCHARGE").Select(a => a.Label));
        // At 800 a fixed account offers Close rather than Premature Close.
        Assert.Equal(["Close", "Calculate Interest", "Post Interest", "Add Charge"],
            DepositsApi.ActionsFor(DepositKind.Fixed, 800).Select(a => a.Label));
        // Status 600 offers no actions at all.
        Assert.Empty(DepositsApi.ActionsFor(DepositKind.Fixed, 600));
        // No action on an active fixed account is flagged as a deposit.
        Assert.DoesNotContain(DepositsApi.ActionsFor(DepositKind.Fixed, 300), a => a.Deposit);
    }

    [Fact]
    public async Task APrematureQuoteWithoutAnAmountLeavesTheAccountsOwnChoices()
    {
        // An empty answer shows what happens when the quote carries no amount.
        var ledger = new FakeLedger().On("POST", "recurringdepositaccounts/22?command=calculatePrematureAmount", "{}");
        var api = await ledger.SignedInAsync();

        var (amount, closures, savings) = await DepositsApi.PrematureAmountAsync(api, DepositKind.Recurring, 22, "2025-09-01");

        // With no maturityAmount, the amount is null, not zero.
        Assert.Null(amount);
        // With no options in the answer, the closure and savings lists are empty, not null.
        Assert.Empty(closures);
        Assert.Empty(savings);
    }

    [Fact]
    public void TheMobileMoneyWaitEndsOnAnOutcomeOrTheLimitAndUnverifiedPayoutsNeedConfirming()
    {
        // The holder has a name but is not verified, which is the case where a payout needs
        // confirming.
        var holder = new MobileMoneyHolder("256772000111", "AIRTEL", "Airtel", null, false);

        // A FAILED status ends the wait straight away, even at zero elapsed time.
        Assert.Equal(MobileMoneyOutcome.Failed, MobileMoneyWait.Decide("FAILED", TimeSpan.Zero));
        Assert.Equal(MobileMoneyOutcome.NeedsAttention, MobileMoneyWait.Decide("NEEDS_ATTENTION", TimeSpan.Zero));
        // One second short of Limit, a pending status keeps waiting.
        Assert.Equal(MobileMoneyOutcome.Waiting, MobileMoneyWait.Decide("PENDING", MobileMoneyWait.Limit - TimeSpan.FromSeconds(1)));
        // At Limit, a status with no outcome gives StillProcessing.
        Assert.Equal(MobileMoneyOutcome.StillProcessing, MobileMoneyWait.Decide("", MobileMoneyWait.Limit));
        // A payout (first argument false) to an unverified holder is held back when the number
        // differs from the operator's own.
        Assert.True(MobileMoneyWait.BlockedPayout(false, holder, "256772000111", "256700000000"));
        // The operator's own SIM, a verified holder, and a collection are not held back.
        Assert.False(MobileMoneyWait.BlockedPayout(false, holder, "256772000111", "256772000111"));
        Assert.False(MobileMoneyWait.BlockedPayout(false, holder with { Verified = true }, "256772000111", null));
        Assert.False(MobileMoneyWait.BlockedPayout(true, holder, "256772000111", null));
        // No fee and no total give no fee text at all.
        Assert.Equal("", new MobileMoneyQuote(50_000, 0, "CUSTOMER", null, null).FeeText(true));
        // Resolving as POSTED needs the id of the hand-posted transaction and a note; a blank note
        // counts as missing.
        Assert.Equal(["Enter the ID of the transaction posted by hand.", "Enter a note."],
            MobileMoneyApi.ValidateResolve("POSTED", null, " "));
        // Resolving as RETURNED needs only the note.
        Assert.Empty(MobileMoneyApi.ValidateResolve("RETURNED", null, "Refunded at branch"));
    }

    [Fact]
    public async Task AReversedTransactionCannotBeUndoneAndOnlyALiveHoldIsReleased()
    {
        // Two cases are set up: a hold that is already reversed, and a transaction with nothing
        // but its id.
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/4/transactions/96", """
                {"id":96,"transactionType":{"id":20,"value":"Amount on hold","amountHold":true},"amount":30000,"reversed":true}
                """)
            .On("GET", "savingsaccounts/4/transactions/97", """{"id":97}""");
        var api = await ledger.SignedInAsync();

        var reversedHold = await SavingsTransactionsApi.SavingsTransactionAsync(api, 4, 96);
        var bare = await SavingsTransactionsApi.SavingsTransactionAsync(api, 4, 97);

        // A reversed hold can be neither undone nor released, and its status reads "Undone".
        Assert.Equal((false, false, "Undone"), (reversedHold.CanUndo, reversedHold.CanRelease,
            reversedHold.Fields.Single(f => f.Key == "Status").Value));
        // A transaction with nothing but its id still reads, with no date and nothing to release.
        Assert.Equal((97L, "", null, 0L, true, false), (bare.Id, bare.Type, bare.Date, bare.Amount, bare.CanUndo, bare.CanRelease));
    }
}
