/*
 * Runs the accounting and product Core calls against a FakeLedger of canned answers keyed by
 * method and path, each job test in the order a page would make them. The job tests sign in, call
 * the Core, then check the paths sent and, through AssertBody, the exact JSON bodies, including
 * the fields that must be left out. The tests after the job tests call the validators and payload
 * builders directly, to pin down their messages, the order of those messages, and the branches
 * that decide which fields a body carries. Choice lists are compared as Option records, with
 * accounts labelled as code - name.
 */
using System.Net;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// Accounting and products: the Core calls each page makes, in the page's order, against a fake
/// ledger.
/// </summary>
public class AccountingJobsTests
{
    /// <summary>
    /// Shorthand for the label and value pairs that catalogue details and dividend fields are
    /// compared against.
    /// </summary>
    static KeyValuePair<string, string> F(string label, string value) => KeyValuePair.Create(label, value);

    /// <summary>
    /// A chart listed out of type and code order. It has an expense account first, a detail account
    /// before its header, and a disabled liability with a description. Only Cash carries
    /// nameDecorated, so the others fall back to their plain name. Tests expect it sorted by type,
    /// then by code.
    /// </summary>
    const string Chart = """
        [{"id":51,"glCode":"5100","name":"Rent","type":{"id":5,"value":"EXPENSE"},"usage":{"id":1,"value":"DETAIL"},"manualEntriesAllowed":true},
         {"id":11,"glCode":"1100","name":"Cash","nameDecorated":"....Cash","parentId":10,"type":{"id":1,"value":"ASSET"},
          "usage":{"id":1,"value":"DETAIL"},"manualEntriesAllowed":true},
         {"id":10,"glCode":"1000","name":"Current Assets","type":{"id":1,"value":"ASSET"},"usage":{"id":2,"value":"HEADER"}},
         {"id":21,"glCode":"2100","name":"VAT Payable","type":{"id":2,"value":"LIABILITY"},"usage":{"id":1,"value":"DETAIL"},
          "disabled":true,"description":"Output VAT"}]
        """;

    // Search and export journal entries
    [Fact]
    public async Task JournalEntrySearchOffersTheChartAsALookupAndOpensRowsByTransactionId()
    {
        var spec = ReportSearch.JournalEntries;
        // The filter values as the registered paths expect them. An empty transaction id is still
        // sent, as R_transactionId= with nothing after it.
        const string filters = "R_startDate=2025-02-01&R_endDate=2025-03-03&R_officeId=-1&R_glAccountId=11&R_entryType=Manual&R_transactionId=";
        // The search asks for 50 rows, the count and the Excel export for 5000. The export puts
        // exportExcel=true ahead of the filters, and its answer is read as raw bytes rather than
        // JSON.
        var ledger = new FakeLedger()
            .On("GET", "glaccounts", Chart)
            .On("GET", $"runreports/Journal Entries Search?{filters}&R_maxResults=50&R_offsetRows=0", """
                {"columnHeaders":[{"columnName":"entry_id"},{"columnName":"transaction_id"},{"columnName":"entry_date"},
                                  {"columnName":"gl_account_name"},{"columnName":"debit"},{"columnName":"credit"}],
                 "data":[{"row":[201,"L12","2025-02-14","Cash",150000,null]}]}
                """)
            .On("GET", $"runreports/Journal Entries Search Count?{filters}&R_maxResults=5000&R_offsetRows=0",
                """{"columnHeaders":[{"columnName":"total_count"}],"data":[{"row":["1"]}]}""")
            .On("GET", $"runreports/Journal Entries Search?exportExcel=true&{filters}&R_maxResults=5000&R_offsetRows=0", "PK");
        var api = await ledger.SignedInAsync();
        var values = new Dictionary<string, string>
        {
            ["R_startDate"] = "2025-02-01", ["R_endDate"] = "2025-03-03", ["R_officeId"] = "-1",
            ["R_glAccountId"] = "11", ["R_entryType"] = "Manual", ["R_transactionId"] = "",
        };

        // The journal search's single Lookup filter loads its own options, by calling its Lookup
        // delegate with the api. That is the GET of glaccounts.
        var lookup = await spec.Filters.Single(f => f.Kind == FilterKind.Lookup).Lookup!(api);
        var result = await api.RunSearchAsync(spec, values, 0, 50);
        // The export with false asks for the Excel path registered above, and returns the answer's
        // bytes unchanged.
        var excel = await api.ExportSearchAsync(spec, values, false);

        // Every account of the chart, by type then code.
        Assert.Equal(["1000 - Current Assets", "1100 - Cash", "2100 - VAT Payable", "5100 - Rent"], lookup.Select(o => o.Name));
        // The chart lookup lists every account, headers and disabled ones included, sorted by type
        // then code.
        var row = Assert.Single(result.Rows);
        // The count report's total_count arrives as the string 1 and is still read as the number
        // 1.
        Assert.Equal(1, result.Total);
        // A row opens the journal page keyed by the transaction_id column, L12, not by entry_id.
        Assert.Equal(("journal", "L12"), (spec.Open, ReportSearch.RowKey(row, spec.RowId)));
        // The date is shown as day, short month and year. The debit gets thousands separators, and
        // the null credit shows as an empty cell.
        Assert.Equal(["14 Feb 2025", "Cash", "150,000", ""],
            new[] { "Date", "Account", "Debit", "Credit" }.Select(h => ReportSearch.Cell(row, spec.Columns.Single(c => c.Header == h))));
        Assert.Equal("PK"u8.ToArray(), excel);
    }

    // View or reverse a journal entry
    [Fact]
    public async Task AJournalTransactionIsReadWithItsLinesAndReversedWithAComment()
    {
        var ledger = new FakeLedger()
            .On("GET", "journalentries?transactionId=L12&transactionDetails=true&limit=200", """
                {"totalFilteredRecords":2,"pageItems":[
                  {"id":201,"officeName":"Head Office","glAccountCode":"5100","glAccountName":"Rent","glAccountType":{"value":"EXPENSE"},
                   "entryType":{"value":"DEBIT"},"amount":150000,"transactionDate":[2025,2,14],"manualEntry":true,
                   "referenceNumber":"RCPT-9","comments":"Office rent","createdByUserName":"ann","transactionId":"L12"},
                  {"id":202,"officeName":"Head Office","glAccountCode":"1100","glAccountName":"Cash","glAccountType":{"value":"ASSET"},
                   "entryType":{"value":"CREDIT"},"amount":150000,"transactionDate":[2025,2,14],"manualEntry":true,
                   "createdByUserName":"ann","transactionId":"L12"}]}
                """)
            .On("POST", "journalentries/L12?command=reverse", """{"officeId":1,"transactionId":"R5"}""");
        var api = await ledger.SignedInAsync();

        var tx = await AccountingApi.JournalTransactionAsync(api, "L12");
        // The comment has spaces on both sides; the body shows they are trimmed.
        var reversal = await AccountingApi.ReverseAsync(api, tx.TransactionId, " Posted twice ");

        // Each line carries title-cased type and side (EXPENSE becomes Expense, DEBIT becomes
        // Debit), and the [year, month, day] date is shown as a short date. Of the two flags, the
        // first is manualEntry and the second is false because the answer carries nothing about a
        // reversal.
        Assert.Equal([
            new JournalLine(201, "Head Office", "5100", "Rent", "Expense", "Debit", 150000, "14 Feb 2025", true, false, "ann"),
            new JournalLine(202, "Head Office", "1100", "Cash", "Asset", "Credit", 150000, "14 Feb 2025", true, false, "ann"),
        ], tx.Lines);
        // Reference and comments are read from the lines; here only the first line carries them,
        // so the transaction takes them from it.
        Assert.Equal(("L12", "RCPT-9", "Office rent", true, false), (tx.TransactionId, tx.Reference, tx.Comments, tx.Manual, tx.Reversed));
        // The reversal returns the new transaction id from the answer, R5, not the reversed one.
        Assert.Equal("R5", reversal);
        AssertBody("""{"comments":"Posted twice"}""", ledger.Request("POST", "journalentries/L12?command=reverse"));
    }

    // Post a journal entry, or a "frequent posting" from accounting rules
    [Fact]
    public async Task AManualJournalEntryLoadsItsPickersThenPostsBalancedLines()
    {
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"}]""")
            .On("GET", "currencies", """{"selectedCurrencyOptions":[{"code":"USD"},{"code":"UGX"}]}""")
            .On("GET", "paymenttypes", """[{"id":2,"name":"Cash","isCashPayment":true}]""")
            .On("GET", "glaccounts?manualEntriesAllowed=true&usage=1&disabled=false",
                """[{"id":51,"glCode":"5100","name":"Rent"},{"id":11,"glCode":"1100","name":"Cash"}]""")
            .On("POST", "journalentries", """{"officeId":1,"transactionId":"L12"}""");
        var api = await ledger.SignedInAsync();

