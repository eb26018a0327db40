/*
 * Tests the report, subscription, support and branding calls of the Core API against a FakeLedger,
 * which answers each registered method and path with a set body and status and records the
 * requests. Each job test signs in and drives the calls in the order a page would: list, pick,
 * act. It then checks both what was read back and the exact paths and bodies sent. The
 * rules-and-branches tests call the static helpers directly (defaults, validation, change
 * detection, formatting) or feed odd response shapes and error answers. Requests made during
 * SignedInAsync do not appear in Calls, so call counts start at the first page call.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// The Reports module's jobs, each through the Core calls its page makes, then the rules and
/// branches those jobs rest on.
/// </summary>
public class ReportJobsTests
{
    /// <summary>
    /// The run query the parameters test is expected to build: genericResultSet=true, then each
    /// value under its R_ name, with -1 meaning all officers and a start date from the
    /// financial-year default. The error test reuses it so that its failing answer is served for
    /// the same request.
    /// </summary>
    const string LoanBookRun = "runreports/Loan Book?genericResultSet=true&R_officeId=2&R_loanOfficerId=-1&R_startDate=2024-07-01";

    // Browse the report catalogue (search, category; filtered by CanRunReport)
    [Fact]
    public async Task TheCatalogueKeepsUsedTableReportsByCategoryAndTheOnesThisUserMayRun()
    {
        // Five reports cover each filter: a Chart (id 4) and an unused Table (id 5) should drop
        // out, while the Pentaho report stays alongside the Tables.
        var ledger = new FakeLedger().On("GET", "reports", """
            [{"id":1,"reportName":"Loan Book","reportType":"Table","reportCategory":"Loan","description":"All loans","useReport":true},
             {"id":2,"reportName":"Active Clients","reportType":"Table","reportCategory":"Client","useReport":true},
             {"id":3,"reportName":"Trial Balance","reportType":"Pentaho","reportCategory":"Accounting","useReport":true},
             {"id":4,"reportName":"Loans by Officer","reportType":"Chart","reportCategory":"Loan","useReport":true},
             {"id":5,"reportName":"Old Book","reportType":"Table","reportCategory":"Loan","useReport":false}]
            """);
        // The user holds READ_ rights for two reports only, so CanRunReport should refuse Active
        // Clients.
        var api = await ledger.SignedInAsync("READ_Loan Book", "READ_Trial Balance");

        var all = await api.ReportsAsync();
        var mine = all.Where(r => api.Session!.CanRunReport(r.Name));

        // One GET on the catalogue path and nothing else.
        Assert.Equal("reports", ledger.Calls.Single().Path);
        // The expected order follows the shown category, not the id: Accounting, then Customer,
        // then Loan. The Client category is expected to read Customer, and a missing description
        // becomes an empty string.
        Assert.Equal([new ReportEntry(3, "Trial Balance", "Pentaho", "Accounting", ""),
                      new ReportEntry(2, "Active Clients", "Table", "Customer", ""),
                      new ReportEntry(1, "Loan Book", "Table", "Loan", "All loans")], all);
        // Filtering keeps the catalogue order, so Trial Balance comes before Loan Book.
        Assert.Equal(["Trial Balance", "Loan Book"], mine.Select(r => r.Name));
    }

    // Run a report with parameters
    [Fact]
    public async Task AReportsParametersAreReadTheirChoicesFilledByParentAndTheRunLaidOut()
    {
        // The parameter list arrives as a generic result set whose cells are matched to columns by
        // name. The officer row names the office parameter as its parent, and its options are
        // later fetched with the office value in the query.
        var ledger = new FakeLedger()
            .On("GET", "runreports/FullParameterList?R_reportListing='Loan Book'&parameterType=true", """
                {"columnHeaders":[{"columnName":"parameter_name"},{"columnName":"parameter_variable"},{"columnName":"parameter_label"},
                                  {"columnName":"parameter_displayType"},{"columnName":"parameter_FormatType"},{"columnName":"parameter_default"},
                                  {"columnName":"selectOne"},{"columnName":"selectAll"},{"columnName":"parentParameterName"}],
                 "data":[{"row":["OfficeIdSelectAll","officeId","Office","select","number","0","N","Y",null]},
                         {"row":["loanOfficerIdSelectAll","loanOfficerId","Loan Officer","select","number","0","N","Y","OfficeIdSelectAll"]},
                         {"row":["fyStartDateSelect","startDate","From","date","date","today","N","N",null]}]}
                """)
            .On("GET", "configurations/name/financial-year-beginning-month", """{"name":"financial-year-beginning-month","enabled":true,"value":7}""")
            .On("GET", "runreports/OfficeIdSelectAll?parameterType=true", """
                {"columnHeaders":[{"columnName":"id"},{"columnName":"name"}],"data":[{"row":[1,"Head Office"]},{"row":[2,"Gulu"]}]}
                """)
            .On("GET", "runreports/loanOfficerIdSelectAll?parameterType=true&R_officeId=2", """
                {"columnHeaders":[{"columnName":"id"},{"columnName":"name"}],"data":[{"row":[5,"Okello, Ann"]}]}
                """)
            .On("GET", LoanBookRun, """
                {"columnHeaders":[{"columnName":"client_id","columnDisplayType":"INTEGER"},{"columnName":"loan_account_id","columnDisplayType":"INTEGER"},
                                  {"columnName":"client_name","columnDisplayType":"VARCHAR"},{"columnName":"principal_amount","columnDisplayType":"DECIMAL"},
                                  {"columnName":"interest_rate","columnDisplayType":"DECIMAL"},{"columnName":"disbursed_on","columnDisplayType":"DATE"}],
                 "data":[{"row":[17,41,"Peter Okello",1500000.000000,2.5,[2025,3,5]]},
                         {"row":[18,null,"Sarah Namono","250000.4","3",null]}]}
                """);
        var api = await ledger.SignedInAsync();

        // The report name goes quoted into R_reportListing together with parameterType=true, as
        // the registered path shows.
        var parameters = await api.ReportParamsAsync("Loan Book");
        // Read from the financial-year-beginning-month configuration; with enabled true and value
        // 7 it should give 7.
        var fyMonth = await api.FinancialYearStartMonthAsync();
        // Parameters come back in list order, so office, officer and start are rows 0, 1 and 2.
        var (office, officer, start) = (parameters[0], parameters[1], parameters[2]);
        // A select whose selectAll is Y is expected to gain an All option with id -1 ahead of the
        // ledger's rows.
        var offices = await api.ParamOptionsAsync(office);
        // The parent's Input name and chosen value are passed in, giving the query suffix
        // R_officeId=2; without them the path would not match the registered answer.
        var officers = await api.ParamOptionsAsync(officer, (office.Input, "2"));
        // Values are keyed by the bare Variable names, and the run adds the R_ prefix. For the
        // start date, DefaultDate with month 7 and a day in month 3 goes back to the first of
        // month 7 of the previous year, because the financial year had already begun before that
        // day. That is the R_startDate in LoanBookRun.
        var layout = await api.RunReportLayoutAsync("Loan Book", new Dictionary<string, string>
        {
            [office.Variable] = "2", [officer.Variable] = "-1",
            [start.Variable] = ReportsApi.DefaultDate(start, new DateTime(2025, 3, 15), fyMonth).ToString("yyyy-MM-dd"),
        });

        // selectAll Y maps to true, and the default 0 is kept as text.
        Assert.Equal(new ReportParam("loanOfficerIdSelectAll", "loanOfficerId", "Loan Officer", "select", "0", true, "OfficeIdSelectAll"), officer);
        // A null parent reads as an empty string, and Input is the variable with the R_ prefix
        // that the queries use.
        Assert.Equal(("", "R_officeId"), (office.Parent, office.Input));
        Assert.Equal([new Option(-1, "All"), new Option(1, "Head Office"), new Option(2, "Gulu")], offices);
        Assert.Equal([new Option(-1, "All"), new Option(5, "Okello, Ann")], officers);
        // The key columns are not shown; the headings read as words, the types drive the formats.
        Assert.Equal([("client_name", "Customer", ReportColumnKind.Text), ("principal_amount", "Principal Amount", ReportColumnKind.Number),
                      ("interest_rate", "Interest Rate", ReportColumnKind.Percent), ("disbursed_on", "Disbursed On", ReportColumnKind.Date)],
            layout.Columns.Select(c => (c.Name, c.Heading, c.Kind)));
        // Statement stays false for an ordinary table layout.
        Assert.False(layout.Statement);
        // Rows keep the ledger's order: the first has a loan id, the second does not.
        var (loan, client) = (layout.Rows[0], layout.Rows[1]);
        // The decimal 1500000.000000 prints grouped with no fraction, 2.5 keeps its one decimal,
        // and the date arrives as a year, month, day array.
        Assert.Equal(["Peter Okello", "1,500,000", "2.5", "5 Mar 2025"], loan.Cells);
        // With loan_account_id present the row opens the loan with id 41, and client id 17 goes
        // unused.
        Assert.Equal(("Loan", 41L), (loan.OpenKind, loan.OpenId));
        // Numbers holds the parsed decimal for Number and Percent columns only; text and date
        // cells are null.
        Assert.Equal([null, 1500000m, 2.5m, null], loan.Numbers);
        // Without a loan the row opens its customer.
        Assert.Equal(["Sarah Namono", "250,000", "3", ""], client.Cells);
        // Values sent as strings are still parsed: "250000.4" rounds to 250,000, "3" stays 3, and
        // a null date prints as empty. OpenKind for a customer is lower-case client, unlike Loan
        // for a loan.
        Assert.Equal(("client", 18L), (client.OpenKind, client.OpenId));
    }

    // Export a report to PDF/Excel
    [Fact]
    public async Task AReportIsExportedWithTheSameValuesAsTheRun()
    {
        // Both exports use the run path with exportExcel=true or exportPDF=true in place of
        // genericResultSet, followed by the values.
        var ledger = new FakeLedger()
            .On("GET", "runreports/Loan Book?exportExcel=true&R_officeId=2&R_loanOfficerId=-1", "xlsx bytes")
            .On("GET", "runreports/Loan Book?exportPDF=true&R_officeId=2&R_loanOfficerId=-1", "%PDF");
        var api = await ledger.SignedInAsync();
        // One key is bare and one already carries R_, yet both reach the query with a single R_,
        // so the prefix is added only where it is missing.
        var values = new Dictionary<string, string> { ["officeId"] = "2", ["R_loanOfficerId"] = "-1" };

        // The body comes back as raw bytes; the text is there only to compare against.
        var excel = await api.ExportReportAsync("Loan Book", values, pdf: false);
        var pdf = await api.ExportReportAsync("Loan Book", values, pdf: true);

        Assert.Equal("xlsx bytes", Encoding.UTF8.GetString(excel));
        Assert.Equal("%PDF", Encoding.UTF8.GetString(pdf));
    }

    // --- rules and branches -------------------------------------------------------------------

    [Fact]
    public void AStatementHidesItsStylingColumnsHeadsItsAmountsByPeriodAndBracketsNegatives()
    {
        // The columns are those of a statement layout: a style and an indent, a line label, and a
        // heading and an amount for each period. The layout is parsed straight from JSON, with no
        // request.
        var layout = ReportLayouts.Read(JsonDocument.Parse("""
            {"columnHeaders":[{"columnName":"row_style","columnDisplayType":"VARCHAR"},{"columnName":"indent","columnDisplayType":"INTEGER"},
                              {"columnName":"line","columnDisplayType":"VARCHAR"},{"columnName":"current_heading","columnDisplayType":"VARCHAR"},
                              {"columnName":"current_amount","columnDisplayType":"DECIMAL"},{"columnName":"comparative_heading","columnDisplayType":"VARCHAR"},
                              {"columnName":"comparative_amount","columnDisplayType":"DECIMAL"}],
             "data":[{"row":["heading",0,"Income","Mar 2025",null," ",null]},
                     {"row":["item",1,"Interest","Mar 2025",-1234.5," ",null]}]}
            """).RootElement);

        Assert.True(layout.Statement);
        // The comparative period came back blank, so its amounts are left out.
        Assert.Equal([("line", "Description"), ("current_amount", "Mar 2025")], layout.Columns.Select(c => (c.Name, c.Heading)));
        // Style and Indent come from the hidden styling columns. A null amount prints empty, so
        // the heading row joins to Income and an empty cell. -1234.5 rounds to 1,235 and is shown
        // in brackets.
        Assert.Equal([("heading", 0, "Income|"), ("item", 1, "Interest|(1,235)")],
            layout.Rows.Select(r => (r.Style, r.Indent, string.Join('|', r.Cells))));
        // An error body with no columnHeaders yields a layout with no columns rather than an
        // exception.
        Assert.Empty(ReportLayouts.Read(JsonDocument.Parse("""{"defaultUserMessage":"x"}""").RootElement).Columns);
    }

    [Fact]
    public async Task TheFinancialYearStartsInJanuaryUnlessTheLedgerSetsAValidMonth()
    {
        // No configuration answer is registered yet, so the first read sees a missing setting.
        var ledger = new FakeLedger();
        var api = await ledger.SignedInAsync();
        const string Path = "configurations/name/financial-year-beginning-month";

        var missing = await api.FinancialYearStartMonthAsync();
        ledger.On("GET", Path, """{"enabled":false,"value":7}""");
        var disabled = await api.FinancialYearStartMonthAsync();
        ledger.On("GET", Path, """{"enabled":true,"value":13}""");
        var invalid = await api.FinancialYearStartMonthAsync();

        // A missing setting, a disabled one and a month outside 1 to 12 all fall back to month 1.
        Assert.Equal((1, 1, 1), (missing, disabled, invalid));
        // fyStartDateSelect starts on the first of the financial year's first month: with month 1
        // and a day in month 3, that is month 1 of the same year.
        var fyStart = new ReportParam("fyStartDateSelect", "startDate", "From", "date", "", false);
        Assert.Equal(new DateTime(2025, 1, 1), ReportsApi.DefaultDate(fyStart, new DateTime(2025, 3, 15), 1));
        // startDateSelect gives the first of the given day's month.
        Assert.Equal(new DateTime(2025, 3, 1), ReportsApi.DefaultDate(fyStart with { Name = "startDateSelect" }, new DateTime(2025, 3, 15), 1));
        // endDateSelect gives the given day itself, with the 09:00 time dropped to midnight.
        Assert.Equal(new DateTime(2025, 3, 15), ReportsApi.DefaultDate(fyStart with { Name = "endDateSelect", Variable = "endDate" }, new DateTime(2025, 3, 15, 9, 0, 0), 1));
    }

    [Fact]
    public async Task AReportTheLedgerCannotRunSurfacesItsMessage()
    {
        // A 400 answer whose errors array carries a more specific message than the top-level
        // defaultUserMessage.
        var ledger = new FakeLedger().On("GET", LoanBookRun, """
            {"defaultUserMessage":"Errors contain reason for domain rule validation.",
             "errors":[{"defaultUserMessage":"The report parameter R_officeId is not valid."}]}
            """, HttpStatusCode.BadRequest);
        var api = await ledger.SignedInAsync();

        // Bare keys again, so the request matches LoanBookRun; the date is passed in directly
        // instead of being defaulted.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.RunReportLayoutAsync("Loan Book",
            new Dictionary<string, string> { ["officeId"] = "2", ["loanOfficerId"] = "-1", ["startDate"] = "2024-07-01" }));

        // ApiException carries the HTTP status and prefers the first nested message over the
        // general one.
        Assert.Equal((400, "The report parameter R_officeId is not valid."), (error.Status, error.Message));
    }
}

/// <summary>
/// The Services module's jobs (the institution's own subscription), each through the Core calls
/// its page makes, then the rules and branches those jobs rest on. Charging stays on the ledger's
/// side: these only check what the client sends and what it reads back.
/// </summary>
public class ServicesJobsTests
{
    /// <summary>
    /// Turns field pairs into "label: value" lines, so a whole card compares as one list.
    /// </summary>
    static IEnumerable<string> Pairs(IEnumerable<KeyValuePair<string, string>> pairs) => pairs.Select(p => $"{p.Key}: {p.Value}");

    /// <summary>
    /// One profile answer shared by the profile, plan and branding tests. Colour, sender name and
    /// website are in it, but they stay off the profile card.
    /// </summary>
    const string Profile = """
        {"fullCompanyName":"Tusubira SACCO Ltd","identifier":"tusubira","physicalAddress":"Plot 4, Gulu",
         "admin":{"email":"admin@tusubira.example","phoneNumber":"256772000111"},"statusDisplay":"Active",
         "subscriptionStatusDisplay":"Trial","pricingTier":{"id":2,"name":"Growth","monthlyPriceUgx":250000},
         "billingCycle":"MONTHLY","nextBillingDate":"2025-04-01",
         "hexColorCode":"#1976D2","smsSenderName":"TUSUBIRA","customerPhone":"256772000111","website":null}
        """;

    // Institution account profile: view and edit address/email
    [Fact]
    public async Task TheAccountProfileIsShownAndOnlyAChangedAddressIsPut()
    {
        // The PUT answers with an empty changes object; only the request body is checked.
        var ledger = new FakeLedger()
            .On("GET", "subscription/profile", Profile)
            .On("PUT", "subscription/profile", """{"changes":{}}""");
        var api = await ledger.SignedInAsync();

        // ProfileAsync returns the display fields and the raw profile JSON; this test needs only
        // the fields.
        var (fields, _) = await api.ProfileAsync();
        // Arguments are the new value, then the old one, for address and then email. Trimming
        // makes the new email equal the old one, so only the address should be in the changes.
        var changes = SubscriptionApi.ProfileChanges(" Plot 9, Gulu ", "Plot 4, Gulu", "admin@tusubira.example ", "admin@tusubira.example");
        await api.UpdateProfileAsync(changes);

        // Branding properties and null values stay off the card. The phone gains a plus and a
        // space after 256, MONTHLY reads Monthly, the fee is grouped, and the ISO date shows as
        // day, short month and year.
        Assert.Equal([
            "Registered Name: Tusubira SACCO Ltd", "Identifier: tusubira", "Physical Address: Plot 4, Gulu",
            "Contact Email: admin@tusubira.example", "Contact Phone: +256 772000111", "Institution Status: Active",
            "Subscription Status: Trial", "Current Plan: Growth", "Monthly Fee (UGX): 250,000", "Billing Cycle: Monthly",
            "Next Billing Date: 1 Apr 2025",
        ], Pairs(fields));
        // AssertBody compares the sent JSON with exactly this object, so sending the unchanged
        // email would fail it.
        AssertBody("""{"physicalAddress":"Plot 9, Gulu"}""", ledger.Request("PUT", "subscription/profile"));
    }

    // Institution documents: list, upload, download, delete
    [Fact]
    public async Task InstitutionDocumentsAreListedUploadedDownloadedAndDeleted()
    {
        // The second document has an unknown type and no uploadedDate, covering both fallbacks.
        var ledger = new FakeLedger()
            .On("GET", "subscription/profile/documents", """
                [{"id":5,"documentType":"TRADING_LICENSE","fileName":"licence.pdf","uploadedDate":"2025-01-10T09:00:00"},
                 {"id":6,"documentType":"CUSTOM_X","fileName":"other.pdf"}]
                """)
            .On("POST", "subscription/profile/documents", """{"id":7}""")
            .On("GET", "subscription/profile/documents/5/download", "licence")
            .On("DELETE", "subscription/profile/documents/6", "");
        var api = await ledger.SignedInAsync();

        var documents = await api.InstitutionDocumentsAsync();
        // replace: true adds a replace part to the multipart upload; the brand test passes false
        // and expects no such part.
        await api.UploadInstitutionDocumentAsync("TIN_CERTIFICATE", [1, 2], "tin.pdf", replace: true);
        // Download and delete take their ids from the list, so the paths carry 5 and 6.
        var file = await api.DownloadInstitutionDocumentAsync(documents[0].Id);
        await api.DeleteInstitutionDocumentAsync(documents[1].Id);

        // A known document type reads as title-case words, with underscores turned into spaces.
        Assert.Equal(("Trading License", 5L), (documents[0].Title, documents[0].Id));
        // The clock part of the upload time is dropped, and a document without uploadedDate gets
        // no Uploaded line.
        Assert.Equal(["File: licence.pdf", "Uploaded: 10 Jan 2025"], Pairs(documents[0].Fields));
        // An unknown kind shows its own code.
        Assert.Equal(("CUSTOM_X", "File: other.pdf"), (documents[1].Title, Pairs(documents[1].Fields).Single()));
        // The multipart body is checked only for field names and values, so part order and
        // boundary text can vary.
        var upload = ledger.Request("POST", "subscription/profile/documents").Body;
        Assert.Contains("name=documentType", upload);
        Assert.Contains("TIN_CERTIFICATE", upload);
        Assert.Contains("name=replace", upload);
        Assert.Equal("licence", Encoding.UTF8.GetString(file));
        // Calls renders each request as method and path; the delete must be the last request.
        Assert.Equal("DELETE subscription/profile/documents/6", Calls(ledger).Last());
    }

    // Service wallet: balance, top-up (mobile money or bank with receipt), liquidation, wallet reports
    [Fact]
    public async Task TheWalletIsShownToppedUpByBankWithItsReceiptAndLiquidatedToMobileMoney()
    {
        var ledger = new FakeLedger()
            .On("GET", "subscription/wallet", """
                {"accountNo":"000000099","actualBalance":1500000,"availableBalance":1200000,"status":"ACTIVE","statusDisplay":"Active"}
                """)
            .On("POST", "subscription/wallet-topups", """{"resourceId":15}""")
            .On("POST", "subscription/wallet-topups/15/receipt", """{"resourceId":15}""")
            .On("POST", "subscription/wallet-liquidations", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        var wallet = await api.WalletAsync();
        // Arguments are channel, amount, bank name, bank reference and payer number; a complete
        // bank top-up yields no messages.
        Assert.Empty(SubscriptionApi.ValidateTopup("BANK", 500_000, "Stanbic", "DEP-77", ""));
        // For BANK, TopupBody trims the bank fields and drops the provider and payer number, as
        // the exact body below shows.
        var id = await api.CreateTopupAsync(SubscriptionApi.TopupBody("BANK", 500_000, " Stanbic ", " DEP-77 ", "MTN", ""));
        // The resourceId 15 from the top-up answer becomes part of the receipt path, so a receipt
        // can only follow a created top-up.
        await api.UploadTopupReceiptAsync(id, [1, 2, 3], "slip.pdf");
        // For MOMO only the trimmed number goes into beneficiaryDetails; the blank bank fields are
        // not sent.
        await api.CreateLiquidationAsync(SubscriptionApi.LiquidationBody(300_000, "MOMO", "AIRTEL", " 256752000111 ", "", "", "", "", " "));

        Assert.Equal(["Wallet Account: 000000099", "Actual Balance (UGX): 1,500,000", "Available Balance (UGX): 1,200,000", "Status: Active"],
            Pairs(wallet));
        // Skip(1) passes over the wallet GET; the three POSTs must come in this order.
        Assert.Equal(["POST subscription/wallet-topups", "POST subscription/wallet-topups/15/receipt", "POST subscription/wallet-liquidations"],
            Calls(ledger).Skip(1));
        AssertBody("""{"channel":"BANK","amount":500000,"bankName":"Stanbic","bankReference":"DEP-77"}""",
            ledger.Request("POST", "subscription/wallet-topups"));
        Assert.Contains("slip.pdf", ledger.Request("POST", "subscription/wallet-topups/15/receipt").Body);
        AssertBody("""{"amount":300000,"channel":"MOMO","provider":"AIRTEL","beneficiaryDetails":{"msisdn":"256752000111"}}""",
            ledger.Request("POST", "subscription/wallet-liquidations"));
    }

    // Billing: invoices (PDF), change plan, service prices
    [Fact]
    public async Task InvoicesAndPlansAreShownTheCurrentPlanMarkedAndAnotherChosen()
    {
        // Invoices are paged, and the first call asks for page 0 with size 50.
        var ledger = new FakeLedger()
            .On("GET", "subscription/invoices?page=0&size=50", """
                {"content":[{"id":31,"invoiceNumber":"INV-2025-03","status":"UNPAID","billingPeriodStart":"2025-03-01",
                  "billingPeriodEnd":"2025-03-31","amount":250000,"dueDate":"2025-04-07"}],"totalElements":1}
                """)
            .On("GET", "subscription/invoices/31/pdf", "%PDF invoice")
            .On("GET", "subscription/profile", Profile)
            .On("GET", "subscription/profile/pricing-tiers", """
                [{"id":1,"name":"Starter","monthlyPriceUgx":0,"description":"For small groups","maxActiveLoans":500,"hasUnlimitedSavings":true},
                 {"id":2,"name":"Growth","monthlyPriceUgx":250000,"hasUnlimitedLoans":true,"hasUnlimitedSavings":true,"hasUnlimitedShares":true},
                 {"id":3,"name":"Enterprise","monthlyPriceUgx":-1}]
                """)
            .On("GET", "subscription/service-prices", """[{"name":"SMS","priceUgx":35,"unit":"message"}]""")
            .On("PUT", "subscription/profile", """{"changes":{}}""");
        var api = await ledger.SignedInAsync();

        // Single also asserts that the page held exactly one invoice.
        var invoice = (await api.InvoicesAsync()).Single();
        var pdf = await api.InvoicePdfAsync(invoice.Id);
        var (_, profile) = await api.ProfileAsync();
        // The current tier id, 2 here, is read from the raw profile and passed on, which is how
        // the Current Plan badge lands on the second card.
        var (plans, prices) = await api.PlanAsync(profile.GetProperty("pricingTier").GetProperty("id").GetInt64());
        // plans[2] is tier 3, so the PUT body carries pricingTierId 3.
        await api.ChangePlanAsync(plans[2].Id);

        // The invoice number becomes the title, and the raw status is the only badge.
        Assert.Equal(("INV-2025-03", "UNPAID"), (invoice.Title, invoice.Badges.Single()));
        Assert.Equal(["Period: 1 Mar 2025 - 31 Mar 2025", "Amount (UGX): 250,000", "Due Date: 7 Apr 2025"], Pairs(invoice.Fields));
        Assert.Equal("%PDF invoice", Encoding.UTF8.GetString(pdf));
        // A price of 0 shows as UGX 0. Limits show a numeric cap as "Up to N" and a true unlimited
        // flag as "Unlimited".
        Assert.Equal(["Monthly Fee: UGX 0", "Description: For small groups", "Limits: Up to 500 Loans, Unlimited Savings"], Pairs(plans[0].Fields));
        Assert.Equal(["Current Plan"], plans[1].Badges);
        Assert.Empty(plans[0].Badges);
        // A price of -1 reads as Custom Pricing, and a tier with no other properties gets that one
        // field only.
        Assert.Equal("Monthly Fee: Custom Pricing", Pairs(plans[2].Fields).Single());
        // A service price reads as the UGX amount per unit.
        Assert.Equal(("SMS", "Price: UGX 35 / message"), (prices[0].Title, Pairs(prices[0].Fields).Single()));
        AssertBody("""{"pricingTierId":3}""", ledger.Request("PUT", "subscription/profile"));
    }

    // Integrations: SMS, USSD and AI-assessment credit balances; buy bundles; usage logs
    [Fact]
    public async Task ServiceBalancesAndBundlesAreReadAndABundleBoughtUnderItsPurchaseId()
    {
        var ledger = new FakeLedger()
            .On("GET", "subscription/sms/balance", """{"remaining":1200,"reserved":30,"used":4800}""")
            .On("GET", "subscription/ussd/balance", """{"remainingSeconds":600}""")
            .On("GET", "subscription/sms/bundles", """[{"id":3,"name":"SMS 1,000","smsCount":1000,"priceUgx":30000}]""")
            .On("POST", "subscription/sms/bundle-purchases", """{"resourceId":44}""");
        var api = await ledger.SignedInAsync();

        // ServiceKind picks the sms or ussd segment of the balance, bundle and purchase paths.
        var sms = await api.ServiceBalanceAsync(ServiceKind.Sms);
        var ussd = await api.ServiceBalanceAsync(ServiceKind.Ussd);
        var bundle = (await api.BundlesAsync(ServiceKind.Sms)).Single();
        // The caller supplies the correlation id; the refused-purchase test shows that a failed
        // purchase is not sent again.
        await api.BuyBundleAsync(ServiceKind.Sms, bundle.Id, "purchase-1");

        // SMS shows remaining, reserved and used credits with grouping (1200 reads 1,200), while
        // USSD shows only seconds.
        Assert.Equal(["Available SMS Credits: 1,200", "Reserved for Sending: 30", "Used: 4,800"], Pairs(sms));
        Assert.Equal(["Available Seconds: 600"], Pairs(ussd));
        // ServiceBundle holds id, name, message count and price, in that order.
        Assert.Equal(new ServiceBundle(3, "SMS 1,000", 1000, 30000), bundle);
        AssertBody("""{"bundleId":3,"correlationId":"purchase-1"}""", ledger.Request("POST", "subscription/sms/bundle-purchases"));
    }

    // Insurance premiums report
    [Fact]
    public async Task InsurancePremiumsAreTheWalletsInsuranceFeesForThePeriod()
    {
        // Fixed filters for the premiums search: the transaction type is pinned to INSURANCE_FEE
        // and every other filter is sent empty.
        const string Filters = "R_startDate=2025-01-01&R_endDate=2025-03-31&R_transactionType=INSURANCE_FEE&R_direction=&R_status=&R_channel=&R_reference=&R_recipient=";
        // The page and the count are two reports with the same filters. The count always asks for
        // maxResults 5000 from offset 0, whatever page is shown.
        var ledger = new FakeLedger()
            .On("GET", $"runreports/Service Wallet Transactions Search?{Filters}&R_maxResults=25&R_offsetRows=0", """
                [{"id":77,"transaction_date":"2025-02-01","transaction_type":"INSURANCE_FEE","wallet_amount":12000,"reference":"INS-77","balance":988000}]
                """)
            .On("GET", $"runreports/Service Wallet Transactions Search Count?{Filters}&R_maxResults=5000&R_offsetRows=0", """[{"total_count":1}]""");
        var api = await ledger.SignedInAsync();
        var spec = SubscriptionApi.InsurancePremiums;

        // Only the dates come from the caller. 0 and 25 are the offset and page size, sent as
        // R_offsetRows and R_maxResults.
        var found = await api.RunSearchAsync(spec,
            new Dictionary<string, string> { ["R_startDate"] = "2025-01-01", ["R_endDate"] = "2025-03-31" }, 0, 25);

        // Total comes from total_count in the count report, not from the number of rows.
        Assert.Equal(1, found.Total);
        // Each spec column formats its own value: the date as day and short month, id and type as
        // given, and amounts grouped.
        Assert.Equal(["1 Feb 2025", "77", "INSURANCE_FEE", "12,000", "INS-77", "988,000"],
            spec.Columns.Select(c => ReportSearch.Cell(found.Rows[0], c)));
    }

    // Support tickets: list, filter, new ticket with attachments, view, reply, resolve/reopen, download attachment
    [Fact]
    public async Task ATicketIsOpenedWithAFileRepliedToResolvedAndItsFileDownloaded()
    {
        // One ticket detail answer is reused for create, open, reply and resolve; the resolve
        // answer switches canReopen to true.
        const string Detail = """
            {"ticket":{"number":"124","reference":"GL#124","title":"Cannot post","status":"Received","statusKey":"received",
                       "category":"Incident","productArea":"Loans","openedBy":"Ann Okello","createdAt":"2025-03-01T08:00:00Z"},
             "messages":[{"id":1,"fromLandedex":false,"author":"Ann Okello","createdAt":"2025-03-01T08:00:00Z","body":"It fails",
                          "attachments":[{"id":9,"messageId":1,"fileName":"screen.png","size":2048,"contentType":"application/octet-stream"}]}],
             "canReply":true,"canResolve":true,"canReopen":false}
            """;
        var ledger = new FakeLedger()
            .On("GET", "support/tickets", """
                [{"number":"123","reference":"GL#123","title":"Statement totals","status":"Waiting for Your Reply","statusKey":"waiting",
                  "category":"Question","productArea":"Reports","openedBy":"Ann Okello","createdAt":"2025-02-01T08:00:00Z",
                  "updatedAt":"2025-02-02T09:30:00+03:00"}]
                """)
            .On("POST", "support/tickets", Detail)
            .On("GET", "support/tickets/124", Detail)
            .On("POST", "support/tickets/124/replies", Detail)
            .On("POST", "support/tickets/124?command=resolve", Detail.Replace("\"canReopen\":false", "\"canReopen\":true"))
            .On("GET", "support/tickets/124/messages/1/attachments/9", "png");
        var api = await ledger.SignedInAsync();

        var tickets = await api.SupportTicketsAsync();
        Assert.Empty(SupportApi.ValidateTicket("Cannot post", "Incident", "Loans", "It fails"));
        // Subject and description are trimmed before sending, true goes out as moneyAffected Yes,
        // and each upload becomes a files part named after its file.
        var created = await api.CreateSupportTicketAsync(" Cannot post ", "Incident", "Loans", true, " It fails ",
            [new SupportUpload("screen.png", [1, 2, 3])]);
        // The ticket number from the created answer, 124, builds the detail, reply, command and
        // attachment paths.
        var opened = await api.SupportTicketAsync(created.Ticket.Number);
        await api.ReplySupportAsync(opened.Ticket.Number, " Still failing ", []);
        var resolved = await api.SupportCommandAsync(opened.Ticket.Number, "resolve");
        // The attachment's message id 1 and attachment id 9 form the download path.
        var file = opened.Messages[0].Files.Single();
        var bytes = await api.SupportFileAsync(opened.Ticket.Number, file);

        var ticket = tickets.Single();
        Assert.Equal(("GL#123", "waiting", "Question"), (ticket.Reference, ticket.StatusKey, ticket.Category));
        // The offset is applied first: 09:30 at +03:00 is 06:30 UTC, which is then shown in the
        // machine's local zone.
        Assert.Equal(new DateTime(2025, 2, 2, 6, 30, 0, DateTimeKind.Utc).ToLocalTime(), ticket.Updated);
        // With no closed time in the answer, Closed stays null.
        Assert.Null(ticket.Closed);
        var sent = ledger.Request("POST", "support/tickets").Body;
        foreach (var part in new[] { "name=title", "Cannot post", "name=moneyAffected", "Yes", "name=source", "Desktop Ledger",
                                     "name=files; filename=screen.png" })
            Assert.Contains(part, sent);
        Assert.Contains("Still failing", ledger.Request("POST", "support/tickets/124/replies").Body);
        Assert.Equal(("124", true, false), (created.Ticket.Number, created.CanReply, created.CanReopen));
        Assert.Equal(new DateTime(2025, 3, 1, 8, 0, 0, DateTimeKind.Utc).ToLocalTime(), opened.Messages[0].Created);
        // A generic content type still shows a .png as a picture.
        Assert.Equal((true, false, 2048L), (file.IsImage, file.IsPdf, file.Size));
        Assert.True(resolved.CanReopen);
        // Resolve is a POST with command=resolve in the query and an empty JSON object as its
        // body.
        AssertBody("{}", ledger.Request("POST", "support/tickets/124?command=resolve"));
        Assert.Equal("png", Encoding.UTF8.GetString(bytes));
    }

    // Announcements
    [Fact]
    public async Task AnnouncementsAreReadFromTheirEnvelopeAndAttributes()
    {
        // Two shapes in one data envelope: the first keeps its fields under attributes, the second
        // holds them at the top level and has an unparseable publishedAt.
        var ledger = new FakeLedger().On("GET", "subscription/announcements?limit=20", """
            {"data":[{"id":1,"attributes":{"title":"New USSD menu","category":"feature","publishedAt":"2025-03-10T12:00:00",
                                           "excerpt":"Members can now check loans by USSD."}},
                     {"id":2,"title":"Maintenance window","publishedAt":"soon"}]}
            """);
        var api = await ledger.SignedInAsync();

        var cards = await api.AnnouncementsAsync();

        // The card Id is its position in the list (0 and 1), not the answer's id. The category is
        // capitalised into the badge.
        Assert.Equal(("New USSD menu", "Feature", 0L), (cards[0].Title, cards[0].Badges.Single(), cards[0].Id));
        Assert.Equal(["Published: 10 Mar 2025", "Summary: Members can now check loans by USSD."], Pairs(cards[0].Fields));
        // With no category, the badge falls back to Product.
        Assert.Equal(("Maintenance window", "Product", 1L), (cards[1].Title, cards[1].Badges.Single(), cards[1].Id));
        // An unparseable publishedAt and a missing excerpt leave the card with no fields.
        Assert.Empty(cards[1].Fields);
    }

    // Brand & communications: logos, stamp, signature files, colours, customer care, communications settings
    [Fact]
    public async Task TheBrandIsReadWithItsFilesAndOnlyChangedSettingsArePut()
    {
        // The documents mix brand files with a licence and include two primary logos, so the later
        // logo must win.
        var ledger = new FakeLedger()
            .On("GET", "subscription/profile", Profile)
            .On("GET", "subscription/profile/documents", """
                [{"id":5,"documentType":"LOGO_PRIMARY","fileName":"logo.png"},{"id":6,"documentType":"TRADING_LICENSE","fileName":"l.pdf"},
                 {"id":8,"documentType":"LOGO_PRIMARY","fileName":"logo-2025.png"},{"id":9,"documentType":"STAMP","fileName":"stamp.png"}]
                """)
            .On("POST", "subscription/profile/documents", """{"id":10}""")
            .On("PUT", "subscription/profile", """{"changes":{}}""");
        var api = await ledger.SignedInAsync();

        // The brand settings are read from the profile answer into a flat string map.
        var values = await api.BrandingAsync();
        // The same documents list is read again, keeping only brand types.
        var files = await api.BrandingFilesAsync();
        await api.UploadInstitutionDocumentAsync("SIGNATURE", [1], "sign.png", replace: false);
        // The accent colour gets a new value, and the sender name only gains surrounding spaces.
        var next = new Dictionary<string, string>(values) { ["accentColor"] = "#FF9800", ["smsSenderName"] = " TUSUBIRA " };
        Assert.Empty(BrandingApi.Validate(next));
        // Changes compares trimmed values, so only accentColor survives. It returns a nullable
        // map, taken as non-null here.
        var changes = BrandingApi.Changes(values, next);
        await api.UpdateProfileAsync(changes!);

        // The null website becomes an empty string, and the other values come across as sent.
        Assert.Equal(("#1976D2", "TUSUBIRA", "256772000111", ""), (values["hexColorCode"], values["smsSenderName"], values["customerPhone"], values["website"]));
        Assert.Equal(13, values.Count);
        // The later primary logo, id 8, replaces id 5, and the trading licence is left out.
        Assert.Equal(new Dictionary<string, (long, string)> { ["LOGO_PRIMARY"] = (8, "logo-2025.png"), ["STAMP"] = (9, "stamp.png") }, files);
        // replace: false sends no replace part at all, not a false value.
        Assert.DoesNotContain("name=replace", ledger.Request("POST", "subscription/profile/documents").Body);
        AssertBody("""{"accentColor":"#FF9800"}""", ledger.Request("PUT", "subscription/profile"));
    }

    // --- rules and branches -------------------------------------------------------------------

    [Fact]
    public async Task ARefusedPurchaseSurfacesTheLedgersMessageAndIsNotSentAgain()
    {
        // 402 Payment Required with only a top-level message.
        var ledger = new FakeLedger().On("POST", "subscription/sms/bundle-purchases",
            """{"defaultUserMessage":"The Service Wallet balance is too low for this bundle."}""", HttpStatusCode.PaymentRequired);
        var api = await ledger.SignedInAsync();

        var error = await Assert.ThrowsAsync<ApiException>(() => api.BuyBundleAsync(ServiceKind.Sms, 3, "purchase-1"));

        Assert.Equal((402, "The Service Wallet balance is too low for this bundle."), (error.Status, error.Message));
        // One call only: the refused purchase is not retried.
        Assert.Single(ledger.Calls);
    }

    [Fact]
    public void TopUpsAndLiquidationsCarryOnlyTheirChannelsDetails()
    {
        // ValidateTopup reports every problem at once. For MOMO a missing amount fails, and so
        // does a local-format number, since the payer's number must be 256 followed by nine
        // digits.
        Assert.Equal(["Enter an amount more than zero.", "Enter the payer's number as 256XXXXXXXXX."],
            SubscriptionApi.ValidateTopup("MOMO", null, "", "", "0772000111"));
        // A whitespace bank name counts as missing, even with a reference given.
        Assert.Equal(["Enter the bank and the deposit reference."], SubscriptionApi.ValidateTopup("BANK", 100, " ", "DEP-1", ""));
        // For MOMO the bank arguments are dropped, the number is trimmed, and the amount goes out
        // as a long.
        Assert.Equal(new Dictionary<string, object> { ["channel"] = "MOMO", ["amount"] = 5000L, ["provider"] = "MTN", ["msisdn"] = "256772000111" },
            SubscriptionApi.TopupBody("MOMO", 5000, "ignored", "ignored", "MTN", " 256772000111 "));

        // A bank payout drops its blank fields and goes through the bank provider.
        var bank = SubscriptionApi.LiquidationBody(100_000, "BANK", "MTN", "256772000111", " Tusubira SACCO ", "0123", "Stanbic", " ", "");
        // A bank payout uses a fixed provider, whatever provider argument is passed.
        Assert.Equal("FLUTTERWAVE", bank["provider"]);
        // The trimmed bank fields use snake_case keys, and the blank argument is left out.
        Assert.Equal(new Dictionary<string, object> { ["account_name"] = "Tusubira SACCO", ["account_number"] = "0123", ["bank_name"] = "Stanbic" },
            bank["beneficiaryDetails"]);
    }

    [Fact]
    public void BrandSettingsAreCheckedAndOnlyRealChangesSent()
    {
        // Each failing field adds one message, in a fixed order. A three-digit colour is refused,
        // and a sender name of 13 characters breaks the 11 limit. Emails without a dot after the @
        // fail, a phone with a plus fails, and http//sacco is not a web address.
        Assert.Equal([
            "Primary Color is required.", "Accent Color must look like #1976D2.", "SMS Sender Name is at most 11 characters.",
            "Enter a valid Email From Address.", "Enter a valid Customer Care Email.",
            "Enter a Ugandan Customer Care Phone such as 256700123456.", "Enter a web address such as www.example.co.ug.",
        ], BrandingApi.Validate(new Dictionary<string, string>
        {
            ["hexColorCode"] = "", ["accentColor"] = "#FFF", ["smsSenderName"] = "TUSUBIRASACCO", ["emailFromAddress"] = "info@sacco",
            ["customerEmail"] = "care@", ["customerPhone"] = "+256772000111", ["website"] = "http//sacco",
        }));
        // Lower-case hex passes, and absent fields are not checked, so a lone colour and web
        // address are valid.
        Assert.Empty(BrandingApi.Validate(new Dictionary<string, string> { ["hexColorCode"] = "#1976d2", ["website"] = "https://sacco.example.ug/about" }));
        // After trimming the sender name is unchanged, but clearing the web address is a real
        // change and is sent as an empty string.
        Assert.Equal(new Dictionary<string, object?> { ["website"] = "" },
            BrandingApi.Changes(new Dictionary<string, string> { ["smsSenderName"] = "X", ["website"] = "w.example" },
                                new Dictionary<string, string> { ["smsSenderName"] = " X ", ["website"] = "" }));
        // A blank new address is not a change, so it cannot clear the stored one, and an equal
        // email adds nothing.
        Assert.Empty(SubscriptionApi.ProfileChanges(" ", "Plot 4", "admin@tusubira.example", "admin@tusubira.example"));
    }

    [Fact]
    public void SupportTicketsAndTheirFilesAreCheckedBeforeSending()
    {
        // The four required fields are checked after trimming, with one message each.
        Assert.Equal(["Enter a short subject.", "Choose a category.", "Choose the product area.", "Describe the problem."],
            SupportApi.ValidateTicket("  ", "", "", " "));
        // 151 characters break the subject limit; the other fields may be a single character.
        Assert.Equal(["Keep the subject under 150 characters."], SupportApi.ValidateTicket(new string('x', 151), "Question", "Loans", "m"));
        // Extensions match case-insensitively, so scan.PDF passes the type check and fails only on
        // size. A size of 0 is empty, and one byte over MaxFileBytes is too large.
        Assert.Equal([
            "setup.exe is not allowed. Attach a PDF, PNG or JPG image, Word or Excel document, or a text or CSV file.",
            "notes.txt is empty.", "scan.PDF is larger than 10 MB.",
        ], new[]
        {
            SupportApi.FileProblem("setup.exe", 10), SupportApi.FileProblem("notes.txt", 0),
            SupportApi.FileProblem("scan.PDF", SupportApi.MaxFileBytes + 1),
        }.Select(p => p ?? "(accepted)"));
        // Exactly MaxFileBytes is accepted, and null means no problem.
        Assert.Null(SupportApi.FileProblem("book.xlsx", SupportApi.MaxFileBytes));
        // Sizes under a megabyte show whole kilobytes and never less than 1 KB: 300 bytes reads 1
        // KB, 1,536 reads 2 KB, and 1,572,864 bytes is 1.5 MB.
        Assert.Equal(["1 KB", "2 KB", "1.5 MB"], new[] { 300L, 1536L, 1_572_864L }.Select(SupportApi.FileSize));
    }

    [Fact]
    public async Task ListsAnsweredInAnotherShapeStillRead()
    {
        // Each list answers in another shape: a bare array for the paged invoices, a single
        // balance for the wallet, a bare array of announcements, a paged object for tickets and an
        // empty object for documents.
        var ledger = new FakeLedger()
            .On("GET", "subscription/invoices?page=0&size=50", "[]")
            .On("GET", "subscription/wallet", """{"balance":75000}""")
            .On("GET", "subscription/announcements?limit=20", """[{"title":"Hello"}]""")
            .On("GET", "support/tickets", """{"content":[]}""")
            .On("GET", "subscription/profile/documents", "{}");
        var api = await ledger.SignedInAsync();

        Assert.Empty(await api.InvoicesAsync());
        // A wallet that sends one balance shows it as both.
        Assert.Equal(["Actual Balance (UGX): 75,000", "Available Balance (UGX): 75,000"], Pairs(await api.WalletAsync()));
        Assert.Equal("Hello", (await api.AnnouncementsAsync()).Single().Title);
        Assert.Empty(await api.SupportTicketsAsync());
        // An object holding no list reads as no brand files.
        Assert.Empty(await api.BrandingFilesAsync());
    }
}
