/*
 * These xUnit tests drive the Landedex Core API against a FakeLedger for each Organization and
 * System job a page performs, and then check the rules and branches those jobs depend on. Each
 * test first registers a reply for every method and path it expects. It then signs in and makes
 * the same Core calls the page makes. Finally it asserts the parsed results, the order of requests
 * (through Calls from LedgerAsserts) and the exact JSON sent (through AssertBody and
 * ledger.Request). The reply registrations have to be in place before the calls that use them.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// The Organization module's jobs, each through the Core calls its page makes, then the rules
/// and branches those jobs rest on. Year end and fund mapping have tests of their own.
/// </summary>
public class OrganizationJobsTests
{
    /// <summary>
    /// Finds a form field by key, so a test can ask for that field's choices. Single throws when no
    /// field has the key or when two fields share it, so a missing or duplicated key fails the test
    /// rather than picking a field at random.
    /// </summary>
    static FieldSpec Field(FormSpec spec, string key) => spec.Fields.Single(f => f.Key == key);

    // Browse organisation lists
    [Fact]
    public async Task OrganisationListsReadEachListsRowsWhateverShapeTheyCome()
    {
        // Two list shapes are served on purpose: offices, staff and provisioning criteria come
        // back as bare arrays, while campaigns and standing-instruction history come back as
        // objects whose rows sit under pageItems. CatalogAsync is expected to read rows from
        // either shape.
        var ledger = new FakeLedger()
            .On("GET", "offices", """
                [{"id":2,"name":"Gulu","parentName":"Head Office","externalId":"GU","openingDate":[2019,4,1]}]
                """)
            .On("GET", "staff?status=all", """
                [{"id":7,"displayName":"Okello, Ann","officeName":"Gulu","isLoanOfficer":true,"mobileNo":"256700000001","isActive":false}]
                """)
            .On("GET", "provisioningcriteria", """[{"criteriaId":3,"criteriaName":"Standard","createdBy":"mifos"}]""")
            .On("GET", "smscampaigns", """
                {"totalFilteredRecords":1,"pageItems":[{"id":9,"campaignName":"Overdue Reminder",
                 "campaignType":{"id":1,"value":"SMS"},"triggerType":{"id":2,"value":"Schedule"},
                 "campaignStatus":{"id":300,"code":"smsCampaignStatus.active","value":"Active"}}]}
                """)
            .On("GET", "standinginstructionrunhistory?limit=200", """
                {"totalFilteredRecords":1,"pageItems":[{"standingInstructionId":4,"name":"Rent",
                 "fromAccount":{"accountNo":"000000011"},"toAccount":{"accountNo":"000000012"},
                 "amount":150000.000000,"status":"success","executionTime":"2025-03-05T10:00:00"}]}
                """);
        // Every test gets its Core API from the FakeLedger after signing in, so the requests
        // listed later hold only the calls the job itself makes.
        var api = await ledger.SignedInAsync();

        // Each CatalogAsync call here issues exactly one GET. The order of these five calls is the
        // order the Calls assertion below expects.
        var offices = await api.CatalogAsync(OrganizationForms.Offices);
        var staff = await api.CatalogAsync(OrganizationForms.Employees);
        var criteria = await api.CatalogAsync(OrganizationForms.ProvisioningCriteria);
        var campaigns = await api.CatalogAsync(OrganizationForms.SmsCampaigns);
        // Standing-instruction history is a catalog owned by TransfersApi rather than
        // OrganizationForms, yet it is read through the same CatalogAsync path.
        var history = await api.CatalogAsync(TransfersApi.StandingInstructionHistory);

        // Calls gives "METHOD path" strings in the order the requests were sent. The query strings
        // (status=all, limit=200) are part of each path and must match exactly.
        Assert.Equal(["GET offices", "GET staff?status=all", "GET provisioningcriteria", "GET smscampaigns",
                      "GET standinginstructionrunhistory?limit=200"], Calls(ledger));
        // Offices are keyed by their id field. The date that arrives as a year, month, day array
        // is shown as the day without a leading zero, a short month name and a four-digit year.
        Assert.Equal(2, offices[0].Id);
        Assert.Equal(["Gulu", "Head Office", "GU", "1 Apr 2019"], offices[0].Cells);
        // Boolean columns show as Yes or No. isLoanOfficer true gives "Yes" and isActive false
        // gives "No", and the phone number stays text.
        Assert.Equal(["Okello, Ann", "Gulu", "Yes", "256700000001", "No"], staff[0].Cells);
        // Provisioning criteria are keyed by criteriaId.
        Assert.Equal((3L, "Standard mifos"), (criteria[0].Id, string.Join(' ', criteria[0].Cells)));
        // Campaign type, trigger and status arrive as objects. Each cell shows only the object's
        // value, such as "Active", and not its code.
        Assert.Equal((9L, "Overdue Reminder|SMS|Schedule|Active"), (campaigns[0].Id, string.Join('|', campaigns[0].Cells)));
        // The amount 150000.000000 shows as "150,000": digits are grouped in thousands and the
        // all-zero decimals are dropped. The ISO timestamp shows only its date.
        Assert.Equal(["Rent", "000000011", "000000012", "150,000", "success", "5 Mar 2025"], history[0].Cells);
    }

    // A teller's status comes back as text and is edited as the id the ledger takes.
    [Fact]
    public async Task EditingATellerKeepsItsStatus()
    {
        // The teller template sends its status as the text INACTIVE. The form has to turn it into
        // the number the PUT expects.
        var ledger = new FakeLedger().On("GET", "tellers/4?template=true",
            """{"id":4,"officeId":1,"name":"Till 4","startDate":[2025,1,2],"status":"INACTIVE"}""")
            .On("GET", "offices", """[{"id":1,"name":"Head Office"}]""")
            .On("PUT", "tellers/4", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // An id of 4 makes LoadFormAsync fetch tellers/4 with template=true. The offices list is
        // also registered because the teller form offers an office choice.
        var (_, values) = await api.LoadFormAsync(MoreForms.Teller, 4);
        await api.SaveFormAsync(MoreForms.Teller, values, 4);

        // The loaded form holds the status as the number 400 (a long), not as the text it was read
        // in. Saving it unchanged sends that number back.
        Assert.Equal(400L, values["status"]);
        // Contains is used instead of a whole-body check, so only the status value is pinned for
        // the teller PUT.
        Assert.Contains("\"status\":400", ledger.Request("PUT", "tellers/4").Body);
    }

    // Create, edit or delete an office, employee, payment type, fund, teller, holiday, ad-hoc query or SACCO official
    [Fact]
    public async Task CreatingAnEmployeeOffersTheOfficesAndPostsTheStaffMemberThenAHolidayIsDeleted()
    {
        // Employee creation runs through the generic form path: LoadFormAsync gives choices and
        // defaults, ProductForms.Validate checks them, and SaveFormAsync posts.
        var employee = OrganizationForms.Employee;
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":2,"name":"Gulu"}]""")
            .On("POST", "staff", """{"officeId":2,"resourceId":12}""")
            .On("DELETE", "holidays/4", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // A null id means a new record. The expected calls show the employee form has no template
        // request of its own, only GET offices.
        var (template, v) = await api.LoadFormAsync(employee, null);

        // No template of its own: only the office list is fetched.
        Assert.Equal([new Option(1, "Head Office"), new Option(2, "Gulu")], ProductForms.Choices(template, Field(employee, "officeId")));
        // A new employee starts with today's date as joining date and as active. That is why
        // neither field appears in the validation messages that follow.
        Assert.Equal(DateTime.Today, v["joiningDate"]);
        Assert.True((bool)v["isActive"]!);
        // The messages follow the form's field order, and only required fields left empty are
        // reported: office, first name and last name.
        Assert.Equal(["Office is required.", "First Name is required.", "Last Name is required."], ProductForms.Validate(employee, v));

        // The padded first name and the whitespace-only external id test trimming: the first goes
        // out as "Ann", and the second is left out of the body altogether.
        v["officeId"] = 2L; v["firstname"] = " Ann "; v["lastname"] = "Okello"; v["externalId"] = " ";
        v["joiningDate"] = new DateTime(2025, 1, 15); v["isLoanOfficer"] = true;
        // SaveFormAsync returns the resourceId from the ledger's reply, 12 here.
        Assert.Equal(12, await api.SaveFormAsync(employee, v, null));
        // DeleteAsync takes a raw resource path, so a holiday is deleted without loading any form.
        await api.DeleteAsync("holidays/4");

        // Exactly three requests are sent: the office list, the staff POST and the holiday DELETE.
        // No template or reload follows the save.
        Assert.Equal(["GET offices", "POST staff", "DELETE holidays/4"], Calls(ledger));
        // The POST adds locale and dateFormat and writes the joining date as yyyy-MM-dd.
        // externalId is missing because it was blank, and isLoanOfficer and isActive go as JSON
        // booleans.
        AssertBody("""
            {"locale":"en","officeId":2,"firstname":"Ann","lastname":"Okello","joiningDate":"2025-01-15",
             "dateFormat":"yyyy-MM-dd","isLoanOfficer":true,"isActive":true}
            """, ledger.Request("POST", "staff"));
    }

    // Working days
    [Fact]
    public async Task WorkingDaysReadTheWeekFromTheRecurrenceAndPutItBackWithTheRescheduleRule()
    {
        // Working days is a single record with no id. Its seven weekday flags live inside one
        // recurrence string on the ledger's side.
        var days = MoreForms.WorkingDays;
        var ledger = new FakeLedger()
            .On("GET", "workingdays", """
                {"id":1,"recurrence":"FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,TU,WE,TH,FR",
                 "repaymentRescheduleType":{"id":2,"code":"RepaymentRescheduleType.move.to.next.working.day","value":"Move to next working day"},
                 "extendTermForDailyRepayments":false,"extendTermForRepaymentsOnHolidays":true}
                """)
            .On("GET", "workingdays/template", """
                {"repaymentRescheduleOptions":[{"id":1,"value":"Same day"},{"id":2,"value":"Move to next working day"}]}
                """)
            .On("PUT", "workingdays", """{"resourceId":1}""");
        var api = await ledger.SignedInAsync();

        // Loading fetches the record and then workingdays/template, in that order as the Calls
        // assertion shows. The reschedule choices come from the template.
        var (template, v) = await api.LoadFormAsync(days, null);

        // The BYDAY list in the recurrence is unpacked into one boolean per two-letter day code.
        // MO to FR are listed, so those five are true and SA and SU are false.
        Assert.Equal([true, true, true, true, true, false, false],
            new[] { "MO", "TU", "WE", "TH", "FR", "SA", "SU" }.Select(v.Is));
        // The reschedule type arrives as an object and is held as its id, 2, a long.
        Assert.Equal(2L, v["repaymentRescheduleType"]);
        Assert.Equal([new Option(1, "Same day"), new Option(2, "Move to next working day")],
            ProductForms.Choices(template, Field(days, "repaymentRescheduleType")));

        // Days are toggled by their two-letter keys. Nothing else in the form changes, so the rest
        // of the body comes straight from the loaded values.
        v["FR"] = false; v["SA"] = true;
        // The reply carries resourceId 1, but the expected 0 shows that saving this id-less record
        // returns 0.
        Assert.Equal(0, await api.SaveFormAsync(days, v, null));

        Assert.Equal(["GET workingdays", "GET workingdays/template", "PUT workingdays"], Calls(ledger));
        // The recurrence is rebuilt from the flags in MO to SU order, so turning off FR and
        // turning on SA gives BYDAY=MO,TU,WE,TH,SA. The reschedule type goes back as its id with a
        // locale.
        AssertBody("""
            {"locale":"en","repaymentRescheduleType":2,"extendTermForDailyRepayments":false,
             "extendTermForRepaymentsOnHolidays":true,"recurrence":"FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,TU,WE,TH,SA"}
            """, ledger.Request("PUT", "workingdays"));
    }

    // Password preferences
    [Fact]
    public async Task PasswordPreferencesOfferThePoliciesAndPutTheChosenOne()
    {
        // Password preferences are another id-less single record. The policy options come from a
        // template that is a bare array, not an object.
        var preferences = MoreForms.PasswordPreferences;
        var ledger = new FakeLedger()
            .On("GET", "passwordpreferences", """{"id":1,"description":"At least 1 character","active":true,"key":"simple"}""")
            .On("GET", "passwordpreferences/template", """
                [{"id":1,"description":"At least 1 character","active":true,"key":"simple"},
                 {"id":2,"description":"At least 6 characters with a digit","active":false,"key":"secure"}]
                """)
            .On("PUT", "passwordpreferences", """{"resourceId":2}""");
        // A fresh sign-in on this FakeLedger. The test checks only the PUT body and not the call
        // order.
        var api = await ledger.SignedInAsync();

        var (template, v) = await api.LoadFormAsync(preferences, null);

        // The policy in force is the record's own id; the bare-array template gives the choices.
        Assert.Equal(1L, v["validationPolicyId"]);
        Assert.Equal([new Option(1, "At least 1 character"), new Option(2, "At least 6 characters with a digit")],
            ProductForms.Choices(template, Field(preferences, "validationPolicyId")));

        // Only the policy id is changed. The other fields from the read (description, active, key)
        // never reach the request body.
        v["validationPolicyId"] = 2L;
        await api.SaveFormAsync(preferences, v, null);

        // The PUT body holds only validationPolicyId. Unlike most forms here it carries no locale.
        AssertBody("""{"validationPolicyId":2}""", ledger.Request("PUT", "passwordpreferences"));
    }

    // SACCO policy
    [Fact]
    public async Task TheSaccoPolicyIsReadWithTheSavingsProductsAndPutAsEdited()
    {
        // The SACCO policy form reads one record and offers savings products for both the
        // compulsory and ordinary product fields.
        var policy = SaccoForms.Policy;
        var ledger = new FakeLedger()
            .On("GET", "sacco/policy", """
                {"minimumShares":10,"entranceFee":20000,"minimumMembershipMonths":3,"shareCapNumerator":1,
                 "shareCapDenominator":5,"compulsorySavingsProductId":2,"regularDepositAmount":50000,
                 "regularDepositFrequency":"MONTHLY","compulsorySavingsLocked":true,"withdrawalNoticeDays":30,
                 "statutoryReservePercent":20,"largeCashThreshold":20000000,"dormancyMonths":12,"goamlEntityId":"UG-123",
                 "dividendTaxRates":[]}
                """)
            .On("GET", "savingsproducts", """[{"id":2,"name":"Compulsory Savings"},{"id":3,"name":"Ordinary Savings"}]""")
            .On("PUT", "sacco/policy", """{"changes":{}}""");
        var api = await ledger.SignedInAsync();

        // Loading fetches sacco/policy and then savingsproducts. The Calls assertion pins that
        // order ahead of the PUT.
        var (template, v) = await api.LoadFormAsync(policy, null);

        // Whole counts such as minimumShares load as long, money and percentages such as
        // entranceFee and statutoryReservePercent load as decimal, and the frequency stays text.
        Assert.Equal((10L, 20000m, 2L, "MONTHLY", 20m), (v["minimumShares"], v["entranceFee"],
            v["compulsorySavingsProductId"], v["regularDepositFrequency"], v["statutoryReservePercent"]));
        // ordinarySavingsProductId is missing from the reply, so it loads as null rather than
        // failing.
        Assert.Null(v["ordinarySavingsProductId"]);
        // Both product fields draw on the same savingsproducts list, so the ordinary field offers
        // the compulsory product too.
        Assert.Equal([new Option(2, "Compulsory Savings"), new Option(3, "Ordinary Savings")],
            ProductForms.Choices(template, Field(policy, "ordinarySavingsProductId")));

        // dormancyMonths is set as the decimal 18 and is expected to go out as the JSON number 18.
        v["ordinarySavingsProductId"] = 3L; v["dormancyMonths"] = 18m;
        await api.SaveFormAsync(policy, v, null);

        Assert.Equal(["GET sacco/policy", "GET savingsproducts", "PUT sacco/policy"], Calls(ledger));
        // The body lists the form's fields in form order, with the new ordinary product after the
        // compulsory one. dividendTaxRates is read but never written back, and no locale is added.
        AssertBody("""
            {"minimumShares":10,"entranceFee":20000,"minimumMembershipMonths":3,"shareCapNumerator":1,
             "shareCapDenominator":5,"compulsorySavingsProductId":2,"ordinarySavingsProductId":3,
             "regularDepositAmount":50000,"regularDepositFrequency":"MONTHLY","compulsorySavingsLocked":true,
             "withdrawalNoticeDays":30,"statutoryReservePercent":20,"largeCashThreshold":20000000,
             "dormancyMonths":18,"goamlEntityId":"UG-123"}
            """, ledger.Request("PUT", "sacco/policy"));
    }

    // Mobile app settings
    [Fact]
    public async Task MobileAppSettingsAskForTheThresholdOnlyAboveAnAmountAndZeroItOtherwise()
    {
        // Mobile app settings make the OTP threshold conditional: it is required only while
        // transferOtp is ABOVE.
        var app = SaccoForms.MobileApp;
        var ledger = new FakeLedger()
            .On("GET", "mobile-app/settings", """
                {"transfersEnabled":true,"transferOtp":"ABOVE","transferOtpAbove":500000,"dailyTransferLimit":2000000}
                """)
            .On("PUT", "mobile-app/settings", """{"changes":{}}""");
        var api = await ledger.SignedInAsync();

        // Only the template half is discarded here. The settings come back as one values
        // dictionary keyed by field.
        var (_, v) = await api.LoadFormAsync(app, null);

        // The OTP rule stays text, while both amounts load as decimals.
        Assert.Equal(("ABOVE", 500000m, 2000000m), (v["transferOtp"], v["transferOtpAbove"], v["dailyTransferLimit"]));
        v["transferOtpAbove"] = null;
        // With the rule at ABOVE and the threshold cleared, validation reports exactly one
        // message, which uses the field's label and currency.
        Assert.Equal(["SMS Code Above (UGX) is required."], ProductForms.Validate(app, v));

        // Under another rule the amount is hidden, needs no value and goes out as zero.
        v["transferOtp"] = "ALWAYS";
        // Switching the rule to ALWAYS turns off the threshold's requirement, even though its
        // value is still null.
        Assert.Empty(ProductForms.Validate(app, v));
        await api.SaveFormAsync(app, v, null);

        // The hidden threshold is not dropped. It goes out last as 0, after the visible fields, so
        // the ledger never receives a null threshold.
        AssertBody("""{"transfersEnabled":true,"transferOtp":"ALWAYS","dailyTransferLimit":2000000,"transferOtpAbove":0}""",
            ledger.Request("PUT", "mobile-app/settings"));
    }

    // Currencies in use
    [Fact]
    public async Task CurrenciesInUseAreListedBesideTheChoicesAndPutAsCodes()
    {
        // Currencies come in one reply with two lists: the ones in use and the full set to choose
        // from.
        var ledger = new FakeLedger()
            .On("GET", "currencies", """
                {"selectedCurrencyOptions":[{"code":"UGX","name":"Uganda Shilling","decimalPlaces":0}],
                 "currencyOptions":[{"code":"UGX","name":"Uganda Shilling"},{"code":"USD","name":"US Dollar"},{"code":"KES","name":"Kenyan Shilling"}]}
                """)
            .On("PUT", "currencies", """{"changes":{"currencies":["UGX","USD"]}}""");
        var api = await ledger.SignedInAsync();

        // CurrenciesListAsync splits the reply into held and all. The held list ignores
        // decimalPlaces.
        var (held, all) = await api.CurrenciesListAsync();
        // UGX is passed twice on purpose. The PUT body shows each code sent once, in first-seen
        // order.
        await api.SaveCurrenciesAsync(["UGX", "USD", "UGX"]);

        // Held currencies are reduced to code and name, so a record equality check is enough here.
        Assert.Equal([new Currency("UGX", "Uganda Shilling")], held);
        Assert.Equal(["UGX", "USD", "KES"], all.Select(c => c.Code));
        // The PUT body carries only the list of codes.
        AssertBody("""{"currencies":["UGX","USD"]}""", ledger.Request("PUT", "currencies"));
    }

    // Forms and policies: view, edit wording, reset, preview PDF
    [Fact]
    public async Task AFormIsListedOpenedWithItsFieldsEditedResetAndPreviewed()
    {
        // One JSON text serves both the list reply and the single-form reply, so the list row and
        // the opened form share the same values.
        const string Contract = """
            {"id":3,"formType":"loan_contract","name":"Loan Contract","category":"Loans","entityType":"loan",
             "description":"Signed at disbursal","body":"<p>I, {{client.displayName}}</p>","active":true,
             "customised":true,"steps":["disbursal"]}
            """;
        // Render is registered with prefill=false. The test's later call passes false and no
        // record, and that produces this exact path.
        var ledger = new FakeLedger()
            .On("GET", "formtemplates", $"[{Contract}]")
            .On("GET", "formtemplates/3", Contract)
            .On("GET", "formtemplates/fields", """
                {"institution.name":"Institution Name","client.displayName":"Customer Name","loan.principal":"Principal",
                 "savings.accountNo":"Savings Account No","today":"Today's Date"}
                """)
            .On("PUT", "formtemplates/3", """{"resourceId":3}""")
            .On("POST", "formtemplates/3?command=reset", """{"resourceId":3}""")
            .On("GET", "formtemplates/3/render?prefill=false", "%PDF-1.4 contract");
        var api = await ledger.SignedInAsync();

        // The list, the single form and the field catalogue are three separate GETs. The form is
        // edited in memory before any write.
        var list = await api.FormTemplatesAsync();
        var form = await api.FormTemplateAsync(3);
        // FieldsFor filters the whole field catalogue by the form's entity. For a loan form the
        // savings field is dropped and the institution, client and plain fields are kept.
        var fields = FormTemplatesApi.FieldsFor(form, await api.FormFieldsAsync());
        // The name is padded and differs from the stored name once trimmed. active and body are
        // unchanged, so only the name should be sent.
        var updated = await api.UpdateFormTemplateAsync(form, " Loan Agreement ", true, form.Body);
        await api.ResetFormTemplateAsync(3);
        // The PDF preview is returned as raw bytes and is not parsed.
        var pdf = await api.RenderFormAsync(3, false, null);

        // The list row translates flags into words: customised true reads "Edited" and active true
        // reads "In Use".
        Assert.Equal(("Loan Contract", "Loan", "Edited", "In Use"), (list[0].Name, list[0].UsedFor, list[0].Wording, list[0].Status));
        // OfferedAt checks the form's steps list, which names disbursal.
        Assert.True(form.OfferedAt("disbursal"));
        // A loan form offers the institution's, the customer's, its own and the plain fields.
        Assert.Equal(["institution.name", "client.displayName", "loan.principal", "today"], fields.Select(f => f.Key));
        // UpdateFormTemplateAsync returns true when something was sent, in contrast with the
        // unchanged case tested further down.
        Assert.True(updated);
        // Only the trimmed name is in the PUT. Unchanged fields are left out rather than echoed.
        AssertBody("""{"name":"Loan Agreement"}""", ledger.Request("PUT", "formtemplates/3"));
        // Reset is a command POST with an empty JSON object as its body.
        AssertBody("{}", ledger.Request("POST", "formtemplates/3?command=reset"));
        Assert.Equal("%PDF-1.4 contract", Encoding.UTF8.GetString(pdf));
    }

    // Reassign loans to another loan officer
    [Fact]
    public async Task LoansAreListedForTheOfficerTheyLeaveAndReassignedOnTheChosenDate()
    {
        // Loan reassignment is a two-step template: first officers for an office, then the same
        // request with a source officer, which adds that officer's loans.
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":2,"name":"Gulu"}]""")
            .On("GET", "loans/loanreassignment/template?officeId=2", """
                {"officeId":2,"loanOfficerOptions":[{"id":5,"displayName":"Okello, Ann"},{"id":6,"displayName":"Mugisha, Peter"}]}
                """)
            .On("GET", "loans/loanreassignment/template?officeId=2&fromLoanOfficerId=5", """
                {"officeId":2,"loanOfficerOptions":[{"id":5,"displayName":"Okello, Ann"},{"id":6,"displayName":"Mugisha, Peter"}],
                 "accountSummaryCollection":{
                   "clientSummaryList":[{"id":17,"displayName":"Sarah Namono","loans":[{"id":41,"accountNo":"000000041","productName":"Boda Loan"}]}],
                   "groupSummaryList":[{"id":3,"displayName":"Tusubira Group","loans":[{"id":42,"accountNo":"000000042","productName":"Group Loan"}]},
                                       {"id":4,"displayName":"No Loans Group"}]}}
                """)
            .On("POST", "loans/loanreassignment", """{"resourceId":5}""");
        var api = await ledger.SignedInAsync();

        // OfficesAsync returns the office list as Option pairs. The second entry is checked below.
        var offices = await api.OfficesAsync();
        // Without a source officer the query carries only officeId. The reply has no account
        // summary, so the loan list comes back empty and not null.
        var (officers, none) = await api.ReassignmentTemplateAsync(2, null);
        // With a source officer the same endpoint returns client and group summaries. Their loans
        // are flattened into one list, clients first.
        var (_, loans) = await api.ReassignmentTemplateAsync(2, 5);
        // The loan ids go in as numbers but, as the body shows, are sent as strings.
        await api.ReassignLoansAsync(5, 6, new DateTime(2025, 3, 10), [41, 42]);

        Assert.Equal(new Option(2, "Gulu"), offices[1]);
        Assert.Equal([new Option(5, "Okello, Ann"), new Option(6, "Mugisha, Peter")], officers);
        // An empty loan list confirms that an absent accountSummaryCollection counts as no loans.
        Assert.Empty(none);
        // Each reassignable loan is labelled with its owner's display name, whether a client or a
        // group. The group without a loans array adds nothing.
        Assert.Equal([new ReassignableLoan(41, "Sarah Namono", "000000041", "Boda Loan"),
                      new ReassignableLoan(42, "Tusubira Group", "000000042", "Group Loan")], loans);
        // The date goes as yyyy-MM-dd, together with dateFormat and locale.
        AssertBody("""
            {"fromLoanOfficerId":5,"toLoanOfficerId":6,"assignmentDate":"2025-03-10","loans":["41","42"],
             "dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "loans/loanreassignment"));
    }

    // SACCO lending rules per product; dividend tax rates
    [Fact]
    public async Task LendingRulesAreSummarisedAndSavedPerProductAndTaxRatesAdded()
    {
        // The rules list mixes a product with a full rule and one with hasRule false. Both must
        // produce a summary.
        var ledger = new FakeLedger()
            .On("GET", "sacco/loan-rules", """
                [{"productId":5,"productName":"Boda Loan","hasRule":true,"requiresMembership":true,"minimumMembershipMonths":6,
                  "savingsMultiplier":3,"maximumOpenLoans":1,"blockIfInArrears":true,"singleBorrowerLimit":5000000},
                 {"productId":6,"productName":"Salary Loan","hasRule":false}]
                """)
            .On("PUT", "sacco/loan-rules/6", """{"resourceId":6}""")
            .On("GET", "sacco/policy", """
                {"dividendTaxRates":[{"effectiveFrom":[2024,7,1],"ratePercent":15,"source":"Income Tax Act s.118","createdBy":"ann"}]}
                """)
            .On("POST", "sacco/policy/dividend-tax-rates", """{"resourceId":2}""");
        var api = await ledger.SignedInAsync();

        var rules = await api.SaccoLoanRulesAsync();
        // The arguments to RuleBody are enabled, then requiresMembership false with no months, a
        // multiplier of 2.5, 2 open loans, no arrears block and no borrower limit. The nulls are
        // still sent, as explicit JSON nulls.
        await api.UpdateSaccoLoanRuleAsync(6, SaccoRulesApi.RuleBody(true, false, null, 2.5m, 2, false, null));
        // Dividend tax rates are read from the policy record's dividendTaxRates array. There is no
        // endpoint of their own for reading.
        var rates = await api.DividendTaxRatesAsync();
        // The source is padded, and the body below shows it trimmed. The rate goes as 10.
        await api.AddDividendTaxRateAsync(SaccoRulesApi.TaxRateBody(new DateTime(2025, 7, 1), 10m, " Finance Act 2025 "));

        // The summary joins the set conditions in a fixed order: membership, savings multiple,
        // open loans, months, arrears and limit. The limit is grouped in thousands with a currency
        // prefix.
        Assert.Equal("Active members, 3x savings, 1 open loans, 6 months, no arrears, up to UGX 5,000,000", rules[0].Summary);
        // A product without a rule summarises as "Not Applied" instead of listing nulls.
        Assert.Equal("Not Applied", rules[1].Summary);
        // An enabled rule sends every field, including the nulls, with a locale. It does not send
        // the enabled flag itself.
        AssertBody("""
            {"requiresMembership":false,"minimumMembershipMonths":null,"savingsMultiplier":2.5,"maximumOpenLoans":2,
             "blockIfInArrears":false,"singleBorrowerLimit":null,"locale":"en"}
            """, ledger.Request("PUT", "sacco/loan-rules/6"));
        // Each rate keeps its source and author, and its date array is rendered for display.
        Assert.Equal([new DividendTaxRate("1 Jul 2024", 15m, "Income Tax Act s.118", "ann")], rates);
        // Adding a rate posts the date as yyyy-MM-dd, along with dateFormat and locale.
        AssertBody("""
            {"effectiveFrom":"2025-07-01","ratePercent":10,"source":"Finance Act 2025","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "sacco/policy/dividend-tax-rates"));
    }

    // Prudential indicators dashboard
    [Fact]
    public async Task PrudentialIndicatorsAreReadForTheDayWithTheirBenchmarksAndTones()
    {
        // The indicators come from a run-report whose name is in the path. The day is passed as
        // R_asOn, and genericResultSet=false asks for plain row objects.
        var ledger = new FakeLedger().On("GET",
            "runreports/SACCO Prudential Indicators?R_asOn=2025-03-31&genericResultSet=false", """
            [{"indicator":"Capital Adequacy","value":"18.456","unit":"percent","status":"Met","limit_value":10,"limit_type":"minimum","note":""},
             {"indicator":"Total Deposits","value":1200000000,"unit":"amount","status":"Below BoU Threshold",
              "limit_value":"1500000000","limit_type":"threshold","note":"Tier 4"},
             {"indicator":"Portfolio at Risk","value":null,"unit":"percent","status":"","limit_value":5,"limit_type":"maximum"}]
            """);
        var api = await ledger.SignedInAsync();

        // A time of day is passed in, but the path has only the date, so the time is dropped
        // before the request is built.
        var items = await api.PrudentialIndicatorsAsync(new DateTime(2025, 3, 31, 15, 30, 0));

        // The percent value "18.456" arrives as text and shows to two decimals as 18.46%. The
        // amount limit also arrives as text and is formatted with a currency prefix. A null value
        // shows "No Data" with an empty tone, and both non-empty statuses give the good tone.
        Assert.Equal([("18.46%", "Minimum 10%", "good"), ("UGX 1,200,000,000", "Threshold UGX 1,500,000,000", "good"),
                      ("No Data", "Benchmark at most 5%", "")], items.Select(i => (i.Display, i.LimitText, i.Tone)));
        // The note passes through unchanged. The first row's empty note shows an empty note is
        // accepted.
        Assert.Equal("Tier 4", items[1].Note);
    }

    // AML: list STRs, download STR/CTR goAML XML, export history
    [Fact]
    public async Task AmlListsReportsAndExportsAndDownloadsLastMonthsCtrAndOneStr()
    {
        // The two suspicious reports use different date shapes, an array and an ISO string, and
        // the second has no reportedBy.
        var ledger = new FakeLedger()
            .On("GET", "sacco/aml/suspicious-reports", """
                [{"id":4,"reportedOn":[2025,2,10],"clientId":17,"clientName":"Peter Mugisha","reason":"Structured deposits",
                  "reportedBy":"Ann Okello","status":"EXPORTED"},
                 {"id":5,"reportedOn":"2025-03-01","clientId":18,"clientName":"Sarah Namono","reason":"Third-party cash","status":"PENDING"}]
                """)
            .On("GET", "sacco/aml/exports", """
                [{"exportedOn":"2025-02-11","entityReference":"STR-4","transactions":3,"totalAmount":29500000,"exportedBy":"Ann Okello"}]
                """)
            .On("GET", "sacco/aml/ctr?fromDate=2025-02-01&toDate=2025-02-28", "<report>ctr</report>")
            .On("GET", "sacco/aml/suspicious-reports/4/goaml", "<report>str</report>");
        var api = await ledger.SignedInAsync();

        var reports = await api.SuspiciousReportsAsync();
        var exports = await api.AmlExportsAsync();
        // LastMonth gives the first and last day of the month before the date given. Here those
        // dates form the CTR query.
        var (from, to) = AmlApi.LastMonth(new DateTime(2025, 3, 15));
        // The CTR and the single STR come back as raw XML bytes and are not parsed.
        var ctr = await api.CtrAsync(from, to);
        var str = await api.StrAsync(4);

        // Both date shapes are shown the same way. The status EXPORTED becomes true and PENDING
        // false, and the missing reporter becomes an empty string.
        Assert.Equal([new SuspiciousReport(4, "10 Feb 2025", 17, "Peter Mugisha", "Structured deposits", "Ann Okello", true),
                      new SuspiciousReport(5, "1 Mar 2025", 18, "Sarah Namono", "Third-party cash", "", false)], reports);
        // The transaction count stays a number, while the total amount is formatted with thousand
        // separators.
        Assert.Equal([new AmlExport("11 Feb 2025", "STR-4", 3, "29,500,000", "Ann Okello")], exports);
        Assert.Equal("<report>ctr</report>", Encoding.UTF8.GetString(ctr));
        Assert.Equal("<report>str</report>", Encoding.UTF8.GetString(str));
    }

    // Entity data-table checks
    [Fact]
    public async Task EntityChecksAreListedBuiltFromTheTemplateCreatedAndDeleted()
    {
        // The checks list is requested with offset 0 and limit -1 in the path, and its rows sit
        // under pageItems.
        var ledger = new FakeLedger()
            .On("GET", "entityDatatableChecks?offset=0&limit=-1", """
                {"totalFilteredRecords":2,"pageItems":[
                  {"id":3,"entity":"m_loan","status":{"id":300,"code":"loanStatusType.active","value":"Active"},
                   "datatableName":"loan_purpose","systemDefined":false,"productId":5,"productName":"Boda Loan"},
                  {"id":4,"entity":"m_client","status":{"id":100,"value":"Pending"},"datatableName":"kyc","systemDefined":true}]}
                """)
            .On("GET", "entityDatatableChecks/template", """
                {"entities":["m_client","m_group","m_savings_account","m_loan"],
                 "statusClient":[{"code":100,"name":"create"},{"code":300,"name":"activate"}],
                 "statusLoans":[{"code":100,"name":"create"},{"code":200,"name":"approve"}],
                 "datatables":[{"entity":"m_loan","dataTableName":"loan_purpose"},{"entity":"m_client","dataTableName":"kyc"}],
                 "loanProductDatas":[{"id":5,"name":"Boda Loan"}],"savingsProductDatas":[]}
                """)
            .On("POST", "entityDatatableChecks", """{"resourceId":6}""")
            .On("DELETE", "entityDatatableChecks/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // EntityChecksAsync reads the paged shape and turns each row into an EntityCheck.
        var checks = await api.EntityChecksAsync();
        var template = await api.EntityCheckTemplateAsync();
        // CheckBody takes the entity, the status number, the data table and the product. All four
        // appear unchanged in the POST.
        await api.CreateEntityCheckAsync(SystemExtrasApi.CheckBody("m_loan", 200, "loan_purpose", 5));
        await api.DeleteEntityCheckAsync(3);

        // Table names are shown as entity labels: m_loan reads Loan and m_client reads Client. The
        // status shows its value, and a check without a product has null there.
        Assert.Equal([new EntityCheck(3, "Loan", "Active", "loan_purpose", "Boda Loan", false),
                      new EntityCheck(4, "Client", "Pending", "kyc", null, true)], checks);
        // Statuses are keyed by entity. m_loan draws on statusLoans, whose code and name pairs
        // become Options.
        Assert.Equal([new Option(100, "create"), new Option(200, "approve")], template.Statuses["m_loan"]);
        // The template lists m_group as an entity but gives it no status list, so its entry exists
        // and is empty.
        Assert.Empty(template.Statuses["m_group"]);
        // Data tables are held as entity and table-name pairs, in reply order.
        Assert.Equal([("m_loan", "loan_purpose"), ("m_client", "kyc")], template.Datatables);
        Assert.Equal([new Option(5, "Boda Loan")], template.LoanProducts);
        AssertBody("""{"entity":"m_loan","status":200,"datatableName":"loan_purpose","productId":5}""",
            ledger.Request("POST", "entityDatatableChecks"));
        // Only the last call is checked, which shows the delete was issued after the create.
        Assert.Equal("DELETE entityDatatableChecks/3", Calls(ledger).Last());
    }

    // Bulk import: download a template, upload a filled template, view import runs and download results
    [Fact]
    public async Task BulkImportDownloadsTheFilteredTemplateUploadsItAndListsItsRuns()
    {
        // The Clients import is looked up by name from the static list, so a renamed entry would
        // make Single throw.
        var clients = BulkImportsApi.All.Single(b => b.Name == "Clients");
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":2,"name":"Gulu"}]""")
            .On("GET", "staff?officeId=2", """[{"id":7,"displayName":"Okello, Ann"}]""")
            .On("GET", "clients/downloadtemplate?locale=en&dateFormat=dd MMMM yyyy&officeId=2&staffId=7&legalFormType=CLIENTS_PERSON", "workbook")
            .On("POST", "clients/uploadtemplate?legalFormType=CLIENTS_PERSON", "12")
            .On("GET", "imports?entityType=client", """
                [{"importId":11,"name":"Clients Person Template.xls","importTime":[2025,3,1],"endTime":[2025,3,1],"completed":true,
                  "totalRecords":40,"successCount":38,"failureCount":2},
                 {"importId":12,"name":"Clients Person Template.xls","importTime":[2025,3,2],"completed":false,"totalRecords":10}]
                """)
            .On("GET", "imports/downloadOutputTemplate?importDocumentId=11", "results");
        var api = await ledger.SignedInAsync();

        // The office list is expected to hold one entry. Its id feeds the staff and template
        // requests.
        var office = (await api.OfficesAsync()).Single();
        // OfficeStaffAsync filters staff by officeId in the query.
        var staff = await api.OfficeStaffAsync(office.Id);
        // LegalForm maps the "Person" choice to the ledger's CLIENTS_PERSON value.
        var legal = BulkImportsApi.LegalForm("Person");
        // The template path carries locale, dateFormat, office, staff and legal form. The workbook
        // comes back as bytes.
        var template = await api.DownloadTemplateAsync(clients, office.Id, staff[0].Id, legal);
        // The upload posts the bytes as a file part. The legal form that goes into the query is
        // read from the file name.
        await api.UploadImportAsync(clients, [1, 2, 3], "Clients Person Template.xls");
        // Runs for the Clients import are requested with entityType=client.
        var runs = await api.ImportsAsync(clients);
        // A run's results are downloaded by import id as raw bytes.
        var result = await api.DownloadResultAsync(11);

        Assert.Equal([new Option(7, "Okello, Ann")], staff);
        Assert.Equal("workbook", Encoding.UTF8.GetString(template));
        // The file's name carries its legal form, which the upload sends with it.
        var upload = ledger.Request("POST", "clients/uploadtemplate?legalFormType=CLIENTS_PERSON").Body;
        // The multipart body names the part "file" and includes the file name.
        Assert.Contains("name=file; filename=", upload);
        Assert.Contains("Clients Person Template.xls", upload);
        // The date format travels inside the upload body as well as in the template path.
        Assert.Contains("dd MMMM yyyy", upload);
        // Runs are listed newest first, by import id descending: 12 before 11.
        Assert.Equal([12L, 11L], runs.Select(r => r.ImportId));
        // A finished run keeps its counts, and both of its date arrays are rendered for display.
        Assert.Equal(new ImportRun(11, "Clients Person Template.xls", "1 Mar 2025", "1 Mar 2025", true, 40, 38, 2), runs[1]);
        // An unfinished run has no endTime and no failureCount, so it shows an empty end and 0
        // failures.
        Assert.Equal(("", false, 0L), (runs[0].Ended, runs[0].Completed, runs[0].Failed));
        Assert.Equal("results", Encoding.UTF8.GetString(result));
    }

    // Investors (external asset owner transfers): search, cancel pending
    [Fact]
    public async Task InvestorTransfersAreSearchedAndAPendingOneCancelled()
    {
        // The search reply carries the rows under content and the total under totalElements. The
        // ratio and amounts come as mixed text and numbers.
        var ledger = new FakeLedger()
            .On("POST", "external-asset-owners/search", """
                {"content":[{"transferId":9,"status":"PENDING","owner":{"externalId":"OWN-1"},"transferExternalId":"TR-9",
                  "loan":{"loanId":7,"loanAccountNo":"000000007","externalId":"L-7"},"effectiveFrom":[2025,1,2],
                  "settlementDate":[2025,1,1],"purchasePriceRatio":"0.95",
                  "details":{"totalPrincipalOutstanding":1000000,"totalOutstanding":1200000.4}}],
                 "totalElements":21}
                """)
            .On("POST", "external-asset-owners/transfers/9?command=cancel", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // SearchBody trims the text and drops the null date bounds. The page is 0 and the size is
        // 20.
        var page = await api.SearchTransfersAsync(
            InvestorsApi.SearchBody("  TR-9 ", new DateTime(2025, 1, 1), null, null, new DateTime(2025, 1, 31), 0, 20));
        // Exactly one transfer is expected on the page.
        var transfer = page.Rows.Single();
        // Cancelling takes the whole transfer, because its external id goes into the body.
        await api.CancelTransferAsync(transfer);

        // The settlement dates go under the ledger's submittedFromDate/submittedToDate.
        AssertBody("""
            {"request":{"text":"TR-9","effectiveFromDate":"2025-01-01","submittedToDate":"2025-01-31"},"page":0,"size":20}
            """, ledger.Request("POST", "external-asset-owners/search"));
        // The total is 21, from totalElements, not the one row returned.
        Assert.Equal(21, page.Total);
        // PENDING status sets Pending, and the loan account and owner are read from their nested
        // objects.
        Assert.Equal((9L, true, "OWN-1", "000000007", "2 Jan 2025", "1 Jan 2025"),
            (transfer.TransferId, transfer.Pending, transfer.OwnerExternalId, transfer.LoanAccount, transfer.EffectiveFrom, transfer.SettlementDate));
        // Amounts are rounded to whole units (1200000.4 becomes 1,200,000), while the ratio text
        // is kept as given.
        Assert.Equal([KeyValuePair.Create("Principal Outstanding (UGX)", "1,000,000"),
                      KeyValuePair.Create("Total Outstanding (UGX)", "1,200,000"),
                      KeyValuePair.Create("Purchase Price Ratio", "0.95")], transfer.Amounts);
        // StatusLabel turns the ledger's PENDING into the display word "Pending".
        Assert.Equal("Pending", InvestorsApi.StatusLabel(transfer.Status));
        // The cancel command's body holds only the transfer's external id.
        AssertBody("""{"transferExternalId":"TR-9"}""", ledger.Request("POST", "external-asset-owners/transfers/9?command=cancel"));
    }

    // Tellers → cashiers: add a cashier, allocate or settle cash, cashier transactions and summary
    [Fact]
    public async Task ATellersCashierIsAddedGivenCashAndTheirSummaryAndTransactionsRead()
    {
        // The transaction search is a run-report with its filters in the query. The cash type is
        // empty and the cashier and currency are fixed.
        const string Transactions = "runreports/Cashier Transactions Search?R_startDate=2025-03-01&R_endDate=2025-03-31&R_cashType=&R_cashierId=4&R_currencyCode=UGX";
        var ledger = new FakeLedger()
            .On("GET", "tellers/3/cashiers", """
                {"tellerId":3,"tellerName":"Till 1","officeName":"Gulu","cashiers":[{"id":4,"staffId":7,"staffName":"Ann Okello",
                  "description":"Morning shift","startDate":[2025,3,1],"endDate":[2025,3,31],"isFullDay":true}]}
                """)
            .On("GET", "tellers/3/cashiers/template", """{"tellerId":3,"staffOptions":[{"id":7,"displayName":"Okello, Ann"}]}""")
            .On("POST", "tellers/3/cashiers", """{"resourceId":4}""")
            .On("POST", "tellers/3/cashiers/4/allocate", """{"resourceId":31}""")
            .On("GET", "tellers/3/cashiers/4/summaryandtransactions?currencyCode=UGX", """
                {"officeName":"Gulu","tellerName":"Till 1","cashierName":"Ann Okello","netCash":350000,
                 "sumCashAllocation":500000,"sumCashSettlement":150000,"sumInwardCash":0}
                """)
            .On("GET", Transactions + "&R_maxResults=25&R_offsetRows=0", """
                [{"transaction_date":[2025,3,5],"transaction_type":"Allocate Cash","amount":500000,"narration":"Float"}]
                """)
            .On("GET", Transactions.Replace("Search?", "Search Count?") + "&R_maxResults=5000&R_offsetRows=0", """[{"total_count":1}]""");
        var api = await ledger.SignedInAsync();

        // The staff who can become cashiers come from the cashiers template of the teller.
        var staff = await api.CashierStaffAsync(3);
        // The description is padded, and the POST body shows it trimmed. Both dates go as
        // yyyy-MM-dd.
        await api.AddCashierAsync(3, staff[0].Id, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), true, " Morning shift ");
        // The cashier list is read from the cashiers array inside the teller object.
        var cashier = (await api.CashiersAsync(3)).Single();
        // Passing true selects the allocate endpoint. The amount, the date and the trimmed note
        // make up the body, with the currency taken from the call.
        await api.MoveCashAsync(3, cashier.Id, true, 500_000, new DateTime(2025, 3, 5), " Float ");
        // The summary is requested with currencyCode in the query and comes back as label and
        // value pairs.
        var summary = await api.CashierSummaryAsync(3, cashier.Id, "UGX");
        // The spec carries the report name, the fixed filters and the column list used by
        // RunSearchAsync and Cell.
        var spec = ReportSearch.CashierTransactions(cashier.Id, "UGX");
        // Page 0 with size 25 gives R_maxResults=25 and R_offsetRows=0. A second request to the
        // Count report with 5000 rows gives the total.
        var found = await api.RunSearchAsync(spec,
            new Dictionary<string, string> { ["R_startDate"] = "2025-03-01", ["R_endDate"] = "2025-03-31" }, 0, 25);

        AssertBody("""
            {"staffId":7,"startDate":"2025-03-01","endDate":"2025-03-31","isFullDay":true,"description":"Morning shift",
             "dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "tellers/3/cashiers"));
        // A full-day cashier shows one badge, "Full Day", under the staff name as the title.
        Assert.Equal(("Ann Okello", "Full Day", 4L), (cashier.Title, cashier.Badges.Single(), cashier.Id));
        // A cashier's detail fields are From, To and Description, with the dates shown in display
        // form.
        Assert.Equal([KeyValuePair.Create("From", "1 Mar 2025"), KeyValuePair.Create("To", "31 Mar 2025"),
                      KeyValuePair.Create("Description", "Morning shift")], cashier.Fields);
        AssertBody("""
            {"txnAmount":500000,"txnDate":"2025-03-05","txnNote":"Float","currencyCode":"UGX","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "tellers/3/cashiers/4/allocate"));
        // The outward cash the summary left out is not listed; a zero is.
        Assert.Equal(["Branch: Gulu", "Teller: Till 1", "Cashier: Ann Okello", "Net Cash (UGX): 350,000",
                      "Allocation: 500,000", "Settlement: 150,000", "Cash In: 0"], summary.Select(p => $"{p.Key}: {p.Value}"));
        // The total is read from the count report's total_count.
        Assert.Equal(1, found.Total);
        // Cell reads a row by the spec's column definitions. Columns 0, 1 and 4 give the formatted
        // date, the type and the grouped amount.
        Assert.Equal(["5 Mar 2025", "Allocate Cash", "500,000"],
            new[] { 0, 1, 4 }.Select(i => ReportSearch.Cell(found.Rows[0], spec.Columns[i])));
        // Under a culture whose calendar is not Gregorian the date still goes as the ledger reads it.
        var culture = CultureInfo.CurrentCulture;
        // The th-TH culture defaults to the Buddhist calendar, which would shift the year if the
        // date were formatted with the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        // The finally block restores the culture even when the call throws, so later tests run
        // under the original culture.
        try { await api.MoveCashAsync(3, cashier.Id, true, 500_000, new DateTime(2025, 3, 5), " Float "); }
        finally { CultureInfo.CurrentCulture = culture; }
        // ledger.Sent.Last() is the repeated allocate. Its date still reads yyyy-MM-dd in the
        // Gregorian year.
        Assert.Contains("\"txnDate\":\"2025-03-05\"", ledger.Sent.Last().Body);
    }

    // SMS and email campaigns: create, edit, preview, activate, deactivate, reactivate, delete
    [Fact]
    public async Task AnSmsCampaignIsCreatedOnARuleReadBackActivatedAndDeleted()
    {
        // The template offers a triggered rule and a non-triggered rule that has an officeId
        // parameter.
        var ledger = new FakeLedger()
            .On("GET", "smscampaigns/template", """
                {"businessRulesOptions":[
                  {"reportId":21,"reportName":"Loan Overdue - SMS","reportType":"SMS","reportSubType":"Triggered","reportParamName":{}},
                  {"reportId":22,"reportName":"Active Clients","reportType":"SMS","reportSubType":"NonTriggered",
                   "reportParamName":{"1":"officeId"}}]}
                """)
            .On("POST", "smscampaigns", """{"resourceId":9}""")
            .On("GET", "smscampaigns/9", """
                {"id":9,"campaignName":"Savings Drive","campaignType":{"id":1,"value":"SMS"},
                 "triggerType":{"id":2,"code":"triggerType.schedule","value":"Schedule"},"runReportId":22,
                 "reportName":"Active Clients","paramValue":"{\"officeId\":\"1\"}",
                 "campaignStatus":{"id":100,"code":"smsCampaignStatus.pending","value":"Pending"},
                 "campaignMessage":"Dear {{firstName}}, save today.","recurrence":"FREQ=WEEKLY;INTERVAL=2",
                 "recurrenceStartDate":[2025,4,1,8,0],"providerId":1}
                """)
            .On("POST", "smscampaigns/9?command=activate", """{"resourceId":9}""")
            .On("DELETE", "smscampaigns/9", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // Passing false reads the SMS campaign template, as the smscampaigns path shows.
        var rules = await api.CampaignRulesAsync(false);
        // The rules are sorted by label, so the first is the non-triggered rule with report 22.
        var rule = rules[0];
        // SmsBody trims the name and takes the scheduled type, the message, the parameters, a
        // weekly recurrence, a start time, no provider and a submitted date.
        var body = CampaignsApi.SmsBody(true, " Savings Drive ", rule.ReportId, CampaignsApi.Scheduled,
            "Dear {{firstName}}, save today.", new Dictionary<string, object?> { ["officeId"] = "1" },
            "FREQ=WEEKLY;INTERVAL=1", new DateTime(2025, 4, 1, 8, 0, 0), null, new DateTime(2025, 3, 20));
        // A null id means create, so this POSTs to smscampaigns and returns the resourceId 9.
        var id = await api.SaveCampaignAsync(false, null, body);
        // Reading the campaign back parses its status code, its type, its start array with hours
        // and its parameter JSON.
        var campaign = await api.CampaignAsync(false, id);
        // A command goes as a POST with command=activate.
        await api.CampaignCommandAsync(false, id, "activate");
        await api.DeleteCampaignAsync(false, id);

        // Rules are ordered by their label, the channel suffix dropped.
        Assert.Equal(["Active Clients", "Loan Overdue"], rules.Select(r => r.Label));
        // A non-triggered rule allows the direct and scheduled types, in that order.
        Assert.Equal([CampaignsApi.Direct, CampaignsApi.Scheduled], CampaignsApi.TypesFor(rule).Select(t => t.Id));
        // The body gives the type and trigger as ids and parameters as an object. Frequency and
        // interval are derived from the recurrence, and the dates use dd MMMM yyyy and add HH:mm
        // for the start.
        AssertBody("""
            {"campaignName":"Savings Drive","campaignType":1,"triggerType":2,"runReportId":22,"paramValue":{"officeId":"1"},
             "message":"Dear {{firstName}}, save today.","isNotification":false,"providerId":null,
             "dateTimeFormat":"dd MMMM yyyy HH:mm","dateFormat":"dd MMMM yyyy","locale":"en","submittedOnDate":"20 March 2025",
             "recurrenceStartDate":"01 April 2025 08:00","frequency":2,"interval":1}
            """, ledger.Request("POST", "smscampaigns"));
        // The status is the last segment of its code ("pending"), and Active is false while it is
        // pending.
        Assert.Equal((9L, "pending", false, CampaignsApi.Scheduled, new DateTime(2025, 4, 1, 8, 0, 0), 1L),
            (campaign.Id, campaign.Status, campaign.Active, campaign.Type, campaign.Start, campaign.ProviderId));
        // paramValue arrives as a JSON string and is parsed into a dictionary, so officeId reads
        // "1".
        Assert.Equal("1", campaign.Params["officeId"]);
        // The stored two-week weekly pattern is expected to match the one-week option.
        Assert.Equal("FREQ=WEEKLY;INTERVAL=1", CampaignsApi.MatchRecurrence(campaign.Recurrence));
        // The activation date is today, written with the invariant culture in dd MMMM yyyy. The
        // expected body is therefore built when the test runs.
        AssertBody($$"""
            {"locale":"en","dateFormat":"dd MMMM yyyy","activationDate":"{{DateTime.Today.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture)}}"}
            """, ledger.Request("POST", "smscampaigns/9?command=activate"));
        // The delete is the last request, after the activate.
        Assert.Equal("DELETE smscampaigns/9", Calls(ledger).Last());
    }

    // E-statement dispatches: list, export, re-send
    [Fact]
    public async Task StatementDispatchesArePagedWithTheirCountExportedAndAFailedOneRequeued()
    {
        // The filters carry the month's range, all offices as -1, the trimmed client name and an
        // empty status.
        const string Filters = "R_startDate=2025-02-01&R_endDate=2025-02-28&R_officeId=-1&R_clientName=Okello&R_status=";
        var ledger = new FakeLedger()
            .On("GET", $"runreports/E-Statement Dispatches Search?{Filters}&R_maxResults=50&R_offsetRows=50", """
                [{"dispatch_id":31,"client_id":17,"client_name":"Peter Okello","account_no":"000000042",
                  "product_name":"Ordinary Savings","month":"February 2025","email_address":"peter@example.test",
                  "status":"Failed – Will Retry","attempts":3,"reason":"Mailbox full"}]
                """)
            .On("GET", $"runreports/E-Statement Dispatches Search Count?{Filters}&R_maxResults=5000&R_offsetRows=0",
                """[{"total_count":"51"}]""")
            .On("GET", $"runreports/E-Statement Dispatches Search?exportPDF=true&{Filters}&R_maxResults=5000&R_offsetRows=0", "%PDF")
            .On("POST", "estatement-dispatches/31?command=requeue", """{"resourceId":31}""");
        var api = await ledger.SignedInAsync();
        // Params turns a year and month into start and end dates and trims the client name.
        var values = EStatementsApi.Params(2025, 2, -1, " Okello ", "");

        // Page 1 of size 50 gives R_offsetRows=50, and the total comes from the separate Count
        // report.
        var (rows, total) = await api.DispatchesAsync(values, 1, 50);
        // Passing true exports a PDF: exportPDF=true comes first in the query, and the export asks
        // for up to 5000 rows from offset 0.
        var pdf = await api.ExportDispatchesAsync(values, true);
        await api.RequeueAsync(rows[0].DispatchId);

        // total_count arrives as the text "51" and is read as the number 51.
        Assert.Equal(51, total);
        // The attempts count arrives as a number and is held as the text "3".
        Assert.Equal(new StatementDispatch(31, 17, "Peter Okello", "000000042", "Ordinary Savings", "February 2025",
            "peter@example.test", "Failed – Will Retry", "3", "Mailbox full"), rows.Single());
        // CanRequeue is true for a row whose status is failed and will retry.
        Assert.True(rows[0].CanRequeue);
        Assert.Equal("%PDF", Encoding.UTF8.GetString(pdf));
        // Requeue is a command POST with an empty JSON object as its body.
        AssertBody("{}", ledger.Request("POST", "estatement-dispatches/31?command=requeue"));
    }

    // --- rules and branches -------------------------------------------------------------------

    [Fact]
    public async Task ALedgerRefusalSurfacesAsItsOwnMessageAndStopsTheReassignment()
    {
        // The refusal nests the useful message under errors. The top-level message is generic.
        var ledger = new FakeLedger().On("POST", "loans/loanreassignment", """
            {"developerMessage":"The request was invalid.","httpStatusCode":"400","defaultUserMessage":"Validation errors exist.",
             "errors":[{"defaultUserMessage":"The loan officer 6 is not active.","parameterName":"toLoanOfficerId"}]}
            """, HttpStatusCode.BadRequest);
        var api = await ledger.SignedInAsync();

        // A 400 reply surfaces as an ApiException thrown from ReassignLoansAsync.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.ReassignLoansAsync(5, 6, new DateTime(2025, 3, 10), [41]));

        // The exception takes the status from the reply and its message from the first error
        // entry, not from the top-level defaultUserMessage.
        Assert.Equal((400, "The loan officer 6 is not active."), (error.Status, error.Message));
        // Only one request is made, so a refused reassignment is not retried and no follow-up call
        // is sent.
        Assert.Single(ledger.Calls);
    }

    /// <summary>
    /// ValidateReassignment checks the source officer, the target officer and the loan list without
    /// touching the ledger.
    /// </summary>
    [Fact]
    public void ReassignmentNeedsTwoDifferentOfficersAndAtLeastOneLoan()
    {
        // With nothing chosen, the three messages come in the order from officer, to officer,
        // loans.
        Assert.Equal(["Choose the officer the loans move from.", "Choose the officer the loans move to.", "Choose at least one loan."],
            OrgOpsApi.ValidateReassignment(null, null, []));
        // The same officer on both sides gives only the different-officers message.
        Assert.Equal(["The two officers must be different."], OrgOpsApi.ValidateReassignment(5, 5, [41]));
        Assert.Empty(OrgOpsApi.ValidateReassignment(5, 6, [41]));
    }

    /// <summary>
    /// These checks run purely on values; no ledger is involved.
    /// </summary>
    [Fact]
    public void LendingRulesAndTaxRatesAreHeldToTheirRangesAndAnOffRuleSendsOnlyThat()
    {
        // All-null inputs pass, because every rule field is optional.
        Assert.Empty(SaccoRulesApi.ValidateRule(null, null, null, null));
        // Each value just past its range gives its own message: months 121, a multiple of 0, 0
        // open loans and a limit of 0.
        Assert.Equal([
            "Minimum months of membership is from 0 to 120.", "The savings multiple is from 0.01 to 100.",
            "Maximum open loans is at least 1.", "The single-borrower limit is at least UGX 1.",
        ], SaccoRulesApi.ValidateRule(121, 0m, 0, 0));
        // A missing rate and a whitespace-only source each fail.
        Assert.Equal(["Enter a rate from 0 to 100%.", "Enter the source of the rate (the law or notice)."],
            SaccoRulesApi.ValidateTaxRate(null, "  "));
        // A 501-character source fails the 500 limit, while a rate of exactly 100 passes.
        Assert.Equal(["The source is at most 500 characters."], SaccoRulesApi.ValidateTaxRate(100m, new string('x', 501)));
        // A disabled rule sends only enabled false and ignores every other argument.
        Assert.Equal(new Dictionary<string, object?> { ["enabled"] = false },
            SaccoRulesApi.RuleBody(false, true, 6, 3m, 1, true, 100));
    }

    /// <summary>
    /// UpdateFormTemplateAsync compares before sending, so an edit that changes nothing makes no
    /// request.
    /// </summary>
    [Fact]
    public async Task AFormWhoseFieldsAreUnchangedSendsNothing()
    {
        var ledger = new FakeLedger();
        var api = await ledger.SignedInAsync();
        // A form built in memory, active and not customised, with a short body, serves as the
        // baseline for the comparison.
        var form = new FormTemplate(3, "loan_contract", "Loan Contract", "Loans", "loan", "", "<p>x</p>", true, false);

        // The padded name equals the stored one once trimmed, and active and body match, so the
        // call returns false.
        Assert.False(await api.UpdateFormTemplateAsync(form, " Loan Contract ", true, "<p>x</p>"));
        // No request reached the ledger at all.
        Assert.Empty(ledger.Calls);
        // Changes returns only the keys that differ. Here that is active and body, and the name is
        // left out because it matches.
        Assert.Equal(new Dictionary<string, object?> { ["active"] = false, ["body"] = "<p>y</p>" },
            FormTemplatesApi.Changes(form, "Loan Contract", false, "<p>y</p>"));
    }

    /// <summary>
    /// The official form offers members from a paged list of active clients.
    /// </summary>
    [Fact]
    public async Task AnOfficialsMemberIsChosenFromAPagedClientListAndTheEditIsPut()
    {
        // SaccoForms.Official is the form spec driven through LoadFormAsync and SaveFormAsync.
        var official = SaccoForms.Official;
        var ledger = new FakeLedger()
            .On("GET", "sacco/officials/8?template=true", """
                {"id":8,"clientId":17,"clientName":"Peter Okello","body":"SUPERVISORY_COMMITTEE","position":"Chairperson",
                 "termFrom":[2024,1,1],"termTo":[2026,12,31]}
                """)
            .On("GET", "clients?limit=1000&status=ACTIVE", """
                {"totalFilteredRecords":2,"pageItems":[{"id":17,"displayName":"Peter Okello"},{"id":18,"displayName":"Sarah Namono"}]}
                """)
            .On("PUT", "sacco/officials/8", """{"resourceId":8}""");
        var api = await ledger.SignedInAsync();

        // Loading with id 8 fetches the record with template=true and the active clients with
        // limit=1000.
        var (template, v) = await api.LoadFormAsync(official, 8);

        // The client choices are read from pageItems, with ids and display names.
        Assert.Equal([new Option(17, "Peter Okello"), new Option(18, "Sarah Namono")],
            ProductForms.Choices(template, Field(official, "clientId")));
        // The member loads as a long id, the body as its text code, and the term date from its
        // array.
        Assert.Equal((17L, "SUPERVISORY_COMMITTEE", new DateTime(2024, 1, 1)), (v["clientId"], v["body"], v["termFrom"]));
        // A 101-character position trips the 100-character limit.
        v["position"] = new string('x', 101);
        // Only the position message is reported, so the other loaded values pass.
        Assert.Equal(["Position can be at most 100 characters."], ProductForms.Validate(official, v));

        // Clearing termTo removes it from the body rather than sending null.
        v["clientId"] = 18L; v["position"] = "Secretary"; v["termTo"] = null;
        await api.SaveFormAsync(official, v, 8);

        // The PUT carries the dates as yyyy-MM-dd with dateFormat but no locale, and termTo is
        // absent.
        AssertBody("""
            {"clientId":18,"body":"SUPERVISORY_COMMITTEE","position":"Secretary","termFrom":"2024-01-01","dateFormat":"yyyy-MM-dd"}
            """, ledger.Request("PUT", "sacco/officials/8"));
    }

    /// <summary>
    /// These checks are pure calls on CampaignsApi and use no ledger.
    /// </summary>
    [Fact]
    public void CampaignRulesTypesAndEmailBodiesFollowTheirRule()
    {
        // A triggered rule allows only the triggered type.
        var triggered = new CampaignRule(21, "Loan Overdue - Email", "Triggered", []);
        // TypesFor returns one option for a triggered rule, where a non-triggered rule gets two.
        Assert.Equal([CampaignsApi.TriggeredType], CampaignsApi.TypesFor(triggered).Select(t => t.Id));
        // The first placeholders offered are first name and then client name.
        Assert.Equal(["{{firstName}}", "{{clientName}}"], CampaignsApi.PlaceholdersFor(triggered).Take(2));
        // A yearly pattern matches no offered recurrence, so MatchRecurrence returns null.
        Assert.Null(CampaignsApi.MatchRecurrence("FREQ=YEARLY"));

        // A scheduled email sends its rule's name with the parameters, and dates with their time.
        var email = CampaignsApi.EmailBody(true, "Statements", 30, CampaignsApi.EStatementReport, CampaignsApi.Scheduled,
            CampaignsApi.EStatementSubject, "Dear {{firstName}}", new Dictionary<string, object?> { ["officeId"] = "-1" },
            "FREQ=MONTHLY;INTERVAL=1", new DateTime(2025, 4, 5, 6, 0, 0));
        // The email body's paramValue is a JSON string with the rule's report name first and then
        // the parameters.
        Assert.Equal("""{"reportName":"E-Statement Recipients","officeId":"-1"}""", email["paramValue"]);
        // A scheduled email writes its start with the time, keeps the time in its dateFormat, and
        // sets the attachment format id the test expects.
        Assert.Equal(("05 April 2025 06:00", "dd MMMM yyyy HH:mm", 2), (email["recurrenceStartDate"], email["dateFormat"], email["emailAttachmentFileFormatId"]));
        // An edited SMS schedule goes back as its pattern; one it does not know becomes daily.
        var sms = CampaignsApi.SmsBody(false, "x", 22, CampaignsApi.Scheduled, "m", new Dictionary<string, object?>(),
            "FREQ=YEARLY", new DateTime(2025, 4, 1), null, new DateTime(2025, 3, 20));
        // An edit (first argument false) with an unknown pattern sends a daily recurrence and
        // leaves out submittedOnDate and frequency.
        Assert.Equal(("FREQ=DAILY;INTERVAL=1", false), (sms["recurrence"], sms.ContainsKey("submittedOnDate") || sms.ContainsKey("frequency")));
        // The close command carries closureDate in dd MMMM yyyy.
        Assert.Equal("01 April 2025", CampaignsApi.CommandBody("close", new DateTime(2025, 4, 1))["closureDate"]);
    }

    /// <summary>
    /// EstimateSms reports the encoding, the units used, the single-part limit and the segment
    /// count.
    /// </summary>
    [Fact]
    public void AnSmsIsCountedInGsmPartsUntilOneCharacterMakesItUnicode()
    {
        // 158 plain letters fill one GSM-7 part exactly at its 158-unit limit.
        Assert.Equal(new SmsEstimate("GSM-7", 158, 158, 1), CampaignsApi.EstimateSms(new string('a', 158)));
        // The euro sign and the brace are GSM-7 extension characters worth two units each, so
        // "€{a" counts 2 + 2 + 1 = 5.
        Assert.Equal(new SmsEstimate("GSM-7", 5, 158, 1), CampaignsApi.EstimateSms("€{a"));
        // One letter more, 159, needs a second segment.
        Assert.Equal(2, CampaignsApi.EstimateSms(new string('a', 159)).Segments);
        // One character outside GSM-7 switches the whole message to Unicode.
        var unicode = CampaignsApi.EstimateSms(new string('a', 70) + "✓");
        // 71 Unicode units need two segments, and Fits is false.
        Assert.Equal(("Unicode", 71, 2, false), (unicode.Encoding, unicode.Units, unicode.Segments, unicode.Fits));
        // Placeholders do not count toward the length.
        Assert.Equal(6, CampaignsApi.EstimateMessage("Dear {{firstName}},").Units);
    }

    /// <summary>
    /// These are pure AML checks: the previous-month range, report validation and the report body.
    /// </summary>
    [Fact]
    public void SuspiciousActivityIsCheckedAndFiledAgainstTheTransactionItNames()
    {
        // From the end of March in a leap year, the previous month runs from the first to the 29th
        // of February.
        Assert.Equal((new DateTime(2024, 2, 1), new DateTime(2024, 2, 29)), AmlApi.LastMonth(new DateTime(2024, 3, 31)));
        // A blank reason and an action text over 1,000 characters each give a message, reason
        // first.
        Assert.Equal(["Say why the activity is suspicious.", "Action Taken is at most 1,000 characters."],
            AmlApi.ValidateReport("  ", new string('x', 1001)));
        // The reason is limited to 4,000 characters, and an empty action text passes.
        Assert.Equal(["The reason is at most 4,000 characters."], AmlApi.ValidateReport(new string('x', 4001), ""));

        // A transaction marked "L" fills loanTransactionId with its id. The savings field stays
        // null and the reason is trimmed.
        var body = AmlApi.ReportBody(17, new AmlTransaction("L", 88, "loan repayment"), " Cash from a third party ", "");
        Assert.Equal((88L, null, "Cash from a third party"), (body["loanTransactionId"], body["savingsTransactionId"], body["reason"]));
        // Without a transaction, both transaction ids are null.
        Assert.Null(AmlApi.ReportBody(17, null, "x", "")["loanTransactionId"]);
    }

    /// <summary>
    /// Each list reply has a shape the reader does not expect: an empty object, a JSON null, an
    /// object without its array, and a bare count.
    /// </summary>
    [Fact]
    public async Task ListsAnsweredInAnotherShapeComeBackEmpty()
    {
        var ledger = new FakeLedger()
            .On("GET", "sacco/aml/suspicious-reports", "{}")
            .On("GET", "sacco/loan-rules", "null")
            .On("GET", "tellers/3/cashiers", """{"tellerId":3}""")
            .On("GET", "imports?entityType=loans", """{"totalFilteredRecords":0}""");
        var api = await ledger.SignedInAsync();

        // None of these throws; each returns an empty list.
        Assert.Empty(await api.SuspiciousReportsAsync());
        Assert.Empty(await api.SaccoLoanRulesAsync());
        Assert.Empty(await api.CashiersAsync(3));
        // The Loan Accounts import reads runs with entityType=loans and gets none.
        Assert.Empty(await api.ImportsAsync(BulkImportsApi.All.Single(b => b.Name == "Loan Accounts")));
    }

    /// <summary>
    /// These are path and file-name rules in BulkImportsApi and need no ledger.
    /// </summary>
    [Fact]
    public void BulkImportPathsCarryOnlyTheChosenFiltersAndTheFilesLegalForm()
    {
        // Both imports are looked up by name in the static list.
        var clients = BulkImportsApi.All.Single(b => b.Name == "Clients");
        var loans = BulkImportsApi.All.Single(b => b.Name == "Loan Accounts");
        // The date format's spaces are encoded as %20. The null staff and the empty legal form are
        // left out, so only officeId follows.
        Assert.Equal("loans/downloadtemplate?locale=en&dateFormat=dd%20MMMM%20yyyy&officeId=2",
            BulkImportsApi.TemplatePath(loans, 2, null, ""));
        // For Clients the legal form is read from the file name without regard to case: "Entity"
        // gives CLIENTS_ENTITY and "person" gives CLIENTS_PERSON. A name without either, or any
        // Loan Accounts file, gives an empty string.
        Assert.Equal(["CLIENTS_ENTITY", "CLIENTS_PERSON", "", ""], new[]
        {
            BulkImportsApi.LegalFormOfFile(clients, "Clients Entity Template.xls"),
            BulkImportsApi.LegalFormOfFile(clients, "clients-person.xls"),
            BulkImportsApi.LegalFormOfFile(clients, "filled.xls"),
            BulkImportsApi.LegalFormOfFile(loans, "Person loans.xls"),
        });
    }
}

/// <summary>
/// The System module's jobs, each through the Core calls its page makes, then the rules and
/// branches those jobs rest on.
/// </summary>
public class SystemJobsTests
{
    // Browse users, roles, maker-checker tasks, audit trails, codes, configurations, scheduler jobs, hooks, surveys, reports, account-number preferences
    [Fact]
    public async Task SystemListsReadTheirRowsUnderTheirOwnKeys()
    {
        // Users and jobs come as bare arrays, audits as a paged object, and number formats with
        // enum objects.
        var ledger = new FakeLedger()
            .On("GET", "users", """
                [{"id":1,"username":"ann","firstname":"Ann","lastname":"Okello","email":"ann@example.test","officeName":"Head Office","enabled":true}]
                """)
            .On("GET", "jobs", """
                [{"jobId":3,"displayName":"Post Interest For Savings","active":true,"nextRunTime":"2025-03-31T00:00:00","currentlyRunning":false}]
                """)
            .On("GET", "audits?paged=true&limit=200&orderBy=id&sortOrder=DESC", """
                {"totalFilteredRecords":1,"pageItems":[{"id":90,"actionName":"CREATE","entityName":"CLIENT","resourceId":17,
                  "maker":"ann","madeOnDate":"2025-03-03T10:00:00","processingResult":"processed"}]}
                """)
            .On("GET", "accountnumberformats", """
                [{"id":1,"accountType":{"id":1,"code":"accountType.client","value":"CLIENT"},
                  "prefixType":{"id":101,"code":"accountNumberPrefixType.officeName","value":"OFFICE_NAME"}}]
                """);
        // The catalogs below use this single signed-in session.
        var api = await ledger.SignedInAsync();

        // Each catalog is read through the same CatalogAsync used for the Organization lists.
        var users = await api.CatalogAsync(SystemForms.Users);
        var jobs = await api.CatalogAsync(SystemForms.Jobs);
        // The audits path asks for paged results, 200 rows, ordered by id descending.
        var audits = await api.CatalogAsync(SystemForms.AuditTrails);
        var formats = await api.CatalogAsync(SystemForms.AccountNumberPreferences);

        // A user row joins first and last names and shows enabled as Yes.
        Assert.Equal(["Ann Okello", "ann@example.test", "Head Office", "Yes"], users[0].Cells);
        // Jobs are keyed by jobId.
        Assert.Equal(3, jobs[0].Id);
        // The next run time shows only its date, and currentlyRunning false shows as No.
        Assert.Equal(["Post Interest For Savings", "Yes", "31 Mar 2025", "No"], jobs[0].Cells);
        // Numeric ids and resource ids show as text, and the timestamp shows its date.
        Assert.Equal(["90", "CREATE", "CLIENT", "17", "ann", "3 Mar 2025", "processed"], audits[0].Cells);
        // The number-format row shows each enum object's value.
        Assert.Equal(["CLIENT", "OFFICE_NAME"], formats[0].Cells);
    }

    // Create or edit a user, role, code, configuration, job, report or account-number format; delete a role, code, report or format
    [Fact]
    public async Task AChartReportIsCreatedAConfigurationEditedAndARoleDeleted()
    {
        // The report form's chart style is conditional on the report type.
        var report = SystemMoreForms.Report;
        var ledger = new FakeLedger()
            .On("GET", "reports/template", """{"allowedReportTypes":["Table","Chart","SMS"],"allowedReportSubTypes":["Bar","Pie"]}""")
            .On("POST", "reports", """{"resourceId":140}""")
            .On("GET", "configurations/4?template=true", """{"id":4,"name":"maker-checker","enabled":false,"value":0,"trapDoor":false}""")
            .On("PUT", "configurations/4", """{"resourceId":4}""")
            .On("DELETE", "roles/5", """{"resourceId":5}""");
        var api = await ledger.SignedInAsync();

        // Loading with no id fetches reports/template and sets the defaults checked next.
        var (_, v) = await api.LoadFormAsync(report, null);
        // A new report starts as a Table and with useReport true.
        Assert.Equal(("Table", true), (v["reportType"], v["useReport"]));
        // The chart style is neither asked for nor checked until the type is a chart.
        Assert.Equal(["Report Name is required.", "SQL is required."], ProductForms.Validate(report, v));
        // The name is padded and goes out trimmed. Switching to Chart brings the sub-type into
        // play.
        v["reportName"] = " Loans by Officer "; v["reportType"] = "Chart"; v["reportSubType"] = "Pie";
        v["reportCategory"] = "Loan"; v["reportSql"] = "select staff, count(*) from m_loan group by staff";
        // The POST returns resourceId 140 as the new id.
        Assert.Equal(140, await api.SaveFormAsync(report, v, null));

        var configuration = SystemForms.Configuration;
        // Loading a configuration fetches its record with template=true.
        var (_, c) = await api.LoadFormAsync(configuration, 4);
        c["enabled"] = true;
        // The PUT sends enabled and value. The name and trapDoor from the read stay out.
        await api.SaveFormAsync(configuration, c, 4);
        // The role is deleted by raw path, with no form involved.
        await api.DeleteAsync("roles/5");

        // The five requests run in the order the steps were taken.
        Assert.Equal(["GET reports/template", "POST reports", "GET configurations/4?template=true", "PUT configurations/4",
                      "DELETE roles/5"], Calls(ledger));
        // reportSubType Pie is sent because the type is Chart. The body keeps the trimmed name.
        AssertBody("""
            {"reportName":"Loans by Officer","reportType":"Chart","reportSubType":"Pie","reportCategory":"Loan","useReport":true,
             "reportSql":"select staff, count(*) from m_loan group by staff"}
            """, ledger.Request("POST", "reports"));
        AssertBody("""{"enabled":true,"value":0}""", ledger.Request("PUT", "configurations/4"));
    }

    // Scheduler job run history
    [Fact]
    public async Task AJobsRunHistoryIsSearchedForThatJobWithItsCount()
    {
        // The job history search pins the job id as a fixed filter and leaves the status blank.
        const string Filters = "R_startDate=2025-03-01&R_endDate=2025-03-31&R_status=&R_jobId=3";
        var ledger = new FakeLedger()
            .On("GET", $"runreports/Scheduler Job History Search?{Filters}&R_maxResults=25&R_offsetRows=0", """
                {"columnHeaders":[{"columnName":"version"},{"columnName":"start_time"},{"columnName":"status"},{"columnName":"error"}],
                 "data":[{"row":[12,"2025-03-05 00:00:01","Failed","Timeout"]}]}
                """)
            .On("GET", $"runreports/Scheduler Job History Search Count?{Filters}&R_maxResults=5000&R_offsetRows=0", """
                {"columnHeaders":[{"columnName":"total_count"}],"data":[{"row":[1]}]}
                """);
        // This session serves both the search request and its count request.
        var api = await ledger.SignedInAsync();
        // JobHistory builds a spec whose fixed filter is this job's id.
        var spec = ReportSearch.JobHistory(3);

        // The end date is padded, and the request path shows it trimmed.
        var found = await api.RunSearchAsync(spec,
            new Dictionary<string, string> { ["R_startDate"] = "2025-03-01", ["R_endDate"] = " 2025-03-31 " }, 0, 25);

        // The count reply uses the columnHeaders and data shape, and its single value 1 becomes
        // the total.
        Assert.Equal(1, found.Total);
        // Cells are matched by column name. The spec has six columns and the reply has four, so
        // the two unmatched columns read as empty.
        Assert.Equal(["12", "2025-03-05 00:00:01", "", "Failed", "", "Timeout"], spec.Columns.Select(c => ReportSearch.Cell(found.Rows[0], c)));
    }

    // Hooks: create, edit, delete (events)
    [Fact]
    public async Task AHookIsOpenedOnItsTemplateSavedWithItsEventsAndDeleted()
    {
        // The hook template lists the fields per template and groups event actions by entity.
        var ledger = new FakeLedger()
            .On("GET", "hooks/template", """
                {"templates":[{"id":1,"name":"Web","schema":[{"fieldName":"Payload URL","fieldType":"string","optional":false},
                                                              {"fieldName":"Content Type","fieldType":"string","optional":false}]},
                              {"id":2,"name":"SMS Bridge","schema":[{"fieldName":"Phone Number","optional":true}]}],
                 "groupings":[{"name":"portfolio","entities":[{"name":"CLIENT","actions":["CREATE","ACTIVATE"]},
                                                              {"name":"LOAN","actions":["DISBURSE"]}]}]}
                """)
            .On("GET", "hooks/2", """
                {"id":2,"name":"Web","displayName":"Core events","isActive":true,
                 "config":[{"fieldName":"Payload URL","fieldValue":"https://hooks.example.test/in"},{"fieldName":"Content Type","fieldValue":"json"}],
                 "events":[{"entityName":"CLIENT","actionName":"CREATE"}]}
                """)
            .On("PUT", "hooks/2", """{"resourceId":2}""")
            .On("DELETE", "hooks/2", """{"resourceId":2}""");
        var api = await ledger.SignedInAsync();

        // HookTemplateAsync returns the templates and the event groupings separately.
        var (templates, groupings) = await api.HookTemplateAsync();
        var hook = await api.HookAsync(2);
        // A hook's template is found by name, so the hook and the template must agree.
        var web = templates.Single(t => t.Name == hook.Name);
        // The new event is appended after the existing ones, and the PUT keeps that order.
        var events = hook.Events.Append(new HookEvent("LOAN", "DISBURSE")).ToList();
        // The copied config replaces Content Type with a padded value. The body sends it trimmed.
        var config = new Dictionary<string, string>(hook.Config) { ["Content Type"] = " json " };
        // All required fields have values and there are events, so validation passes.
        Assert.Empty(HooksApi.Validate(web, hook.DisplayName, config, events));
        // Saving with the hook's id sends a PUT. The display name is trimmed and isActive goes as
        // false.
        var id = await api.SaveHookAsync(hook.Id, HooksApi.Body(web.Name, " Core events ", false, config, events));
        await api.DeleteHookAsync(hook.Id);

        // Template fields are held as name and optional pairs.
        Assert.Equal([("Payload URL", false), ("Content Type", false)], web.Fields);
        Assert.Equal(["CREATE", "ACTIVATE"], groupings.Single().Entities[0].Actions);
        // Config comes back as a dictionary keyed by field name.
        Assert.Equal(("Core events", true, "https://hooks.example.test/in"), (hook.DisplayName, hook.Active, hook.Config["Payload URL"]));
        // SaveHookAsync returns the resourceId 2.
        Assert.Equal(2, id);
        AssertBody("""
            {"name":"Web","displayName":"Core events","isActive":false,
             "config":{"Payload URL":"https://hooks.example.test/in","Content Type":"json"},
             "events":[{"entityName":"CLIENT","actionName":"CREATE"},{"entityName":"LOAN","actionName":"DISBURSE"}]}
            """, ledger.Request("PUT", "hooks/2"));
        Assert.Equal("DELETE hooks/2", Calls(ledger).Last());
    }

    // Surveys: create, edit, activate/deactivate
    [Fact]
    public async Task ASurveyIsReadInSequenceSavedRenumberedAndDeactivated()
    {
        // The survey's questions and answers arrive out of sequence, and one answer value is text.
        var ledger = new FakeLedger()
            .On("GET", "surveys/4?template=true", """
                {"id":4,"key":"ppi_ug","name":"PPI Uganda","countryCode":"UG","description":"Poverty index",
                 "validFrom":[2025,1,1],"validTo":[2025,12,31],
                 "questionDatas":[{"key":"q2","text":"Roof?","sequenceNo":2,"responseDatas":[{"text":"Iron","value":5,"sequenceNo":1}]},
                                  {"key":"q1","text":"Household size?","sequenceNo":1,
                                   "responseDatas":[{"text":"Above 6","value":0,"sequenceNo":2},{"text":"1-3","value":"10","sequenceNo":1}]}]}
                """)
            .On("PUT", "surveys/4", """{"resourceId":4}""")
            .On("POST", "surveys/4?command=deactivate", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // SurveyAsync sorts questions and answers by sequenceNo.
        var survey = await api.SurveyAsync(4);
        // The questions are reversed to test renumbering on save.
        var questions = survey.Questions.Reverse().ToList();
        // A lowercase country code passes validation.
        Assert.Empty(SurveysApi.Validate(survey.Key, survey.Name, "ug", questions));
        // The body trims the key and description, upper-cases the country, and numbers the
        // questions and answers in the order given.
        var id = await api.SaveSurveyAsync(survey.Id, SurveysApi.Body(" ppi_ug ", survey.Name, "ug", " Poverty index ", questions));
        // activate false sends the deactivate command.
        await api.SurveyCommandAsync(survey.Id, activate: false);

        // The questions read in sequence order, with q1 before q2.
        Assert.Equal(["q1", "q2"], survey.Questions.Select(q => q.Key));
        // The answers are sorted too, and values are held as text: "10" stays "10".
        Assert.Equal([new SurveyResponse("1-3", "10"), new SurveyResponse("Above 6", "0")], survey.Questions[0].Responses);
        // ActiveOn is true inside the validity range.
        Assert.True(survey.ActiveOn(new DateTime(2025, 6, 1)));
        // A date past validTo reads inactive.
        Assert.False(survey.ActiveOn(new DateTime(2026, 1, 1)));
        // SaveSurveyAsync returns the resourceId 4.
        Assert.Equal(4, id);
        // The questions go out in the order given, numbered from it.
        AssertBody("""
            {"key":"ppi_ug","name":"PPI Uganda","countryCode":"UG","description":"Poverty index","questionDatas":[
              {"key":"q2","text":"Roof?","description":"","sequenceNo":1,"responseDatas":[{"text":"Iron","value":5,"sequenceNo":1}]},
              {"key":"q1","text":"Household size?","description":"","sequenceNo":2,
               "responseDatas":[{"text":"1-3","value":10,"sequenceNo":1},{"text":"Above 6","value":0,"sequenceNo":2}]}]}
            """, ledger.Request("PUT", "surveys/4"));
        // The deactivate command posts an empty JSON object.
        AssertBody("{}", ledger.Request("POST", "surveys/4?command=deactivate"));
    }

    // Data tables: create, edit (add/drop columns), delete
    [Fact]
    public async Task DataTablesAreListedCreatedChangedColumnByColumnAndDeleted()
    {
        // The data table's columns include a primary key, a code-lookup column and a sized string
        // column.
        var ledger = new FakeLedger()
            .On("GET", "datatables", """
                [{"applicationTableName":"m_client","registeredTableName":"client_kyc","entitySubType":"PERSON",
                  "columnHeaderData":[
                    {"columnName":"client_id","columnDisplayType":"INTEGER","isColumnNullable":false,"isColumnPrimaryKey":true},
                    {"columnName":"Marital Status","columnDisplayType":"CODELOOKUP","columnCode":"MaritalStatus","isColumnNullable":true,
                     "columnValues":[{"id":31,"value":"Single"}]},
                    {"columnName":"Employer","columnDisplayType":"STRING","columnLength":100,"isColumnNullable":false}]}]
                """)
            .On("POST", "datatables", """{"resourceIdentifier":"Loan Purpose"}""")
            .On("PUT", "datatables/client_kyc", """{"resourceIdentifier":"client_kyc"}""")
            .On("DELETE", "datatables/client_kyc", """{"resourceIdentifier":"client_kyc"}""");
        // This session serves the list, create, update and delete requests.
        var api = await ledger.SignedInAsync();

        // The single table is parsed with its columns in reply order.
        var table = (await api.DatatablesAsync()).Single();
        // The name is trimmed. The Dropdown column keeps its code without a length, and the String
        // column keeps its length while its "ignored" code is dropped.
        await api.CreateDatatableAsync(" Loan Purpose ", "m_loan", true,
            [new NewColumn("Purpose", "Dropdown", null, true, "LoanPurpose"), new NewColumn("Notes", "String", 200, false, "ignored")]);
        // The key, marital and employer columns are picked by their position in the reply.
        var (key, marital, employer) = (table.Columns[0], table.Columns[1], table.Columns[2]);
        // The marital change is marked for dropping. The employer change renames it and sets
        // mandatory false. One new Phone column is added.
        await api.UpdateDatatableAsync(table.Name, table.AppTable, "Person",
            [new ColumnChange(marital, "Marital Status", false, true), new ColumnChange(employer, "Employer Name", false, false)],
            [new NewColumn("Phone", "String", 20, false)]);
        // Deletion uses the registered table name.
        await api.DeleteDatatableAsync(table.Name);

        // MultiRow is false for this table.
        Assert.Equal(("client_kyc", "m_client", false), (table.Name, table.AppTable, table.MultiRow));
        // The primary-key column is flagged as a system column.
        Assert.True(key.System);
        // A code-lookup column keeps its code and values.
        Assert.Equal((true, "MaritalStatus", "Single"), (marital.Nullable, marital.Code, marital.Values.Single().Name));
        // A required string column reads as not nullable with length 100.
        Assert.Equal((false, 100), (employer.Nullable, employer.Length));
        // Each created column sends only the fields its type uses.
        AssertBody("""
            {"datatableName":"Loan Purpose","apptableName":"m_loan","multiRow":true,"columns":[
              {"name":"Purpose","type":"Dropdown","mandatory":true,"code":"LoanPurpose"},
              {"name":"Notes","type":"String","mandatory":false,"length":200}]}
            """, ledger.Request("POST", "datatables"));
        // The employer column goes from required to optional under its new name.
        AssertBody("""
            {"apptableName":"m_client","entitySubType":"Person","dropColumns":[{"name":"Marital Status"}],
             "changeColumns":[{"name":"Employer","mandatory":false,"newName":"Employer Name","length":100}],
             "addColumns":[{"name":"Phone","type":"String","mandatory":false,"length":20}]}
            """, ledger.Request("PUT", "datatables/client_kyc"));
        // The delete comes after the create and the update.
        Assert.Equal("DELETE datatables/client_kyc", Calls(ledger).Last());
    }

    // Role permissions, maker-checker setup, external events toggles
    [Fact]
    public async Task ARolesPermissionsAndTheMakerCheckerSwitchesSendOnlyWhatChanged()
    {
        // Role permissions carry selected flags, and the maker-checker list uses the same item
        // shape.
        var ledger = new FakeLedger()
            .On("GET", "roles", """[{"id":2,"name":"Teller","description":"Counter staff","disabled":false}]""")
            .On("GET", "roles/2/permissions", """
                {"id":2,"name":"Teller","permissionUsageData":[
                  {"grouping":"portfolio","code":"CREATE_CLIENT","entityName":"CLIENT","actionName":"CREATE","selected":true},
                  {"grouping":"portfolio","code":"DELETE_CLIENT","entityName":"CLIENT","actionName":"DELETE","selected":false}]}
                """)
            .On("PUT", "roles/2/permissions", """{"resourceId":2}""")
            .On("GET", "permissions?makerCheckerable=true", """
                [{"grouping":"loan_management","code":"APPROVE_LOAN","entityName":"LOAN","actionName":"APPROVE","selected":false}]
                """)
            .On("PUT", "permissions?makerCheckerable=true", """{"changes":{}}""");
        // The role list, permission load and maker-checker save all go through this session.
        var api = await ledger.SignedInAsync();

        // The role comes from the Roles catalog, and its id scopes the permission load.
        var role = (await api.CatalogAsync(SystemForms.Roles)).Single();
        // Loading the role's permissions fetches roles/2/permissions.
        var items = await TogglesApi.RolePermissions.Load(api, role.Id);
        // Changes keeps only the flags that differ from the loaded items: CREATE_CLIENT is already
        // true and UNKNOWN is not listed, so only DELETE_CLIENT is kept.
        var changes = TogglesApi.Changes(items,
            new Dictionary<string, bool> { ["CREATE_CLIENT"] = true, ["DELETE_CLIENT"] = true, ["UNKNOWN"] = true });
        // The save sends the changes under permissions.
        await TogglesApi.RolePermissions.Save(api, role.Id, changes);
        // MakerChecker is not scoped, so the scope argument is null.
        var tasks = await TogglesApi.MakerChecker.Load(api, null);
        // The maker-checker switches go to permissions with makerCheckerable=true.
        await TogglesApi.MakerChecker.Save(api, null, new Dictionary<string, bool> { ["APPROVE_LOAN"] = true });

        // RolePermissions is scoped to a role.
        Assert.True(TogglesApi.RolePermissions.Scoped);
        // Labels come from the codes, such as Create Client, and groups are title-cased from the
        // grouping.
        Assert.Equal([new ToggleItem("CREATE_CLIENT", "Create Client", "Portfolio", true),
                      new ToggleItem("DELETE_CLIENT", "Delete Client", "Portfolio", false)], items);
        // Only the changed flag is sent.
        AssertBody("""{"permissions":{"DELETE_CLIENT":true}}""", ledger.Request("PUT", "roles/2/permissions"));
        // A grouping made of two words joined by an underscore reads as two capitalised words.
        Assert.Equal(new ToggleItem("APPROVE_LOAN", "Approve Loan", "Loan Management", false), tasks.Single());
        // The maker-checker save sends the passed dictionary as given.
        AssertBody("""{"permissions":{"APPROVE_LOAN":true}}""", ledger.Request("PUT", "permissions?makerCheckerable=true"));
    }

    // External services settings (SMTP email, SMS gateway, Amazon S3, push notifications)
    [Fact]
    public async Task AnExternalServicesSettingsAreReadAsTextMaskedWhenSecretAndPutBack()
    {
        // The SMTP settings include a number and a null to test reading them as text.
        var ledger = new FakeLedger()
            .On("GET", "externalservice/SMTP", """
                [{"name":"username","value":"mailer"},{"name":"password","value":"s3cret"},{"name":"host","value":"smtp.example.test"},
                 {"name":"port","value":587},{"name":"useTLS","value":null}]
                """)
            .On("PUT", "externalservice/SMTP", """{"changes":{}}""");
        // The settings read and save both go through this session.
        var api = await ledger.SignedInAsync();
        // The first service entry is SMTP with its title.
        var (service, title) = ProductExtrasApi.Services[0];

        // The settings are read as a list of name and value pairs.
        var settings = await api.ExternalServiceAsync(service);
        // Only the password value is replaced, and every other setting keeps its read value.
        var edited = settings.ToDictionary(s => s.Name, s => s.Name == "password" ? "n3w" : s.Value);
        // The whole map is sent back, not just the changes.
        await api.SaveExternalServiceAsync(service, edited);

        // The service key and its title come from the static list.
        Assert.Equal(("SMTP", "Email (SMTP)"), (service, title));
        // The number 587 reads as "587" and null reads as an empty string.
        Assert.Equal([("username", "mailer"), ("password", "s3cret"), ("host", "smtp.example.test"), ("port", "587"), ("useTLS", "")], settings);
        // IsSecret flags only the password among these names.
        Assert.Equal(["password"], settings.Select(s => s.Name).Where(ProductExtrasApi.IsSecret));
        // Every value goes back as a string, including the empty one.
        AssertBody("""{"username":"mailer","password":"n3w","host":"smtp.example.test","port":"587","useTLS":""}""",
            ledger.Request("PUT", "externalservice/SMTP"));
    }

    // Message templates: create, edit, delete
    [Fact]
    public async Task MessageTemplatesAreListedEditedWithTheirMappersCreatedAndDeleted()
    {
        // The message template's mappers come with their order, key and value.
        var ledger = new FakeLedger()
            .On("GET", "templates", """
                [{"id":2,"name":"Arrears Notice","entity":"loan","type":"SMS","text":"Dear {{clientName}}",
                  "mappers":[{"mapperorder":0,"mapperkey":"loan","mappervalue":"loans/{{loanId}}?associations=all&tenantIdentifier=default"},
                             {"mapperorder":1,"mapperkey":"office","mappervalue":"offices/1"}]}]
                """)
            .On("PUT", "templates/2", """{"resourceId":2}""")
            .On("POST", "templates", """{"resourceId":3}""")
            .On("DELETE", "templates/2", """{"resourceId":2}""");
        // The list, update, create and delete requests all go through this session.
        var api = await ledger.SignedInAsync();

        // The single template is parsed along with its mappers.
        var t = (await api.TemplatesAsync()).Single();
        // The name is trimmed. EntityId and TypeId turn names into the numbers sent, and the first
        // mapper is replaced while the rest are kept.
        await api.UpdateTemplateAsync(t.Id, SystemExtrasApi.TemplateBody(" Arrears Notice ", SystemExtrasApi.EntityId(t.Entity),
            SystemExtrasApi.TypeId(t.Type), t.Text, [new(0, "loan", "loans/{{loanId}}"), .. t.Mappers.Skip(1)]));
        // DefaultMapper builds the client mapper with the session's tenant.
        await api.CreateTemplateAsync(SystemExtrasApi.TemplateBody("Welcome", 0, 1, "Hello {{clientName}}",
            [SystemExtrasApi.DefaultMapper(0, api.Session!.Tenant)]));
        // The template is deleted by its id.
        await api.DeleteTemplateAsync(t.Id);

        // Entity and type stay text, and there are two mappers.
        Assert.Equal(("loan", "SMS", 2), (t.Entity, t.Type, t.Mappers.Count));
        // The second mapper keeps its order, key and value.
        Assert.Equal(new TemplateMapper(1, "office", "offices/1"), t.Mappers[1]);
        // The mapper keys go out renamed with a "mappers" prefix.
        AssertBody("""
            {"name":"Arrears Notice","entity":1,"type":2,"text":"Dear {{clientName}}","mappers":[
              {"mappersorder":0,"mapperskey":"loan","mappersvalue":"loans/{{loanId}}"},
              {"mappersorder":1,"mapperskey":"office","mappersvalue":"offices/1"}]}
            """, ledger.Request("PUT", "templates/2"));
        // The new template's default mapper carries the tenant.
        AssertBody("""
            {"name":"Welcome","entity":0,"type":1,"text":"Hello {{clientName}}","mappers":[
              {"mappersorder":0,"mapperskey":"client","mappersvalue":"clients/{{clientId}}?tenantIdentifier=default"}]}
            """, ledger.Request("POST", "templates"));
        // The delete is the last request made.
        Assert.Equal("DELETE templates/2", Calls(ledger).Last());
    }

    // Entity-to-entity mapping (e.g. office↔loan product)
    [Fact]
    public async Task EntityMappingsOfAKnownTypeAreListedAddedChangedAndDeleted()
    {
        // The mapping list includes an unknown kind, which is filtered out.
        var ledger = new FakeLedger()
            .On("GET", "entitytoentitymapping", """
                [{"id":1,"mappingTypes":"office_access_to_loan_products"},{"id":7,"mappingTypes":"role_access_to_savings_products"},
                 {"id":9,"mappingTypes":"something_else"}]
                """)
            .On("GET", "offices", """[{"id":2,"name":"Gulu"}]""")
            .On("GET", "loanproducts", """{"totalFilteredRecords":1,"pageItems":[{"id":5,"name":"Boda Loan"}]}""")
            .On("GET", "entitytoentitymapping/1/0/0", """
                [{"mapId":11,"relationId":1,"fromId":2,"fromEntity":"Gulu","toId":5,"toEntity":"Boda Loan",
                  "startDate":[2025,1,1],"endDate":null}]
                """)
            .On("POST", "entitytoentitymapping/1", """{"resourceId":12}""")
            .On("PUT", "entitytoentitymapping/11", """{"resourceId":11}""")
            .On("DELETE", "entitytoentitymapping/11", """{"resourceId":11}""");
        // The type list, sides and mapping requests all go through this session.
        var api = await ledger.SignedInAsync();

        // Only the two known kinds come back as types.
        var types = await api.MappingTypesAsync();
        var t = types[0];
        // Each side's options are read from its path.
        var from = await api.MappingSideAsync(t.FromPath);
        // The loan products side reads its paged reply.
        var to = await api.MappingSideAsync(t.ToPath);
        // Mappings are read for a type with 0 and 0 as the filters.
        var mappings = await api.EntityMappingsAsync(t.Id, 0, 0);
        // A null end date is left out of the POST.
        await api.CreateEntityMappingAsync(t.Id, 2, 5, new DateTime(2025, 4, 1), null);
        // An update sends both dates.
        await api.UpdateEntityMappingAsync(mappings[0].MapId, 2, 5, new DateTime(2025, 1, 1), new DateTime(2025, 12, 31));
        // The mapping is deleted by map id.
        await api.DeleteEntityMappingAsync(mappings[0].MapId);

        // Only the known kinds are offered, each under the ledger's own id.
        Assert.Equal([(1L, "Offices Loan Products"), (7L, "Roles Savings Products")], types.Select(x => (x.Id, x.Label)));
        // The from side is the office list.
        Assert.Equal([new Option(2, "Gulu")], from);
        // The to side is read from pageItems.
        Assert.Equal([new Option(5, "Boda Loan")], to);
        // A null endDate stays null.
        Assert.Equal(new EntityMapping(11, 2, 5, "Gulu", "Boda Loan", new DateTime(2025, 1, 1), null), mappings.Single());
        // The POST adds dateFormat and locale.
        AssertBody("""{"fromId":2,"toId":5,"dateFormat":"yyyy-MM-dd","locale":"en","startDate":"2025-04-01"}""",
            ledger.Request("POST", "entitytoentitymapping/1"));
        // The PUT carries both dates as yyyy-MM-dd.
        AssertBody("""{"fromId":2,"toId":5,"dateFormat":"yyyy-MM-dd","locale":"en","startDate":"2025-01-01","endDate":"2025-12-31"}""",
            ledger.Request("PUT", "entitytoentitymapping/11"));
        // The delete is the last request made.
        Assert.Equal("DELETE entitytoentitymapping/11", Calls(ledger).Last());
    }

    // --- rules and branches -------------------------------------------------------------------

    [Fact]
    public async Task ExternalEventSwitchesAreSavedUnderTheKeyTheLedgerReads()
    {
        // External events are listed under externalEventConfiguration.
        var ledger = new FakeLedger()
            .On("GET", "externalevents/configuration", """
                {"externalEventConfiguration":[{"type":"ClientCreateBusinessEvent","enabled":false},
                                               {"type":"LoanApprovedBusinessEvent","enabled":true}]}
                """)
            .On("PUT", "externalevents/configuration", """{"changes":{}}""");
        // The event load and save both go through this session.
        var api = await ledger.SignedInAsync();
        // ExternalEvents is one of the toggle definitions in TogglesApi.
        var events = TogglesApi.ExternalEvents;

        // The scope is null because external events are not per entity.
        var items = await events.Load(api, null);
        // Changes drops the flag that is already true.
        await events.Save(api, null, TogglesApi.Changes(items,
            new Dictionary<string, bool> { ["ClientCreateBusinessEvent"] = true, ["LoanApprovedBusinessEvent"] = true }));

        // Labels drop the event suffix, and groups come from the first word.
        Assert.Equal([new ToggleItem("ClientCreateBusinessEvent", "Client Create", "Client", false),
                      new ToggleItem("LoanApprovedBusinessEvent", "Loan Approved", "Loan", true)], items);
        // The ledger lists them under externalEventConfiguration but takes changes under externalEventConfigurations.
        AssertBody("""{"externalEventConfigurations":{"ClientCreateBusinessEvent":true}}""",
            ledger.Request("PUT", "externalevents/configuration"));
    }

    /// <summary>
    /// A 403 reply surfaces as an ApiException.
    /// </summary>
    [Fact]
    public async Task ARefusedDeleteSurfacesTheLedgersMessage()
    {
        // The refusal body carries the message at its top level.
        var ledger = new FakeLedger().On("DELETE", "datatables/client_kyc",
            """{"httpStatusCode":"403","defaultUserMessage":"User has no authority to: DELETE_DATATABLE"}""", HttpStatusCode.Forbidden);
        // The session is signed in before the delete is attempted.
        var api = await ledger.SignedInAsync();

        // DeleteDatatableAsync throws the ApiException.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.DeleteDatatableAsync("client_kyc"));

        // The status and the message come from the reply.
        Assert.Equal((403, "User has no authority to: DELETE_DATATABLE"), (error.Status, error.Message));
    }

    /// <summary>
    /// These are pure hook checks with no ledger.
    /// </summary>
    [Fact]
    public void HooksNeedANameTheirTemplatesRequiredFieldsAndAnEvent()
    {
        // Secret is optional, so it gives no required message.
        var web = new HookTemplate("Web", [("Payload URL", false), ("Content Type", false), ("Secret", true)]);

        // A blank name, blank required fields and no events each give a message, in that order.
        Assert.Equal(["Display Name is required.", "Payload URL is required.", "Content Type is required.", "Add at least one event."],
            HooksApi.Validate(web, " ", new Dictionary<string, string> { ["Payload URL"] = "  " }, []));
        // Blank values are left out of the body; the rest go trimmed.
        Assert.Equal(new Dictionary<string, object?> { ["Payload URL"] = "https://hooks.example.test" },
            HooksApi.Body("Web", "x", true, new Dictionary<string, string> { ["Payload URL"] = " https://hooks.example.test ", ["Secret"] = " " }, [])["config"]);
    }

    /// <summary>
    /// These are pure survey checks with no ledger.
    /// </summary>
    [Fact]
    public void SurveysNeedAKeyANameATwoLetterCountryAndWholeNumberAnswers()
    {
        // A local helper builds a question with the given answers.
        SurveyQuestion Question(string key, params SurveyResponse[] answers) => new(key, "Text", "", answers);

        // A padded negative value and a padded country pass.
        Assert.Empty(SurveysApi.Validate("k", "n", " ug ", [Question("q1", new SurveyResponse("Yes", " -25 "))]));
        // A three-letter country, a blank question key and a 3.5 answer each fail.
        Assert.Equal([
            "Key is required.", "Name is required.", "Country Code is two letters, such as UG.",
            "Every question needs a key and text.",
            "Every answer needs text and a whole-number value of up to four digits.",
        ], SurveysApi.Validate(" ", "", "UGA", [Question(" ", new SurveyResponse("Yes", "1")), Question("q2", new SurveyResponse("No", "3.5"))]));
        // A question without answers fails the answer rule.
        Assert.Contains("Every answer needs text and a whole-number value of up to four digits.",
            SurveysApi.Validate("k", "n", "UG", [Question("q1")]));
    }

    /// <summary>
    /// These are pure data table checks with no ledger.
    /// </summary>
    [Fact]
    public void DataTablesNeedSimpleNamesSizedTextAndCodedDropdowns()
    {
        // A name that starts with a digit, a blank column, a text length of 0 and a dropdown
        // without a code each fail.
        Assert.Equal([
            "Use letters, numbers, spaces and underscores, starting with a letter.",
            "Every column needs a name.", "Text columns need a length.", "Dropdown columns need a code.",
        ], DatatablesApi.ValidateTable("1kyc", [new NewColumn(" ", "String", 0, false), new NewColumn("Kind", "Dropdown", null, false)]));
        // A blank table name and no columns each fail.
        Assert.Equal(["Data Table Name is required.", "Add at least one column."], DatatablesApi.ValidateTable(" ", []));

        // The column is a nullable string with no values.
        var column = new DatatableColumn("Employer", "STRING", true, false, []);
        // Editing needs no new column, but every kept column a name.
        Assert.Empty(DatatablesApi.ValidateUpdate([new ColumnChange(column, "Employer", false, false)], []));
        // A kept column with a blank name fails.
        Assert.Equal(["Every column needs a name."], DatatablesApi.ValidateUpdate([new ColumnChange(column, " ", true, false)], []));
        // A dropped column needs no name.
        Assert.Empty(DatatablesApi.ValidateUpdate([new ColumnChange(column, " ", true, true)], []));
        // An untouched column is left out of the edit altogether.
        Assert.Equal(new Dictionary<string, object> { ["apptableName"] = "m_loan" },
            DatatablesApi.UpdateBody("m_loan", "", [new ColumnChange(column, "Employer ", false, false)], []));
    }

    /// <summary>
    /// These are pure mapping checks with no ledger.
    /// </summary>
    [Fact]
    public void MappingsNeedBothSidesAndAnEndNotBeforeTheStart()
    {
        // Both sides missing and an end one day before the start give three messages.
        Assert.Equal(["Office is required.", "Loan Products is required.", "End Date cannot be before Start Date."],
            EntityMappingsApi.Validate(null, null, new DateTime(2025, 2, 1), new DateTime(2025, 1, 31), "Office", "Loan Products"));
        // A same-day end is accepted even though its time is earlier, so only dates are compared.
        Assert.Empty(EntityMappingsApi.Validate(2, 5, new DateTime(2025, 2, 1, 18, 0, 0), new DateTime(2025, 2, 1), "Office", "Loan Products"));
        // A null start leaves startDate out of the body.
        Assert.False(EntityMappingsApi.Body(2, 5, null, null).ContainsKey("startDate"));
    }

    /// <summary>
    /// These are pure lookups in SystemExtrasApi.
    /// </summary>
    [Fact]
    public void TemplatesMapTheirEntityAndTypeNamesToTheLedgersNumbers()
    {
        // Entity names are matched without regard to case: "LOAN" gives 1, and both "client" and
        // "group" give 0.
        Assert.Equal([1L, 0L, 0L], new[] { "LOAN", "client", "group" }.Select(SystemExtrasApi.EntityId));
        // Both spellings of email give 1, "sms" gives 2, and "Document" gives 0.
        Assert.Equal([1L, 1L, 2L, 0L], new[] { "Email", "E-MAIL", "sms", "Document" }.Select(SystemExtrasApi.TypeId));
        // The loan mapper carries associations=all and the tenant given.
        Assert.Equal("loans/{{loanId}}?associations=all&tenantIdentifier=t1", SystemExtrasApi.DefaultMapper(1, "t1").Value);
    }
}