        var offices = await ClientsApi.OfficesAsync(api);
        var currencies = await AccountingApi.CurrenciesAsync(api);
        var payments = await ClientCharges.PaymentTypesAsync(api);
        var accounts = await AccountingApi.ManualGlAccountsAsync(api);
        // The reference has spaces around it and the comment is only spaces. The body below holds
        // the trimmed reference and no comments field.
        var entry = new NewJournalEntry
        {
            OfficeId = offices[0].Id, Currency = currencies[1], Date = new DateTime(2025, 2, 14),
            Reference = " RCPT-9 ", Comments = "  ", PaymentTypeId = payments[0].Id,
        };
        // 150,000 debited against 100,000 + 50,000 credited balances; the same account may appear
        // on two credit lines.
        entry.Debits.Add((accounts[0].Id, 150000m));
        entry.Credits.AddRange([(accounts[1].Id, 100000m), (accounts[1].Id, 50000m)]);
        // Validate takes today's date as an argument, so an entry dated that same day passes the
        // future-date rule.
        Assert.Empty(AccountingApi.Validate(entry, new DateTime(2025, 2, 14)));
        var id = await AccountingApi.CreateJournalEntryAsync(api, entry);

        Assert.Equal(["USD", "UGX"], currencies);
        // Manual-entry accounts read as code - name, in the order the answer lists them.
        Assert.Equal([new Option(51, "5100 - Rent"), new Option(11, "1100 - Cash")], accounts);
        Assert.Equal("L12", id);
        // The date goes as yyyy-MM-dd with dateFormat and locale beside it, the currency as the
        // chosen code, and the payment type by id. No accountingRule field is sent, as the entry
        // was given none.
        AssertBody("""
            {"officeId":1,"currencyCode":"UGX","transactionDate":"2025-02-14","dateFormat":"yyyy-MM-dd","locale":"en",
             "debits":[{"glAccountId":51,"amount":150000}],
             "credits":[{"glAccountId":11,"amount":100000},{"glAccountId":11,"amount":50000}],
             "referenceNumber":"RCPT-9","paymentTypeId":2}
            """, ledger.Request("POST", "journalentries"));
    }

    // Browse the chart of accounts and view a GL account
    [Fact]
    public async Task TheChartIsOrderedByTypeThenCodeAndAnAccountReadsItsDetail()
    {
        var ledger = new FakeLedger()
            .On("GET", "glaccounts", Chart)
            .On("GET", "glaccounts/11?template=false", """
                {"id":11,"name":"Cash","glCode":"1100","parentId":10,"type":{"id":1,"value":"ASSET"},"usage":{"id":1,"value":"DETAIL"},
                 "tagId":{"id":0},"manualEntriesAllowed":true,"disabled":false,"description":""}
                """);
        var api = await ledger.SignedInAsync();

        var chart = await AccountingApi.ChartOfAccountsAsync(api);
        var a = await GlAccountsApi.GlAccountAsync(api, 11);

        // Sorted by type id, then code: assets 1000 and 1100, liability 2100, expense 5100. The
        // order of the answer does not matter.
        Assert.Equal(["1000", "1100", "2100", "5100"], chart.Select(c => c.Code));
        // Type and usage read title-cased. The two flags are disabled, then manual entries. A
        // missing description reads empty.
        Assert.Equal(new GlAccount(11, "1100", "Cash", "....Cash", "Asset", "Detail", false, true, ""), chart[1]);
        // Without nameDecorated the plain name is shown, and a missing manualEntriesAllowed reads
        // false.
        Assert.Equal(new GlAccount(21, "2100", "VAT Payable", "VAT Payable", "Liability", "Detail", true, false, "Output VAT"), chart[2]);
        // The detail keeps type and usage ids beside their labels. A tag whose id is 0 reads as no
        // tag, leaving both tag id and tag name null.
        Assert.Equal(new GlAccountDetail(11, "Cash", "1100", 1, "Asset", 1, "Detail", 10, null, null, true, "", false), a);
        // ParentId points back into the chart, which names the header.
        Assert.Equal("Current Assets", chart.First(c => c.Id == a.ParentId).Name);
    }

    // Create or edit a GL account or sub-account
    [Fact]
    public async Task ASubAccountIsCreatedUnderItsHeaderAndAnAccountEditedFromItsDetail()
    {
        var ledger = new FakeLedger()
            .On("GET", "glaccounts/template", """
                {"accountTypeOptions":[{"id":1,"value":"ASSET"},{"id":2,"value":"LIABILITY"}],
                 "usageOptions":[{"id":1,"value":"DETAIL"},{"id":2,"value":"HEADER"}],
                 "assetHeaderAccountOptions":[{"id":10,"glCode":"1000","name":"Current Assets"}],
                 "allowedAssetsTagOptions":[{"id":61,"name":"Cash in hand"}]}
                """)
            .On("POST", "glaccounts", """{"resourceId":12}""")
            .On("GET", "glaccounts/12?template=false", """
                {"id":12,"name":"Petty Cash","glCode":"1110","parentId":10,"type":{"id":1,"value":"ASSET"},
                 "usage":{"id":1,"value":"DETAIL"},"tagId":{"id":61,"name":"Cash in hand"},"manualEntriesAllowed":true}
                """)
            .On("PUT", "glaccounts/12", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();

        var t = await GlAccountsApi.GlTemplateAsync(api);
        Assert.Equal([new Option(1, "Asset"), new Option(2, "Liability")], t.Types);
        Assert.Equal([new Option(1, "Detail"), new Option(2, "Header")], t.Usages);
        // Parents and Tags are keyed by account type id. Asset headers read as code - name, and a
        // type with no header list gets an empty list rather than a missing key.
        Assert.Equal([new Option(10, "1000 - Current Assets")], t.Parents[1]);
        Assert.Empty(t.Parents[2]);
        Assert.Equal([new Option(61, "Cash in hand")], t.Tags[1]);
        // Name and GL code have spaces around them, which the POST body shows trimmed.
        var form = new GlForm
        {
            TypeId = 1, Name = " Petty Cash ", UsageId = 1, GlCode = " 1110", ParentId = t.Parents[1][0].Id,
            TagId = t.Tags[1][0].Id, ManualEntries = true,
        };
        Assert.Empty(GlAccountsApi.Validate(form));
        // The new account's id is read from resourceId.
        Assert.Equal(12, await GlAccountsApi.CreateGlAccountAsync(api, form));

        // FormFor fills an edit form from the detail just read. Tag 61 and parent 10 are then
        // cleared.
        var edit = GlAccountsApi.FormFor(await GlAccountsApi.GlAccountAsync(api, 12));
        edit.Name = "Petty Cash Box"; edit.TagId = null; edit.ParentId = null;
        await GlAccountsApi.UpdateGlAccountAsync(api, 12, edit);

        // tagId goes as a string, 61 in quotes, while type and usage go as numbers. The
        // description the form never set goes as an empty string.
        AssertBody("""
            {"type":1,"name":"Petty Cash","usage":1,"glCode":"1110","tagId":"61","manualEntriesAllowed":true,
             "description":"","parentId":10}
            """, ledger.Request("POST", "glaccounts"));
        // No tag goes as an empty string; no parent is left out.
        AssertBody("""
            {"type":1,"name":"Petty Cash Box","usage":1,"glCode":"1110","tagId":"","manualEntriesAllowed":true,"description":""}
            """, ledger.Request("PUT", "glaccounts/12"));
    }

    // Disable/enable or delete a GL account
    [Fact]
    public async Task AGlAccountIsDisabledByAOneFieldPutAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("PUT", "glaccounts/51", """{"resourceId":51}""")
            .On("DELETE", "glaccounts/51", """{"resourceId":51}""");
        var api = await ledger.SignedInAsync();

        // Disabling sends a PUT whose body is the disabled flag alone.
        await GlAccountsApi.SetGlAccountDisabledAsync(api, 51, true);
        await GlAccountsApi.DeleteGlAccountAsync(api, 51);

        AssertBody("""{"disabled":true}""", ledger.Request("PUT", "glaccounts/51"));
        Assert.Equal(["PUT glaccounts/51", "DELETE glaccounts/51"], Calls(ledger));
    }

    // Accounting rules: list, create, edit, delete
    [Fact]
    public async Task AccountingRulesAreListedEditedCreatedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "accountingrules?associations=all", """
                [{"id":4,"name":"Rent payment","officeId":1,"officeName":"Head Office","description":"Monthly rent",
                  "debitAccounts":[{"id":51,"glCode":"5100","name":"Rent"}],
                  "creditTags":[{"id":1,"tag":{"id":72,"name":"Cash"}}],"allowMultipleCreditEntries":true}]
                """)
            .On("GET", "accountingrules/template", """
                {"allowedOffices":[{"id":1,"name":"Head Office"}],"allowedAccounts":[{"id":11,"glCode":"1100","name":"Cash"}],
                 "allowedCreditTagOptions":[{"id":72,"name":"Cash"}],"allowedDebitTagOptions":[]}
                """)
            .On("GET", "accountingrules/4", """
                {"id":4,"name":"Rent payment","officeId":1,"description":"Monthly rent",
                 "debitAccounts":[{"id":51,"glCode":"5100","name":"Rent"}],
                 "creditTags":[{"id":1,"tag":{"id":72,"name":"Cash"}}],"allowMultipleCreditEntries":true}
                """)
            .On("PUT", "accountingrules/4", """{"resourceId":4}""")
            .On("POST", "accountingrules", """{"resourceId":5}""")
            .On("DELETE", "accountingrules/5", """{"resourceId":5}""");
        var api = await ledger.SignedInAsync();

        // The list is read with associations=all, which is the only route registered for it.
        var rule = Assert.Single(await AccountingRulesApi.AccountingRulesAsync(api));
        var template = await AccountingRulesApi.RuleTemplateAsync(api);
        // The edit form is filled from the single rule read by its id, rather than from the list
        // entry.
        var form = AccountingRulesApi.FormFor(await AccountingRulesApi.AccountingRuleAsync(api, rule.Id));
        // The description has spaces around it; the PUT shows it trimmed.
        form.Description = " Rent each month ";
        Assert.Empty(AccountingRulesApi.Validate(form));
        await AccountingRulesApi.UpdateRuleAsync(api, 4, form);
        // A new rule with a single account on each side, no tags. The POST uses accountToDebit and
        // accountToCredit.
        var created = new RuleForm { Name = "Bank charges", OfficeId = template.Offices[0].Id };
        created.Debit.AccountId = 51; created.Credit.AccountId = template.Accounts[0].Id;
        var id = await AccountingRulesApi.CreateRuleAsync(api, created);
        await AccountingRulesApi.DeleteRuleAsync(api, id);

        // MultipleDebits is false because the answer has no allowMultipleDebitEntries. Office
        // comes from officeName.
        Assert.Equal(("Rent payment", 1L, "Head Office", false, true),
            (rule.Name, rule.OfficeId, rule.Office, rule.MultipleDebits, rule.MultipleCredits));
        Assert.Equal([new Option(51, "5100 - Rent")], rule.DebitAccounts);
        // Credit tags are read from each entry's nested tag, so the option id is the tag's 72 and
        // not the entry's 1.
        Assert.Equal([new Option(72, "Cash")], rule.CreditTags);
        Assert.Equal([new Option(11, "1100 - Cash")], template.Accounts);
        Assert.Equal([new Option(72, "Cash")], template.CreditTags);
        // The edit keeps the credit side in tag mode. creditTags carries the tag id 72, the
        // multiple-credits flag stays true, and no accountToCredit is sent.
        AssertBody("""
            {"name":"Rent payment","officeId":1,"description":"Rent each month","accountToDebit":51,
             "creditTags":[72],"allowMultipleCreditEntries":true}
            """, ledger.Request("PUT", "accountingrules/4"));
        // The new rule's unset description goes as an empty string. Neither multiple-entries flag
        // is sent, as both are false.
        AssertBody("""{"name":"Bank charges","officeId":1,"description":"","accountToDebit":51,"accountToCredit":11}""",
            ledger.Request("POST", "accountingrules"));
        Assert.Equal("DELETE accountingrules/5", Calls(ledger).Last());
    }

    // Closing entries (GL closures): create, edit comment, delete
    [Fact]
    public async Task ClosuresAreListedNewestFirstCreatedCommentedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "glclosures", """
                [{"id":1,"officeName":"Head Office","closingDate":[2024,12,31],"comments":"Year end","createdByUsername":"ann"},
                 {"id":2,"officeName":"Kampala","closingDate":[2025,1,31],"createdByUsername":"bob"}]
                """)
            .On("GET", "offices", """[{"id":5,"name":"Kampala"}]""")
            .On("POST", "glclosures", """{"resourceId":3}""")
            .On("PUT", "glclosures/2", """{"resourceId":2}""")
            .On("DELETE", "glclosures/1", """{"resourceId":1}""");
        var api = await ledger.SignedInAsync();

        var closures = await AccountingSetupApi.ClosuresAsync(api);
        var offices = await ClientsApi.OfficesAsync(api);
        // Office 5 is taken from the offices list. The comment is trimmed, and the closing date
        // goes as yyyy-MM-dd.
        await AccountingSetupApi.CreateClosureAsync(api, offices[0].Id, new DateTime(2025, 2, 28), " February ");
        // After sorting, closures[0] is id 2, so the comment PUT goes to glclosures/2.
        await AccountingSetupApi.UpdateClosureAsync(api, closures[0].Id, " Month end ");
        // closures[1] is id 1, the one deleted.
        await AccountingSetupApi.DeleteClosureAsync(api, closures[1].Id);

        // Newest closing date first, though the answer lists the older one first. A missing
        // comment reads as empty.
        Assert.Equal([
            new Closure(2, "Kampala", "31 Jan 2025", "", "bob"),
            new Closure(1, "Head Office", "31 Dec 2024", "Year end", "ann"),
        ], closures);
        AssertBody("""{"officeId":5,"closingDate":"2025-02-28","comments":"February","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "glclosures"));
        AssertBody("""{"comments":"Month end"}""", ledger.Request("PUT", "glclosures/2"));
        Assert.Equal("DELETE glclosures/1", Calls(ledger).Last());
    }

    // Financial-activity → GL mappings
    [Fact]
    public async Task ActivityMappingsOfferAccountsOfTheActivitysTypeAndAreSaved()
    {
        var ledger = new FakeLedger()
            .On("GET", "financialactivityaccounts", """
                [{"id":1,"financialActivityData":{"id":100,"name":"assetTransfer","mappedGLAccountType":"ASSET"},
                  "glAccountData":{"id":11,"name":"Cash","glCode":"1100"}}]
                """)
            .On("GET", "financialactivityaccounts/template", """
                {"financialActivityOptions":[{"id":100,"name":"assetTransfer","mappedGLAccountType":"ASSET"},
                                             {"id":200,"name":"liabilityTransfer","mappedGLAccountType":"LIABILITY"}],
                 "glAccountOptions":{"assetAccountOptions":[{"id":11,"name":"Cash","glCode":"1100"},{"id":12,"name":"Bank","glCode":"1200"}],
                                     "liabilityAccountOptions":[{"id":21,"name":"VAT Payable","glCode":"2100"}]}}
                """)
            .On("POST", "financialactivityaccounts", """{"resourceId":2}""")
            .On("PUT", "financialactivityaccounts/1", """{"resourceId":1}""")
            .On("DELETE", "financialactivityaccounts/1", """{"resourceId":1}""");
        var api = await ledger.SignedInAsync();

        var mappings = await AccountingSetupApi.MappingsAsync(api);
        var t = await AccountingSetupApi.MappingTemplateAsync(api);
        // Activities[1] is the liability transfer. Its AccountType, LIABILITY, is the key for its
        // accounts in AccountsByType.
        var liability = t.Activities[1];
        // So the new mapping pairs activity 200 with the first liability account, 21.
        await AccountingSetupApi.CreateMappingAsync(api, liability.Id, t.AccountsByType[liability.AccountType][0].Id);
        // The update keeps activity 100 and moves it to the second asset account, 12.
        await AccountingSetupApi.UpdateMappingAsync(api, mappings[0].Id, mappings[0].ActivityId, t.AccountsByType["ASSET"][1].Id);
        await AccountingSetupApi.DeleteMappingAsync(api, mappings[0].Id);

        // Activity names are split at their capitals and title-cased, so assetTransfer becomes
        // Asset Transfer. The account reads as code - name.
        Assert.Equal([new ActivityMapping(1, 100, "Asset Transfer", 11, "1100 - Cash")], mappings);
        Assert.Equal([new FinancialActivity(100, "Asset Transfer", "ASSET"), new FinancialActivity(200, "Liability Transfer", "LIABILITY")],
            t.Activities);
        // EQUITY maps to an empty list even though the template offers no equity accounts.
        Assert.Empty(t.AccountsByType["EQUITY"]);
        AssertBody("""{"financialActivityId":200,"glAccountId":21}""", ledger.Request("POST", "financialactivityaccounts"));
        AssertBody("""{"financialActivityId":100,"glAccountId":12}""", ledger.Request("PUT", "financialactivityaccounts/1"));
        Assert.Equal("DELETE financialactivityaccounts/1", Calls(ledger).Last());
    }

    // Run periodic accruals
    [Fact]
    public async Task PeriodicAccrualsRunUpToTheChosenDay()
    {
        var ledger = new FakeLedger().On("POST", "runaccruals", "{}");
        var api = await ledger.SignedInAsync();

        // Accruals run up to the chosen day, which is sent as tillDate in yyyy-MM-dd.
        await AccountingSetupApi.RunAccrualsAsync(api, new DateTime(2025, 3, 2));

        AssertBody("""{"tillDate":"2025-03-02","dateFormat":"yyyy-MM-dd","locale":"en"}""", ledger.Request("POST", "runaccruals"));
    }

    // Provisioning entries: list, create, view lines, post journal, recreate, view journal
    [Fact]
    public async Task ProvisioningRunsAreCreatedShownPostedRecreatedAndTheirJournalRead()
    {
        var ledger = new FakeLedger()
            .On("GET", "provisioningentries", """
                {"totalFilteredRecords":2,"pageItems":[
                  {"id":3,"createdUser":"ann","createdDate":[2025,2,28],"journalEntry":true,"reservedAmount":420000},
                  {"id":4,"createdUser":"ann","createdDate":[2025,3,31],"journalEntry":false}]}
                """)
            .On("POST", "provisioningentries", """{"resourceId":4}""")
            .On("GET", "provisioningentries/entries?entryId=4", """
                {"pageItems":[{"officeName":"Kampala","productName":"Boda Loan","categoryName":"Substandard","amountreserved":120000,
                               "liabilityAccountName":"Loan Loss Provision","expenseAccountName":"Provision Expense"}]}
                """)
            .On("POST", "provisioningentries/4?command=createjournalentry", """{"resourceId":4}""")
            .On("POST", "provisioningentries/4?command=recreateprovisioningentry", """{"resourceId":4}""")
            .On("GET", "journalentries/provisioning?entryId=3&limit=200", """
                {"pageItems":[{"id":301,"officeName":"Kampala","glAccountCode":"6100","glAccountName":"Provision Expense",
                               "glAccountType":{"value":"EXPENSE"},"entryType":{"value":"DEBIT"},"amount":420000,"transactionDate":[2025,2,28]}]}
                """);
        var api = await ledger.SignedInAsync();

        var runs = await AccountingSetupApi.ProvisioningRunsAsync(api);
        // The false goes as createjournalentries in the POST body, beside the date.
        await AccountingSetupApi.CreateProvisioningAsync(api, new DateTime(2025, 3, 31), false);
        // runs keeps the answer's order, so runs[1] is id 4 and its lines come from entryId=4.
        var lines = await AccountingSetupApi.ProvisioningLinesAsync(api, runs[1].Id);
        await AccountingSetupApi.PostProvisioningJournalAsync(api, runs[1].Id);
        await AccountingSetupApi.RecreateProvisioningAsync(api, runs[1].Id);
        // runs[0] is id 3, whose journal is read from journalentries/provisioning.
        var journal = await AccountingApi.ProvisioningJournalAsync(api, runs[0].Id);

        // A missing reservedAmount reads as 0, and journalEntry is kept as given.
        Assert.Equal([
            new ProvisioningRun(3, "ann", "28 Feb 2025", true, 420000),
            new ProvisioningRun(4, "ann", "31 Mar 2025", false, 0),
        ], runs);
        Assert.Equal([new ProvisioningLine("Kampala", "Boda Loan", "Substandard", 120000, "Loan Loss Provision", "Provision Expense")], lines);
        // The answer has no transaction id; the journal's id is P followed by the entry id, so
        // entry 3 gives P3.
        Assert.Equal("P3", journal.TransactionId);
        Assert.Equal(("6100", "Debit", 420000m), (journal.Lines[0].GlCode, journal.Lines[0].Side, journal.Lines[0].Amount));
        AssertBody("""{"date":"2025-03-31","createjournalentries":false,"dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "provisioningentries"));
        // Posting the journal and recreating a run are POSTs with a command in the query and an
        // empty JSON body.
        AssertBody("{}", ledger.Request("POST", "provisioningentries/4?command=createjournalentry"));
        AssertBody("{}", ledger.Request("POST", "provisioningentries/4?command=recreateprovisioningentry"));
    }

    // View or define opening balances per office
    [Fact]
    public async Task OpeningBalancesListTheOfficesAccountsByTypeAndPostOnlyEnteredAmounts()
    {
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"}]""")
            .On("GET", "currencies", """{"selectedCurrencyOptions":[{"code":"UGX"}]}""")
            .On("GET", "journalentries/openingbalance?officeId=1", """
                {"officeId":1,"officeName":"Head Office","contraAccount":{"id":31,"glCode":"3100","name":"Opening Balance Contra"},
                 "assetAccountOpeningBalances":[{"glAccountId":11,"glAccountCode":"1100","glAccountName":"Cash"},
                                                {"glAccountId":12,"glAccountCode":"1200","glAccountName":"Bank"}],
                 "liabityAccountOpeningBalances":[{"glAccountId":21,"glAccountCode":"2100","glAccountName":"Savings Control"}],
                 "equityAccountOpeningBalances":[],"incomeAccountOpeningBalances":[],"expenseAccountOpeningBalances":[]}
                """)
            .On("POST", "journalentries?command=defineOpeningBalance", """{"officeId":1,"transactionId":"OB1"}""");
        var api = await ledger.SignedInAsync();

        var offices = await ClientsApi.OfficesAsync(api);
        var currencies = await AccountingApi.CurrenciesAsync(api);
        var balances = await AccountingSetupApi.OpeningBalancesAsync(api, offices[0].Id);
        // Each entry is account id, debit, credit. Account 12 has a debit of 0 and no credit.
        IReadOnlyList<(long, long?, long?)> entered = [(11, 500000, null), (12, 0, null), (21, null, 500000)];
        Assert.Empty(AccountingSetupApi.ValidateOpening(entered));
        var tx = await AccountingSetupApi.DefineOpeningBalancesAsync(api, 1, currencies[0], new DateTime(2025, 1, 1), entered);

        // The contra account reads as code - name.
        Assert.Equal((1L, "3100 - Opening Balance Contra"), (balances.OfficeId, balances.ContraAccount));
        // The accounts come from each type's list, each labelled with the type of the list it came
        // from. Empty lists add nothing.
        Assert.Equal([
            new OpeningAccount(11, "1100", "Cash", "Asset"), new OpeningAccount(12, "1200", "Bank", "Asset"),
            new OpeningAccount(21, "2100", "Savings Control", "Liability"),
        ], balances.Accounts);
        Assert.Equal("OB1", tx);
        // Only amounts above zero are posted: account 12's 0 is left out. The 500,000 debit and
        // the 500,000 credit balance, and go to the defineOpeningBalance command.
        AssertBody("""
            {"officeId":1,"currencyCode":"UGX","transactionDate":"2025-01-01","dateFormat":"yyyy-MM-dd","locale":"en",
             "debits":[{"glAccountId":11,"amount":500000}],"credits":[{"glAccountId":21,"amount":500000}]}
            """, ledger.Request("POST", "journalentries?command=defineOpeningBalance"));
    }

    // Browse product catalogues
    [Fact]
    public async Task CataloguesReadBareOrPagedListsAndARecordReadsAsLabelledPairs()
    {
        var ledger = new FakeLedger()
            .On("GET", "loanproducts", """
                [{"id":7,"name":"Boda Loan","principal":1500000,"annualInterestRate":30,"numberOfRepayments":12,"status":"loanProduct.active"}]
                """)
            .On("GET", "products/share", """
                {"totalFilteredRecords":1,"pageItems":[{"id":2,"name":"Member Shares","unitPrice":10000,"totalShares":100000,"shareCapital":1000000000}]}
                """)
            .On("GET", "taxes/component", """
                [{"id":3,"name":"VAT","percentage":18.5,"startDate":[2025,4,1],"creditAccount":{"id":21,"name":"VAT Payable"}}]
                """)
            .On("GET", "loanproducts/7", """
                {"id":7,"name":"Boda Loan","shortName":"BODA","fundId":2,"principal":1500000,"annualInterestRate":30,
                 "status":"loanProduct.active","currency":{"code":"UGX","name":"Uganda Shilling"},"startDate":[2024,1,1],
                 "charges":[{"id":5,"name":"Processing Fee"},{"id":6,"name":"Insurance"}],"includeInBorrowerCycle":false,
                 "amortizationType":{"id":1,"value":"Equal installments"},"repaymentFrequencyTypeOptions":[{"id":2}],"isDefault":true}
                """);
        var api = await ledger.SignedInAsync();

        var loans = await ProductCatalog.CatalogAsync(api, ProductCatalog.LoanProducts);
        var shares = await ProductCatalog.CatalogAsync(api, ProductCatalog.ShareProducts);
        var taxes = await ProductCatalog.CatalogAsync(api, ProductCatalog.TaxComponents);
        var (name, pairs) = await ProductCatalog.CatalogDetailAsync(api, ProductCatalog.LoanProducts, loans[0].Id);

        Assert.Equal(7, loans[0].Id);
        // The principal gets separators and the rate a percent sign, while the repayment count
        // stays bare. The status loses its prefix and is capitalised, so loanProduct.active reads
        // Active.
        Assert.Equal(["Boda Loan", "1,500,000", "30%", "12", "Active"], loans[0].Cells);
        // The paged answer's pageItems are read like a bare list. unitPrice and shareCapital get
        // separators but totalShares does not.
        Assert.Equal(["Member Shares", "10,000", "100000", "1,000,000,000"], Assert.Single(shares).Cells);
        // The percentage keeps its decimals, the start date reads short, and the credit account is
        // shown by name.
        Assert.Equal(["VAT", "18.5%", "1 Apr 2025", "VAT Payable"], Assert.Single(taxes).Cells);
        Assert.Equal("Boda Loan", name);
        // Pairs follow the order of the answer's fields. id and name are not among them, nor are
        // fundId, isDefault or repaymentFrequencyTypeOptions. The currency shows its name, charges
        // are joined with a comma, and false reads No.
        Assert.Equal([
            F("Short Name", "BODA"), F("Principal", "1,500,000"), F("Annual Interest Rate", "30"), F("Status", "Active"),
            F("Currency", "Uganda Shilling"), F("Start Date", "1 Jan 2024"), F("Charges", "Processing Fee, Insurance"),
            F("Include In Borrower Cycle", "No"), F("Amortization Type", "Equal installments"),
        ], pairs);
    }

    // Create or edit a loan, savings, FD, RD or share product … (the share product: literal
    // accounting choices, accounts only under cash, no companion save)
    [Fact]
    public async Task CreatingAShareProductOffersLiteralAccountingChoicesAndPostsOnlyTheProduct()
    {
        var spec = ShareProductForm.Spec;
        // Looks up a field of the share product spec by its key.
        FieldSpec Field(string key) => spec.Fields.Single(f => f.Key == key);
        var ledger = new FakeLedger()
            .On("GET", "products/share/template", """
                {"currencyOptions":[{"code":"UGX"}],"chargeOptions":[{"id":8,"name":"Share Fee"}],
                 "accountingMappingOptions":{"assetAccountOptions":[{"id":11,"glCode":"1100","name":"Cash"}],
                   "liabilityAccountOptions":[{"id":22,"glCode":"2200","name":"Share Suspense"}],
                   "equityAccountOptions":[{"id":31,"glCode":"3100","name":"Share Capital"}],
                   "incomeAccountOptions":[{"id":41,"glCode":"4100","name":"Fee Income"}]}}
                """)
            .On("POST", "products/share", """{"resourceId":2}""");
        var api = await ledger.SignedInAsync();

        // A null id means a new product. The values start with the template's currency and
        // accounting rule 1.
        var (template, v) = await api.LoadFormAsync(spec, null);
        Assert.Equal(("UGX", 1L), (v["currencyCode"], v["accountingRule"]));
        // The share product offers only None and Cash as accounting rules, numbered 1 and 2.
        Assert.Equal([new Option(1, "None"), new Option(2, "Cash")], ProductForms.Choices(template, Field("accountingRule")));
        // Equity choices come from equityAccountOptions, labelled code - name.
        Assert.Equal([new Option(31, "3100 - Share Capital")], ProductForms.Choices(template, Field("shareEquityId")));
        v["name"] = "Member Shares"; v["shortName"] = "MSH"; v["totalShares"] = 100000m; v["sharesIssued"] = 50000m;
        v["unitPrice"] = 10000m; v["nominalShares"] = 5m; v["chargesSelected"] = new List<long> { 8 };
        // Under rule 1, None, no account is required, so the form passes.
        Assert.Empty(ProductForms.Validate(spec, v));
        // Switching to rule 2, Cash, makes the four share accounts required; their messages come
        // in field order.
        v["accountingRule"] = 2L;
        Assert.Equal(["Share Reference is required.", "Share Suspense Control is required.", "Equity is required.",
            "Income From Fees is required."], ProductForms.Validate(spec, v));
        v["shareReferenceId"] = 11L; v["shareSuspenseId"] = 22L; v["shareEquityId"] = 31L; v["incomeFromFeeAccountId"] = 41L;
        // The new product's id is read from resourceId.
        Assert.Equal(2, await api.SaveFormAsync(spec, v, null));

        // Only the product is posted; no second save follows the POST.
        Assert.Equal(["GET products/share/template", "POST products/share"], Calls(ledger));
        // digitsAfterDecimal 0, inMultiplesOf 1 and the false dividend flag were never set above,
        // so they come from the form's defaults. Charges go as objects with an id. Numbers go as
        // numbers.
        AssertBody("""
            {"locale":"en","name":"Member Shares","shortName":"MSH","currencyCode":"UGX","digitsAfterDecimal":0,"inMultiplesOf":1,
             "totalShares":100000,"sharesIssued":50000,"unitPrice":10000,"nominalShares":5,
             "allowDividendCalculationForInactiveClients":false,"chargesSelected":[{"id":8}],"accountingRule":2,
             "shareReferenceId":11,"shareSuspenseId":22,"shareEquityId":31,"incomeFromFeeAccountId":41}
            """, ledger.Request("POST", "products/share"));
    }

    // Create, edit or delete a charge
    [Fact]
    public async Task AChargeIsCreatedFromItsTemplateReadBackEditedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "charges/template", """
                {"chargeAppliesToOptions":[{"id":1,"value":"Loan"},{"id":2,"value":"Savings"}],
                 "currencyOptions":[{"code":"UGX"},{"code":"USD"}],
                 "loanChargeTimeTypeOptions":[{"id":1,"value":"Disbursement"},{"id":12,"value":"Tranche Disbursement"}],
                 "loanChargeCalculationTypeOptions":[{"id":1,"value":"Flat"},{"id":2,"value":"% Amount"},
                   {"id":3,"value":"% Loan Amount + Interest"},{"id":4,"value":"% Interest"},{"id":5,"value":"% Disbursement Amount"}],
                 "chargePaymetModeOptions":[{"id":0,"value":"Regular"},{"id":1,"value":"Account Transfer"}],
                 "taxGroupOptions":[{"id":3,"name":"VAT"}],
                 "incomeOrLiabilityAccountOptions":{"incomeAccountOptions":[{"id":41,"glCode":"4100","name":"Fee Income"}]}}
                """)
            .On("POST", "charges", """{"resourceId":5}""")
            .On("GET", "charges/5", """
                {"id":5,"name":"Processing Fee","active":true,"penalty":false,"currency":{"code":"UGX"},"amount":2.5,
                 "chargeAppliesTo":{"id":1},"chargeTimeType":{"id":1},"chargeCalculationType":{"id":2},"chargePaymentMode":{"id":0},
                 "taxGroup":{"id":3,"name":"VAT"},"minCap":5000,"maxCap":50000}
                """)
            .On("PUT", "charges/5", """{"resourceId":5}""")
            .On("DELETE", "charges/5", """{"resourceId":5}""");
        var api = await ledger.SignedInAsync();

        var t = await ChargesApi.ChargeTemplateAsync(api);
        Assert.Equal(["UGX", "USD"], t.Currencies);
        Assert.Equal([new Option(0, "Regular"), new Option(1, "Account Transfer")], t.PaymentModes);
        Assert.Equal([new Option(3, "VAT")], t.TaxGroups);
        Assert.Equal([new Option(41, "4100 - Fee Income")], t.IncomeAccounts);
        // TimeTypes is keyed by what the charge applies to. The loan list holds disbursement 1 and
        // tranche disbursement 12.
        Assert.Equal([1L, 12L], t.TimeTypes[ChargesApi.Loan].Select(o => o.Id));
        // For a loan charge at disbursement, calculation 5, % Disbursement Amount, is not offered.
        Assert.Equal([1L, 2L, 3L, 4L], ChargesApi.CalculationsFor(t, ChargesApi.Loan, 1).Select(o => o.Id));
        var form = new ChargeForm
        {
            AppliesTo = 1, Name = " Processing Fee ", TimeType = 1, Calculation = 2, PaymentMode = 0, Amount = 2.5m,
            Active = true, TaxGroupId = 3, MinCap = 5000, MaxCap = 50000, IncomeAccountId = 41,
        };
        // The caps are shown for a loan disbursement charge calculated as % Amount.
        Assert.True(ChargesApi.ShowsCaps(form.AppliesTo, form.TimeType, form.Calculation));
        Assert.Empty(ChargesApi.Validate(form));
        var id = await ChargesApi.CreateChargeAsync(api, form);
        // ChargeForEditAsync reads the stored charge back into a form, taking each id from its
        // nested object.
        var edit = await ChargesApi.ChargeForEditAsync(api, id);
        edit.Amount = 3m;
        await ChargesApi.UpdateChargeAsync(api, id, edit);
        await ChargesApi.DeleteChargeAsync(api, id);

        // The PUT's amount is changed to 3 before these fields are checked.
        Assert.Equal(("Processing Fee", 1L, 1L, 2L, 0L, 3L, 5000m, 50000m, true),
            (edit.Name, edit.AppliesTo, edit.TimeType, edit.Calculation, edit.PaymentMode, edit.TaxGroupId, edit.MinCap, edit.MaxCap, edit.Active));
        // The income account is a client charge's only; it is not sent for a loan charge.
        AssertBody("""
            {"chargeAppliesTo":1,"name":"Processing Fee","currencyCode":"UGX","chargeTimeType":1,"chargeCalculationType":2,
             "amount":2.5,"active":true,"penalty":false,"locale":"en","chargePaymentMode":0,"taxGroupId":3,"minCap":5000,"maxCap":50000}
            """, ledger.Request("POST", "charges"));
        // Only the changed amount is checked in the PUT body.
        Assert.Equal(3m, (decimal?)JsonNode.Parse(ledger.Request("PUT", "charges/5").Body)!["amount"]);
        Assert.Equal("DELETE charges/5", Calls(ledger).Last());
    }

    // Create or edit a tax component
    [Fact]
    public async Task ATaxComponentIsCreatedWithItsAccountsAndEditedWithoutThem()
    {
        var ledger = new FakeLedger()
            .On("GET", "taxes/component/template", """
                {"glAccountTypeOptions":[{"id":2,"value":"LIABILITY"},{"id":5,"value":"EXPENSE"}],
                 "glAccountOptions":{"liabilityAccountOptions":[{"id":21,"glCode":"2100","name":"VAT Payable"}]}}
                """)
            .On("POST", "taxes/component", """{"resourceId":3}""")
            .On("GET", "taxes/component/3", """
                {"id":3,"name":"VAT","percentage":18,"startDate":[2025,4,1],"creditAccountType":{"id":2},
                 "creditAccount":{"id":21,"glCode":"2100","name":"VAT Payable"}}
                """)
            .On("PUT", "taxes/component/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        var t = await TaxesApi.TaxComponentTemplateAsync(api);
        Assert.Equal([new Option(2, "Liability"), new Option(5, "Expense")], t.AccountTypes);
        // Accounts are keyed by account type id. Type 2 gets the liability options, and type 1,
        // which has none, an empty list.
        Assert.Equal([new Option(21, "2100 - VAT Payable")], t.Accounts[2]);
        Assert.Empty(t.Accounts[1]);
        // OriginalStartDate of MinValue marks a component that has no stored start date yet.
        var created = new TaxComponentForm
        {
            Name = " VAT ", Percentage = 18, CreditAccountType = 2, CreditAccountId = t.Accounts[2][0].Id,
            StartDate = new DateTime(2025, 4, 1), OriginalStartDate = DateTime.MinValue,
        };
        Assert.Empty(TaxesApi.Validate(created, editing: false));
        var id = await TaxesApi.CreateTaxComponentAsync(api, created);

        var edit = await TaxesApi.TaxComponentForEditAsync(api, id);
        // The edit form carries the credit account's label, code - name, for display.
        Assert.Equal(("VAT", 18m, new DateTime(2025, 4, 1), "2100 - VAT Payable"),
            (edit.Name, edit.Percentage, edit.StartDate, edit.CreditAccountName));
        // Only the percentage changes; the start date stays as it was read.
        edit.Percentage = 16.5m;
        await TaxesApi.UpdateTaxComponentAsync(api, id, edit);

        // On create, debitAccountType goes empty and creditAccountType as the string 2, while
        // creditAccountId goes as a number.
        AssertBody("""
            {"name":"VAT","percentage":18,"dateFormat":"yyyy-MM-dd","locale":"en","startDate":"2025-04-01",
             "debitAccountType":"","creditAccountType":"2","creditAccountId":21}
            """, ledger.Request("POST", "taxes/component"));
        // The start date was not changed, so it does not travel; accounts never do on an edit.
        AssertBody("""{"name":"VAT","percentage":16.5,"dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("PUT", "taxes/component/3"));
    }

    // Create or edit a tax group
    [Fact]
    public async Task ATaxGroupIsCreatedAndEditedEndingOneComponentAndAddingAnother()
    {
        var ledger = new FakeLedger()
            .On("GET", "taxes/group/template", """{"taxComponents":[{"id":3,"name":"VAT"},{"id":4,"name":"Excise"},{"id":5,"name":"Levy"}]}""")
            .On("POST", "taxes/group", """{"resourceId":6}""")
            .On("GET", "taxes/group/6", """
                {"id":6,"name":"Consumption","taxAssociations":[
                  {"id":11,"taxComponent":{"id":3,"name":"VAT"},"startDate":[2025,4,1]},
                  {"id":12,"taxComponent":{"id":4,"name":"Excise"},"startDate":[2025,4,1]}]}
                """)
            .On("PUT", "taxes/group/6", """{"resourceId":6}""");
        var api = await ledger.SignedInAsync();

        var components = await TaxesApi.TaxComponentChoicesAsync(api);
        // One line for the new group: VAT from the component choices, with a start date.
        List<TaxGroupLine> lines = [new() { ComponentId = components[0].Id, ComponentName = "VAT", StartDate = new DateTime(2025, 4, 1) }];
        Assert.Empty(TaxesApi.ValidateGroup(" Consumption ", lines));
        // The group name has spaces on both sides; the POST shows it trimmed.
        var id = await TaxesApi.CreateTaxGroupAsync(api, " Consumption ", lines);

        var (name, saved) = await TaxesApi.TaxGroupForEditAsync(api, id);
        Assert.Equal("Consumption", name);
        // Saved lines keep their association id beside the component id and name, so the edit can
        // address them.
        Assert.Equal([(11L, 3L, "VAT"), (12L, 4L, "Excise")], saved.Select(l => (l.AssociationId!.Value, l.ComponentId, l.ComponentName)));
        // The first line is given an end date, the second is left alone, and a third, unsaved,
        // line is added.
        saved[0].EndDate = new DateTime(2025, 12, 31);
        saved.Add(new TaxGroupLine { ComponentId = components[2].Id, ComponentName = "Levy", StartDate = new DateTime(2026, 1, 1) });
        Assert.Empty(TaxesApi.ValidateGroup(name, saved));
        await TaxesApi.UpdateTaxGroupAsync(api, id, name, saved);

        Assert.Equal(6, id);
        // New lines go as taxComponentId with a startDate.
        AssertBody("""
            {"name":"Consumption","dateFormat":"yyyy-MM-dd","locale":"en",
             "taxComponents":[{"taxComponentId":3,"startDate":"2025-04-01"}]}
            """, ledger.Request("POST", "taxes/group"));
        // A kept component without an end date stays as it is.
        AssertBody("""
            {"name":"Consumption","dateFormat":"yyyy-MM-dd","locale":"en",
             "taxComponents":[{"id":11,"endDate":"2025-12-31"},{"id":12,"endDate":null},{"taxComponentId":5,"startDate":"2026-01-01"}]}
            """, ledger.Request("PUT", "taxes/group/6"));
    }

    // Product mix (which loan products can be combined)
    [Fact]
    public async Task AProductMixIsReadWithItsChoicesAndReplaced()
    {
        var ledger = new FakeLedger()
            .On("GET", "loanproducts", """[{"id":7,"name":"Boda Loan"},{"id":8,"name":"Salary Loan"},{"id":9,"name":"School Fees Loan"}]""")
            .On("GET", "loanproducts/7/productmix?template=true", """
                {"productId":7,"productName":"Boda Loan","restrictedProducts":[{"id":8,"name":"Salary Loan"}],
                 "allowedProducts":[{"id":9,"name":"School Fees Loan"}]}
                """)
            .On("PUT", "loanproducts/7/productmix", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // Catalogue rows become options, named by their first cell.
        var products = (await ProductCatalog.CatalogAsync(api, ProductCatalog.LoanProducts)).Select(r => new Option(r.Id, r.Cells[0])).ToList();
        var (restricted, allowed) = await ProductExtrasApi.ProductMixAsync(api, products[0].Id);
        // existed is true because product 7 already restricts a product, so the mix is replaced
        // with a PUT.
        await ProductExtrasApi.SaveProductMixAsync(api, 7, [8, 9], existed: restricted.Count > 0);

        Assert.Equal(new Option(7, "Boda Loan"), products[0]);
        Assert.Equal([new Option(8, "Salary Loan")], restricted);
        Assert.Equal([new Option(9, "School Fees Loan")], allowed);
        // The PUT sends the whole new list of restricted product ids.
        AssertBody("""{"restrictedProducts":[8,9]}""", ledger.Request("PUT", "loanproducts/7/productmix"));
    }

    // Share dividends: declare, approve, delete
    [Fact]
    public async Task DividendsAreListedPerShareProductDeclaredApprovedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "products/share", """[{"id":2,"name":"Member Shares"}]""")
            .On("GET", "shareproduct/2/dividend", """
                {"totalFilteredRecords":1,"pageItems":[{"id":4,"dividendPeriodStartDate":[2024,1,1],"dividendPeriodEndDate":[2024,12,31],
                  "amount":5000000,"status":{"id":1,"value":"Initiated"}}]}
                """)
            .On("POST", "shareproduct/2/dividend", """{"resourceId":5}""")
            .On("PUT", "shareproduct/2/dividend/4?command=approve", """{"resourceId":4}""")
            .On("DELETE", "shareproduct/2/dividend/4", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // The share products answer here is a bare list rather than a page.
        var products = await SharesApi.ShareProductsAsync(api);
        var dividend = Assert.Single(await ProductExtrasApi.DividendsAsync(api, products[0].Id));
        // The declaration sends both period dates as yyyy-MM-dd and the amount as a number.
        await ProductExtrasApi.DeclareDividendAsync(api, 2, new DateTime(2025, 1, 1), new DateTime(2025, 6, 30), 6000000);
        await ProductExtrasApi.ApproveDividendAsync(api, 2, dividend.Id);
        await ProductExtrasApi.DeleteDividendAsync(api, 2, dividend.Id);

        // The title is the period's two dates joined by to, and the id is the dividend's own.
        Assert.Equal(("1 Jan 2024 to 31 Dec 2024", 4L), (dividend.Title, dividend.Id));
        // The status value becomes the only badge.
        Assert.Equal(["Initiated"], dividend.Badges);
        // The amount is labelled with its currency and shown with separators.
        Assert.Equal([F("Amount (UGX)", "5,000,000")], dividend.Fields);
        AssertBody("""
            {"dividendPeriodStartDate":"2025-01-01","dividendPeriodEndDate":"2025-06-30","dividendAmount":6000000,
             "dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "shareproduct/2/dividend"));
        // Approving is a PUT with command=approve and an empty JSON body.
        AssertBody("{}", ledger.Request("PUT", "shareproduct/2/dividend/4?command=approve"));
        Assert.Equal("DELETE shareproduct/2/dividend/4", Calls(ledger).Last());
    }

    // Joint-account policy per savings product
    [Fact]
    public async Task AJointAccountPolicyIsReadAndSaved()
    {
        var ledger = new FakeLedger()
            .On("GET", "savingsproducts/3/joint-account-policy", """{"jointMode":"SINGLE_OR_JOINT","maximumHolders":3}""")
            .On("PUT", "savingsproducts/3/joint-account-policy", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        var policy = await JointAccountsApi.JointPolicyAsync(api, 3);
        // A with-copy of the policy read, changing the mode and raising the holders from 3 to 4.
        var updated = policy with { Mode = "JOINT_ONLY", MaximumHolders = 4 };
        Assert.Empty(JointAccountsApi.Validate(updated));
        await JointAccountsApi.UpdateJointPolicyAsync(api, 3, updated);

        Assert.Equal(new JointPolicy("SINGLE_OR_JOINT", 3), policy);
        // Label turns the mode code into its readable name.
        Assert.Equal("Single or Joint", JointAccountsApi.Label(policy.Mode));
        AssertBody("""{"jointMode":"JOINT_ONLY","maximumHolders":4}""", ledger.Request("PUT", "savingsproducts/3/joint-account-policy"));
    }

    // Loan product CRB rule
    [Fact]
    public async Task ALoanProductsCrbRuleIsReadWithDefaultsAndSaved()
    {
        var ledger = new FakeLedger()
            .On("GET", "loanproducts/7/qualifications", "{}")
            .On("GET", "loanproducts/8/qualifications", """{"crbCheck":"REQUIRED","crbValidDays":14}""")
            .On("PUT", "loanproducts/7/qualifications", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // An empty answer reads as the defaults: OPTIONAL, with 30 days.
        Assert.Equal(new CrbRule("OPTIONAL", 30), await LoanQualifications.ProductCrbRuleAsync(api, 7));
        // A stored rule is read as given.
        Assert.Equal(new CrbRule("REQUIRED", 14), await LoanQualifications.ProductCrbRuleAsync(api, 8));
        await LoanQualifications.SaveProductCrbRuleAsync(api, 7, new CrbRule("REQUIRED", 90));

        // Label turns REQUIRED into its readable name.
        Assert.Equal("Required Before Approval", CrbRule.Label("REQUIRED"));
        AssertBody("""{"crbCheck":"REQUIRED","crbValidDays":90}""", ledger.Request("PUT", "loanproducts/7/qualifications"));
    }

    // ---- Rules, branches and error paths the jobs rest on ----

    [Fact]
    public async Task AFrequentPostingCarriesItsRuleAndTheRulesAccounts()
    {
        var ledger = new FakeLedger()
            .On("GET", "accountingrules?associations=all", """
                [{"id":4,"name":"Rent payment","officeId":1,"debitAccounts":[{"id":51,"glCode":"5100","name":"Rent"}],
                  "creditAccounts":[{"id":11,"glCode":"1100","name":"Cash"},{"id":12,"name":"Bank"}],"allowMultipleCreditEntries":true}]
                """)
            .On("POST", "journalentries", """{"transactionId":"L13"}""");
        var api = await ledger.SignedInAsync();

        // The rule's accounts come from debitAccounts and creditAccounts, which this answer lists
        // instead of tags.
        var rule = Assert.Single(await AccountingRulesApi.AccountingRulesAsync(api));
        // An account without a code shows no dangling dash.
        Assert.Equal([new Option(11, "1100 - Cash"), new Option(12, "Bank")], rule.CreditAccounts);
        // No Currency is set, yet the body carries UGX, so that is the entry's default. The rule's
        // id goes along as AccountingRuleId.
        var entry = new NewJournalEntry { OfficeId = rule.OfficeId, Date = new DateTime(2025, 2, 14), AccountingRuleId = rule.Id };
        entry.Debits.Add((rule.DebitAccounts[0].Id, 80000m));
        entry.Credits.Add((rule.CreditAccounts[1].Id, 80000m));
        Assert.Equal("L13", await AccountingApi.CreateJournalEntryAsync(api, entry));

        // The rule id goes as accountingRule, after the lines.
        AssertBody("""
            {"officeId":1,"currencyCode":"UGX","transactionDate":"2025-02-14","dateFormat":"yyyy-MM-dd","locale":"en",
             "debits":[{"glAccountId":51,"amount":80000}],"credits":[{"glAccountId":12,"amount":80000}],"accountingRule":4}
            """, ledger.Request("POST", "journalentries"));
    }

    [Fact]
    public void AJournalEntryNeedsAnOfficeAPastDateAndBalancedCompleteLines()
    {
        // Today is passed in, so the future-date rule holds still; the entry is dated the day
        // after.
        var today = new DateTime(2025, 2, 14);
        var j = new NewJournalEntry { Date = today.AddDays(1) };
        // Messages come in a fixed order: office, then date, then lines.
        Assert.Equal([
            "Office is required.",
            "Transaction Date cannot be in the future.",
            "Add at least one debit and one credit.",
        ], AccountingApi.Validate(j, today));
        j.OfficeId = 1; j.Date = today;
        // A credit with no account and 0 fails two rules. The 100 against 0 imbalance is not
        // reported in the same pass.
        j.Debits.Add((51, 100m)); j.Credits.Add((null, 0m));
        Assert.Equal(["Choose an account on every line.", "Every amount must be more than zero."], AccountingApi.Validate(j, today));
        j.Credits[0] = (11, 90m);
        // With 100 debited against 90 credited, only the balance rule fails.
        Assert.Equal(["Total debits must equal total credits."], AccountingApi.Validate(j, today));
    }

    [Fact]
    public void OpeningBalancesNeedAnAmountAndBalance()
    {
        // Rows whose amounts are all null or zero count as nothing entered.
        Assert.Equal(["Enter at least one opening balance."], AccountingSetupApi.ValidateOpening([(11, null, null), (12, 0, 0)]));
        // The totals in the message are shown with thousands separators.
        Assert.Equal(["Total debits (500,000) must equal total credits (450,000)."],
            AccountingSetupApi.ValidateOpening([(11, 500000, null), (21, null, 450000)]));
    }

    [Fact]
    public void RuleAndGlAccountFormsNameEveryMissingField()
    {
        var rule = new RuleForm { Name = " " };
        // The credit side is switched to tag mode with no tags chosen.
        rule.Credit.UseTags = true;
        Assert.Equal(["Name is required.", "Office is required.", "Choose the debit account.", "Choose the credit tags."],
            AccountingRulesApi.Validate(rule));
        // A side in tag mode is satisfied by tags only, whatever account it still holds.
        rule.Name = "Rent"; rule.OfficeId = 1; rule.Debit.AccountId = 51; rule.Credit.AccountId = 11;
        // The credit side still holds account 11, but tag mode asks for tags only.
        Assert.Equal(["Choose the credit tags."], AccountingRulesApi.Validate(rule));

        // A blank name counts as missing. The messages follow the form's field order.
        Assert.Equal(["Account Type is required.", "Account Name is required.", "Account Usage is required.", "GL Code is required."],
            GlAccountsApi.Validate(new GlForm { Name = " ", GlCode = "" }));
    }

    [Fact]
    public async Task AnUnknownOrRefusedJournalTransactionIsReportedAsTheLedgerSaysIt()
    {
        // The transaction id contains a space, which the registered path keeps unescaped.
        var ledger = new FakeLedger()
            .On("GET", "journalentries?transactionId=X 9&transactionDetails=true&limit=200", """{"totalFilteredRecords":0,"pageItems":[]}""")
            .On("POST", "journalentries/L12?command=reverse", """
                {"defaultUserMessage":"Validation errors exist.",
                 "errors":[{"defaultUserMessage":"Journal entry L12 is already reversed."}]}
                """, HttpStatusCode.BadRequest)
            .On("DELETE", "glaccounts/10", """{"defaultUserMessage":"GL account 10 has children and cannot be deleted."}""",
                HttpStatusCode.Forbidden);
        var api = await ledger.SignedInAsync();

        // A transaction with no lines reads as empty, with no lines, no reference and not
        // reversed, rather than throwing.
        var none = await AccountingApi.JournalTransactionAsync(api, "X 9");
        // An empty comment; the body then carries no comments field.
        var reverse = await Assert.ThrowsAsync<ApiException>(() => AccountingApi.ReverseAsync(api, "L12", ""));
        var delete = await Assert.ThrowsAsync<ApiException>(() => GlAccountsApi.DeleteGlAccountAsync(api, 10));

        Assert.Empty(none.Lines);
        Assert.Null(none.Reference);
        Assert.False(none.Reversed);
        // A blank comment sends no comments field.
        AssertBody("{}", ledger.Request("POST", "journalentries/L12?command=reverse"));
        // When the answer has an errors array, its message wins over the top-level Validation
        // errors exist.
        Assert.Equal((400, "Journal entry L12 is already reversed."), (reverse.Status, reverse.Message));
        // Without an errors array, the top-level message is used, and the 403 is kept.
        Assert.Equal((403, "GL account 10 has children and cannot be deleted."), (delete.Status, delete.Message));
    }

    [Fact]
    public void ChargeRulesOfferCalculationsByTimeTypeAndSendOnlyWhatTheChargeTakes()
    {
        // A template built by hand. Only the calculation options are filled, for loans and
        // savings; every other list is empty.
        var t = new ChargeTemplate([], [],
            new Dictionary<long, IReadOnlyList<Option>>(),
            new Dictionary<long, IReadOnlyList<Option>>
            {
                [ChargesApi.Loan] = [new(1, "Flat"), new(2, "% Amount"), new(3, "% Loan Amount + Interest"), new(4, "% Interest"), new(5, "% Disbursement")],
                [ChargesApi.Savings] = [new(1, "Flat"), new(2, "% Amount")],
            }, [], [], [], []);
        // A loan charge on tranche disbursement is offered only calculations 1, 2 and 5.
        Assert.Equal([1L, 2L, 5L], ChargesApi.CalculationsFor(t, ChargesApi.Loan, ChargesApi.TrancheDisbursement).Select(o => o.Id));
        // A savings annual fee is offered only the flat calculation.
        Assert.Equal([1L], ChargesApi.CalculationsFor(t, ChargesApi.Savings, ChargesApi.AnnualFee).Select(o => o.Id));
        // Savings with time type 5 keeps both of its calculations.
        Assert.Equal([1L, 2L], ChargesApi.CalculationsFor(t, ChargesApi.Savings, 5).Select(o => o.Id));
        // Shares have no entry in the calculation options, so nothing is offered.
        Assert.Empty(ChargesApi.CalculationsFor(t, ChargesApi.Shares, 14));

        // An empty form fails in field order, and an amount of 0 counts as missing.
        Assert.Equal([
            "Charge Applies To is required.", "Name is required.", "Charge Time Type is required.",
            "Charge Calculation is required.", "Amount must be more than zero.",
        ], ChargesApi.Validate(new ChargeForm()));
        // A loan overdue fee with no payment mode, an amount of 0, a minimum cap above its
        // maximum, and fee frequency asked for but left unset.
        var f = new ChargeForm
        {
            AppliesTo = ChargesApi.Loan, Name = "Late fee", TimeType = ChargesApi.OverdueFee, Calculation = 1, Amount = 0,
            MinCap = 10, MaxCap = 5, AddFeeFrequency = true,
        };
        // Each of those gives its own message, in this order.
        Assert.Equal([
            "Charge Payment Mode is required.", "Amount must be more than zero.", "Minimum Cap cannot be more than Maximum Cap.",
            "Choose the frequency and how often the overdue fee repeats.",
        ], ChargesApi.Validate(f));
        // A repeat interval of 13 falls outside 1 to 12 months for a monthly fee.
        Assert.Equal(["Repeat every must be 1 to 12 months."],
            ChargesApi.Validate(new ChargeForm { AppliesTo = 2, Name = "Ledger fee", TimeType = ChargesApi.MonthlyFee, Calculation = 1, Amount = 1000, FeeInterval = 13 }));

        // A savings annual fee: its day goes as "dd MMM"; caps and a payment mode it cannot take are dropped.
        var annual = new ChargeForm
        {
            AppliesTo = ChargesApi.Savings, Name = "Annual fee", TimeType = ChargesApi.AnnualFee, Calculation = 1, Amount = 10000,
            FeeOnMonthDay = (3, 5), MinCap = 100, PaymentMode = 1, FeeInterval = 2,
        };
        // An annual fee with month 3, day 5 passes validation.
        Assert.Empty(ChargesApi.Validate(annual));
        // Payload builds the body as a dictionary. The month and day go as 05 Mar, with the format
        // dd MMM beside them.
        var body = ChargesApi.Payload(annual);
        Assert.Equal(("05 Mar", "dd MMM"), (body["feeOnMonthDay"], body["monthDayFormat"]));
        // Fields this charge cannot take are dropped even though the form holds values for them:
        // minCap, the payment mode and the interval.
        Assert.False(body.ContainsKey("minCap") || body.ContainsKey("chargePaymentMode") || body.ContainsKey("feeInterval"));
    }

    [Fact]
    public void TaxFormsNeedAPercentageStartDateAccountsOnCreateAndStartDatesOnNewGroupLines()
    {
        // Every rule fails at once: no name, a percentage of 101, no start date, and a credit type
        // without an account.
        Assert.Equal(["Name is required.", "Percentage must be more than 0 and at most 100.", "Start Date is required.",
            "Choose the credit account."], TaxesApi.Validate(new TaxComponentForm { Percentage = 101, CreditAccountType = 2 }, editing: false));
        // When editing, no account is checked; only the unset percentage of 0 fails.
        Assert.Equal(["Percentage must be more than 0 and at most 100."],
            TaxesApi.Validate(new TaxComponentForm { Name = "VAT", StartDate = DateTime.Today, CreditAccountType = 2 }, editing: true));
        // A changed start date goes with the edit.
        var moved = new TaxComponentForm
        {
            Name = "VAT", Percentage = 18, StartDate = new DateTime(2025, 5, 1), OriginalStartDate = new DateTime(2025, 4, 1),
        };
        // The start date differs from the original, so the edit sends it, as yyyy-MM-dd.
        Assert.Equal("2025-05-01", TaxesApi.Payload(moved, editing: true)["startDate"]);

        // An empty group fails on both its name and its lack of lines.
        Assert.Equal(["Name is required.", "Add at least one tax component."], TaxesApi.ValidateGroup(" ", []));
        // A new line without a start date is refused.
        Assert.Equal(["Every new tax component needs a start date."],
            TaxesApi.ValidateGroup("Consumption", [new TaxGroupLine { ComponentId = 3 }]));
    }

    [Fact]
    public async Task AProductMixIsPostedWhenNewAndDeletedWhenCleared()
    {
        var ledger = new FakeLedger()
            .On("POST", "loanproducts/8/productmix", """{"resourceId":8}""")
            .On("DELETE", "loanproducts/7/productmix", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // A mix not stored before is created with a POST.
        await ProductExtrasApi.SaveProductMixAsync(api, 8, [7], existed: false);
        // Clearing a stored mix deletes it.
        await ProductExtrasApi.SaveProductMixAsync(api, 7, [], existed: true);
        // Nothing restricted and nothing stored: there is nothing to send.
        await ProductExtrasApi.SaveProductMixAsync(api, 9, [], existed: false);

        // Only the first two saves went out; the third sent nothing.
        Assert.Equal(["POST loanproducts/8/productmix", "DELETE loanproducts/7/productmix"], Calls(ledger));
        AssertBody("""{"restrictedProducts":[7]}""", ledger.Request("POST", "loanproducts/8/productmix"));
    }

    [Fact]
    public async Task AJointPolicyNeedsAKnownModeAndTwoToTenHolders()
    {
        // The fake is built, given its answer and signed in within a single expression.
        var api = await new FakeLedger().On("GET", "savingsproducts/3/joint-account-policy", "{}").SignedInAsync();

        var none = await JointAccountsApi.JointPolicyAsync(api, 3);

        // An empty answer reads as an empty mode and no holder count.
        Assert.Equal(new JointPolicy("", null), none);
        Assert.Equal(["Account Holders is required.", "Maximum Account Holders must be from 2 to 10."], JointAccountsApi.Validate(none));
        // 11 holders is above the maximum of 10.
        Assert.Equal(["Maximum Account Holders must be from 2 to 10."], JointAccountsApi.Validate(new JointPolicy("JOINT_ONLY", 11)));
        // The mode check is case-sensitive, so joint_only in lower case is not a known mode.
        Assert.Equal(["Account Holders is required."], JointAccountsApi.Validate(new JointPolicy("joint_only", 2)));
    }

    [Fact]
    public async Task ACatalogueAnsweredWithoutAListIsEmpty()
    {
        // One catalogue answers with an object that is neither a list nor a page, the other with
        // an empty page.
        var api = await new FakeLedger()
            .On("GET", "delinquency/ranges", """{"message":"none"}""")
            .On("GET", "delinquency/buckets", """{"totalFilteredRecords":0,"pageItems":[]}""")
            .SignedInAsync();

        // An answer that is not a list reads as an empty catalogue, not an error.
        Assert.Empty(await ProductCatalog.CatalogAsync(api, ProductCatalog.DelinquencyRanges));
        // An empty pageItems also reads as an empty catalogue.
        Assert.Empty(await ProductCatalog.CatalogAsync(api, ProductCatalog.DelinquencyBuckets));
    }
}
