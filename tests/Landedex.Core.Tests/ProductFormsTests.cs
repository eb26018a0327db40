/*
 * Exercises the metadata-driven forms end to end. Each async test registers the ledger's answers
 * by method and path and signs in. It loads a form by spec, with a null id for a create or a
 * record id for an edit, then changes values and saves. Finally it checks the values loaded, the
 * calls made in order and the JSON body sent. LoadFormAsync hands back the template beside the
 * FormValues, and Choices and Codes read a field's pick list from that template. Validate and
 * Payload work on FormValues alone and send nothing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Landedex.Core.Tests;

/// <summary>
/// The metadata-driven forms: what a create or an edit loads, what Validate rejects, what the
/// body holds and where it is sent, through the loan product, holiday and user forms.
/// </summary>
public class ProductFormsTests
{
    /// <summary>
    /// Every loan test reads the same spec, so its field list and rules are shared across them.
    /// </summary>
    static readonly FormSpec Loan = LoanProductForm.Spec;

    /// <summary>
    /// Single throws on a missing or repeated key, so a renamed field fails the test at once rather
    /// than checking the wrong field.
    /// </summary>
    static FieldSpec Field(FormSpec spec, string key) => spec.Fields.Single(f => f.Key == key);

    /// <summary>
    /// The comparison is between parsed JSON trees, so key order and spacing in the expected text
    /// do not matter, but every key and value must match. A number such as 90 must not arrive as a
    /// string. The sent body is the failure message, so a mismatch shows what actually went out.
    /// </summary>
    static void AssertBody(string expected, SentRequest sent) =>
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expected), JsonNode.Parse(sent.Body)), sent.Body);

    /// <summary>A complete loan product as the desktop's controls give it (whole numbers as decimals).</summary>
    static void FillLoan(FormValues v)
    {
        // The name is padded and the description is only spaces so the saved body can show
        // trimming and the dropping of blank text.
        v["name"] = "  Boda Loan  "; v["shortName"] = "BODA"; v["description"] = "   ";
        // Counts and amounts are decimals because number boxes give decimals. The saved body
        // expects 12m to go out as 12 and 1_000_000m as 1000000.
        v["principal"] = 1_000_000m; v["numberOfRepayments"] = 12m; v["interestRatePerPeriod"] = 2.5m;
        // Choice fields hold long ids, the same type as the Option ids in the pick lists.
        v["interestRateFrequencyType"] = 2L; v["repaymentEvery"] = 1m; v["repaymentFrequencyType"] = 2L;
        v["amortizationType"] = 1L; v["interestType"] = 0L; v["interestCalculationPeriodType"] = 1L;
        // These two choices keep their string code rather than an id, and the body sends the text
        // as it stands.
        v["transactionProcessingStrategyCode"] = "mifos-standard-strategy"; v["loanScheduleType"] = "CUMULATIVE";
        // Charges are a list of ids here; the saved body turns each id into an object, so 5
        // becomes {"id":5}.
        v["daysInYearType"] = 1L; v["daysInMonthType"] = 1L; v["charges"] = new List<long> { 5 };
        // The CRB pair belongs to the product's qualifications rather than the product itself, and
        // the save sends it in a separate request.
        v["crbCheck"] = "REQUIRED"; v["crbValidDays"] = 90m;
    }

    [Fact]
    public void ValidateChecksRequiredLengthAndSignOfShownFieldsOnly()
    {
        // Reading an empty record gives the create-time values, which FillLoan then overwrites
        // field by field.
        var v = ProductForms.Read(Loan, JsonDocument.Parse("{}").RootElement);
        FillLoan(v);
        // Rule 1 hides every (required) account mapping; multiDisburseLoan off hides maxTrancheCount.
        Assert.Empty(ProductForms.Validate(Loan, v));

        // Each change breaks one rule. The name is blank after trimming. " BODAS " trims to five
        // characters against a limit of four. The principal is negative. Turning on
        // multiDisburseLoan shows maxTrancheCount, which is unset and so required.
        v["name"] = " "; v["shortName"] = " BODAS "; v["principal"] = -5m; v["multiDisburseLoan"] = true;
        // With crbCheck at REQUIRED the day count shows, so clearing it adds its own error.
        v["crbValidDays"] = null;
        // The list is compared in order: one message per failing field, each naming the field's
        // label.
        Assert.Equal([
            "Product Name is required.",
            "Short Name can be at most 4 characters.",
            "Default Principal cannot be negative.",
            "Maximum Tranche Count is required.",
            "CRB Check Valid For (Days) is required.",
        ], ProductForms.Validate(Loan, v));

        // Under cash accounting the mappings show and are required; the accrual-only ones stay hidden.
        v["crbCheck"] = "OPTIONAL"; v["accountingRule"] = 2L;
        // Rule 2 is cash accounting in the template's options, which is what brings the account
        // mappings into view.
        var errors = ProductForms.Validate(Loan, v);
        // Fund source shows under cash accounting and is unset, so it is reported.
        Assert.Contains("Fund Source is required.", errors);
        // Interest receivable is an accrual-only mapping, so it stays hidden and is not checked at
        // all.
        Assert.DoesNotContain("Interest Receivable is required.", errors);
        // With crbCheck now OPTIONAL the day count is hidden again, so its empty value no longer
        // counts.
        Assert.DoesNotContain("CRB Check Valid For (Days) is required.", errors);
    }

    [Fact]
    public async Task CreatingALoanProductLoadsItsTemplatePostsTheProductThenItsCrbRule()
    {
        // A create needs three answers: the template to load from, the product POST that yields id
        // 7, and the qualifications PUT on that id.
        var ledger = new FakeLedger()
            .On("GET", "loanproducts/template", """
                {"currencyOptions":[{"code":"UGX"},{"code":"USD"}],
                 "chargeOptions":[{"id":5,"name":"Processing Fee"}],
                 "accountingRuleOptions":[{"id":1,"value":"NONE"},{"id":2,"value":"CASH BASED"}],
                 "accountingMappingOptions":{"assetAccountOptions":[{"id":11,"name":"Cash","glCode":"1100"}]}}
                """)
            .On("POST", "loanproducts", """{"resourceId":7}""")
            .On("PUT", "loanproducts/7/qualifications", """{"resourceId":7}""");
        // Each test starts from a signed-in api over its own ledger, so calls from other tests
        // never show up in Calls.
        var api = await ledger.SignedInAsync();

        // A null id is a create: only the template is fetched, and no record is read.
        var (template, v) = await api.LoadFormAsync(Loan, null);

        // Values the user has not set come from defaults; UGX is the first of the two currency
        // codes the template offers.
        Assert.Equal("UGX", v["currencyCode"]);
        Assert.Equal(0L, v["digitsAfterDecimal"]);
        Assert.Equal(1L, v["accountingRule"]);
        Assert.Equal("OPTIONAL", v["crbCheck"]);
        // The day count loads as a long (30L), while the user's number box later hands back a
        // decimal; the saved body sends both as a plain JSON number.
        Assert.Equal(30L, v["crbValidDays"]);
        Assert.False((bool)v["multiDisburseLoan"]!);
        // Multi-select fields start as an empty list rather than null, so the page can add ids to
        // it directly.
        Assert.Empty((List<long>)v["charges"]!);
        Assert.Null(v["name"]);
        // Account choices combine GL code and name, so id 11 with glCode 1100 and name Cash reads
        // "1100 - Cash".
        Assert.Equal([new Option(11, "1100 - Cash")], ProductForms.Choices(template, Field(Loan, "fundSourceAccountId")));
        Assert.Equal([new Option(5, "Processing Fee")], ProductForms.Choices(template, Field(Loan, "charges")));
        // The template has no CRB options, so these three codes come from the field's own spec.
        Assert.Equal(["OFF", "OPTIONAL", "REQUIRED"], ProductForms.Codes(template, Field(Loan, "crbCheck")));

        FillLoan(v);
        // With no id the save posts a new product and returns the resourceId from the answer, here
        // 7.
        var id = await api.SaveFormAsync(Loan, v, null);

        Assert.Equal(7, id);
        // The qualifications PUT uses the id the POST returned, so it can only come after the
        // POST.
        Assert.Equal(["GET loanproducts/template", "POST loanproducts", "PUT loanproducts/7/qualifications"],
            ledger.Calls.Select(c => $"{c.Method} {c.Path}"));
        // Trimmed name, no blank description, no unset choices, charges as objects, no CRB keys.
        AssertBody("""
            {"locale":"en","name":"Boda Loan","shortName":"BODA","includeInBorrowerCycle":false,
             "currencyCode":"UGX","digitsAfterDecimal":0,"inMultiplesOf":1,
             "principal":1000000,"numberOfRepayments":12,"interestRatePerPeriod":2.5,
             "interestRateFrequencyType":2,"repaymentEvery":1,"repaymentFrequencyType":2,
             "amortizationType":1,"interestType":0,"interestCalculationPeriodType":1,
             "transactionProcessingStrategyCode":"mifos-standard-strategy","loanScheduleType":"CUMULATIVE",
             "daysInYearType":1,"daysInMonthType":1,
             "accountMovesOutOfNPAOnlyOnArrearsCompletion":false,"canDefineInstallmentAmount":false,
             "allowVariableInstallments":false,"isInterestRecalculationEnabled":false,"canUseForTopup":false,
             "multiDisburseLoan":false,"charges":[{"id":5}],"accountingRule":1}
            """, ledger.Request("POST", "loanproducts"));
        // The day count came from the number box as a decimal.
        AssertBody("""{"crbCheck":"REQUIRED","crbValidDays":90}""",
            ledger.Request("PUT", "loanproducts/7/qualifications"));
    }

    [Fact]
    public async Task EditingALoanProductReadsTheRecordAndItsCrbRuleAndPutsBoth()
    {
        // An edit reads the record with template=true. The record nests its values: currency as an
        // object, choices as {id, value}, the schedule type with a code, and the GL accounts under
        // accountingMappings.
        var ledger = new FakeLedger()
            .On("GET", "loanproducts/7?template=true", """
                {"id":7,"name":"Boda Loan","shortName":"BODA",
                 "currency":{"code":"USD","decimalPlaces":2,"inMultiplesOf":100},
                 "principal":1500000.50,"numberOfRepayments":12,
                 "interestRateFrequencyType":{"id":2,"value":"Per month"},
                 "loanScheduleType":{"id":1,"code":"CUMULATIVE","value":"Cumulative"},
                 "delinquencyBucket":{"id":3,"name":"Standard"},
                 "charges":[{"id":5,"name":"Processing Fee"}],
                 "accountingRule":{"id":3,"value":"ACCRUAL PERIODIC"},
                 "accountingMappings":{"fundSourceAccount":{"id":11,"glCode":"1100"},
                                       "receivableInterestAccount":{"id":14,"glCode":"1400"}}}
                """)
            .On("GET", "loanproducts/7/qualifications", """{"crbCheck":"REQUIRED","crbValidDays":14}""")
            .On("PUT", "loanproducts/7", """{"resourceId":7}""")
            .On("PUT", "loanproducts/7/qualifications", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // With an id the load reads the record and then its qualifications, and it fetches no
        // separate template.
        var (_, v) = await api.LoadFormAsync(Loan, 7);

        // The currency code and decimal places are taken out of the nested currency object.
        Assert.Equal("USD", v["currencyCode"]);
        Assert.Equal(2L, v["digitsAfterDecimal"]);
        // The principal keeps its fraction as a decimal, 1500000.50 becoming 1_500_000.50m.
        Assert.Equal(1_500_000.50m, v["principal"]);
        // Choice objects reduce to their id, so {"id":2,"value":"Per month"} becomes 2L.
        Assert.Equal(2L, v["interestRateFrequencyType"]);
        // The schedule type is kept as its code, CUMULATIVE, not its id 1, matching how FillLoan
        // sets it.
        Assert.Equal("CUMULATIVE", v["loanScheduleType"]);
        // The nested delinquencyBucket object fills the delinquencyBucketId field with its id, 3.
        Assert.Equal(3L, v["delinquencyBucketId"]);
        Assert.Equal([5L], (List<long>)v["charges"]!);
        // Mapped accounts are read from accountingMappings by their id, so fundSourceAccount gives
        // 11 and receivableInterestAccount gives 14.
        Assert.Equal(11L, v["fundSourceAccountId"]);
        Assert.Equal(14L, v["receivableInterestAccountId"]);
        Assert.Equal("REQUIRED", v["crbCheck"]);
        // The CRB values come from the second read, not the product record.
        Assert.Equal(14L, v["crbValidDays"]);

        v["name"] = "Boda Loan 2";
        // An edit returns the id it was given and sends PUTs instead of a POST.
        Assert.Equal(7, await api.SaveFormAsync(Loan, v, 7));

        Assert.Equal(["GET loanproducts/7?template=true", "GET loanproducts/7/qualifications",
                      "PUT loanproducts/7", "PUT loanproducts/7/qualifications"],
            ledger.Calls.Select(c => $"{c.Method} {c.Path}"));
        // Only a few keys are checked here, so the body is parsed and looked up key by key rather
        // than compared whole.
        var body = JsonNode.Parse(ledger.Request("PUT", "loanproducts/7").Body)!.AsObject();
        Assert.Equal("Boda Loan 2", (string?)body["name"]);
        // Both mapped accounts loaded from the record go back out under their Id-suffixed field
        // names.
        Assert.Equal(11L, (long?)body["fundSourceAccountId"]);
        Assert.Equal(14L, (long?)body["receivableInterestAccountId"]);
        // The CRB keys travel only in the qualifications request. loanPortfolioAccountId was never
        // in the record's mappings, so it stays unset and is left out.
        Assert.False(body.ContainsKey("crbCheck") || body.ContainsKey("crbValidDays") || body.ContainsKey("loanPortfolioAccountId"));
        AssertBody("""{"crbCheck":"REQUIRED","crbValidDays":14}""",
            ledger.Request("PUT", "loanproducts/7/qualifications"));
    }

    [Fact]
    public async Task CreatingAHolidaySendsDatesWithTheirFormatAndOnlyShownFields()
    {
        // The holiday spec comes from a different form group but runs through the same load and
        // save path.
        var holiday = MoreForms.Holiday;
        // The template answer is a bare array, and offices are a separate list, so loading a
        // create makes two reads.
        var ledger = new FakeLedger()
            // A bare array answer stands under "options".
            .On("GET", "holidays/template", """[{"id":1,"value":"Next repayment date"},{"id":2,"value":"Specified date"}]""")
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":5,"name":"Kampala"}]""")
            .On("POST", "holidays", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // Loading reads the template and then the offices list, in that order.
        var (template, v) = await api.LoadFormAsync(holiday, null);

        Assert.Equal(DateTime.Today, v["fromDate"]);      // a required date the record lacks
        // The bare array from the template is read as the field's option list.
        Assert.Equal([new Option(1, "Next repayment date"), new Option(2, "Specified date")],
            ProductForms.Choices(template, Field(holiday, "reschedulingType")));
        // Office choices come from the second read, using each office's id and name.
        Assert.Equal([new Option(1, "Head Office"), new Option(5, "Kampala")],
            ProductForms.Choices(template, Field(holiday, "offices")));

        // Dates are set as DateTime values; the body sends them as yyyy-MM-dd text.
        v["name"] = "Heroes Day"; v["fromDate"] = new DateTime(2024, 6, 9); v["toDate"] = new DateTime(2024, 6, 9);
        // Offices are ids here, and the body wraps each one as {"officeId": id}.
        v["reschedulingType"] = 1L; v["offices"] = new List<long> { 1, 5 };
        // The new holiday's id is the resourceId the POST answered with.
        Assert.Equal(4, await api.SaveFormAsync(holiday, v, null));

        // Both template reads happen at load time, so the save adds only the POST.
        Assert.Equal(["GET holidays/template", "GET offices", "POST holidays"], ledger.Calls.Select(c => $"{c.Method} {c.Path}"));
        // repaymentsRescheduledTo is hidden unless rescheduling to a specified date (2).
        AssertBody("""
            {"locale":"en","name":"Heroes Day","fromDate":"2024-06-09","dateFormat":"yyyy-MM-dd","toDate":"2024-06-09",
             "reschedulingType":1,"offices":[{"officeId":1},{"officeId":5}]}
            """, ledger.Request("POST", "holidays"));
        // Choosing rescheduling type 2 shows the repaymentsRescheduledTo date.
        v["reschedulingType"] = 2L;
        // Payload builds the body without sending it. The newly shown date was never set, so it
        // holds today's date, formatted yyyy-MM-dd.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), ProductForms.Payload(holiday, v)["repaymentsRescheduledTo"]);
    }

    [Fact]
    public async Task EditingAUserSendsItsRolesAsBareIds()
    {
        // The user form is checked for how it sends a multi-select as plain ids.
        var user = SystemForms.User;
        // The record lists the roles the user holds apart from the roles still free to pick.
        var ledger = new FakeLedger()
            .On("GET", "users/3?template=true", """
                {"id":3,"firstname":"Ann","lastname":"Okello","email":"ann@example.test","officeId":1,
                 "allowedOffices":[{"id":1,"name":"Head Office"}],
                 "availableRoles":[{"id":2,"name":"Teller"}],"selectedRoles":[{"id":1,"name":"Admin"}],
                 "passwordNeverExpires":true}
                """)
            .On("PUT", "users/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // Loading user 3 reads the record with template=true and makes no other call.
        var (template, v) = await api.LoadFormAsync(user, 3);

        // The roles value holds only the ids from selectedRoles, here 1.
        Assert.Equal([1L], (List<long>)v["roles"]!);
        Assert.Equal(1L, v["officeId"]);
        // The role choices cover both lists, the available roles before the selected ones, so
        // Teller (2) comes before Admin (1).
        Assert.Equal([new Option(2, "Teller"), new Option(1, "Admin")], ProductForms.Choices(template, Field(user, "roles")));

        // Adding role 2 to the held role 1 is the only change before saving.
        v["roles"] = new List<long> { 1, 2 };
        Assert.Equal(3, await api.SaveFormAsync(user, v, 3));

        // An edit of a user is a single PUT on the user's own path.
        Assert.Equal(["GET users/3?template=true", "PUT users/3"], ledger.Calls.Select(c => $"{c.Method} {c.Path}"));
        // No locale on a form that does not ask for one; the unset phone number is left out.
        AssertBody("""
            {"firstname":"Ann","lastname":"Okello","email":"ann@example.test","officeId":1,"roles":[1,2],
             "passwordNeverExpires":true}
            """, ledger.Request("PUT", "users/3"));
    }
}
