/*
 * Drives the Clients module's API helpers against a FakeLedger that serves a canned answer for
 * each method and path registered with On. Every async test signs in with SignedInAsync and calls
 * the helpers in the order a screen would. It then checks three things: the values mapped into
 * options, rows and RecordCards; the exact sequence of requests, read through Calls; and the JSON
 * or multipart bodies, read through Request and AssertBody. The remaining tests call pure helpers
 * such as Validate, Body, Title and ParseAmount directly, to fix their messages, key order and
 * edge cases.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// The Clients module: the list and its export, creating, viewing and editing a client, the
/// client's tabs and commands, and the accounts, applications and records opened from a client.
/// </summary>
public class ClientJobsTests
{
    /// <summary>A card's title, badges, id and its fields as "Label: Value".</summary>
    static void AssertCard(RecordCard card, string title, string[] badges, long id, params string[] fields)
    {
        // The tuple comparison reports title and id together when either one differs.
        Assert.Equal((title, id), (card.Title, card.Id));
        Assert.Equal(badges, card.Badges);
        // Fields are rendered as "Key: Value" in order, so a missing, extra or reordered field
        // fails the test.
        Assert.Equal(fields, card.Fields.Select(f => $"{f.Key}: {f.Value}"));
    }

    /// <summary>
    /// Column order of the Clients Search report; the Report rows below give their values in this
    /// order.
    /// </summary>
    static readonly string[] ClientColumns =
        ["client_id", "customer_no", "client_name", "id_no", "mobile_no", "status", "office_name", "submitted_date"];

    /// <summary>
    /// The padded search text shows up trimmed as "Jane Doe" in FiltersQuery, next to office 3,
    /// status 300 and the two dates.
    /// </summary>
    static readonly ClientFilters Filters = new(3, 300, " Jane Doe ", "2024-01-01", "2024-06-30");

    /// <summary>
    /// The query these Filters must produce; paging parameters are appended after it.
    /// </summary>
    const string FiltersQuery = "R_officeId=3&R_status=300&R_search=Jane Doe&R_fromDate=2024-01-01&R_toDate=2024-06-30";

    /// <summary>
    /// Four templates: two active client forms, one inactive client form and one active loan form,
    /// so step and Forms-page filtering have entries to drop.
    /// </summary>
    const string Templates = """
        [{"id":3,"formType":"crb_consent","name":"CRB Consent","entityType":"client","active":true,"steps":["client.crbcheck"]},
         {"id":4,"formType":"ussd_terms","name":"USSD Terms","entityType":"client","active":true,"steps":["client.channels"]},
         {"id":5,"formType":"old_consent","name":"Old Consent","entityType":"client","active":false,"steps":["client.crbcheck"]},
         {"id":6,"formType":"loan_contract","name":"Loan Contract","entityType":"loan","active":true,"steps":["loan.disburse"]}]
        """;

    /// <summary>
    /// Latin1 keeps one byte per character; a tiny PDF with one page object, which SignedChecks
    /// later reports as opening with 1 page.
    /// </summary>
    static readonly byte[] Pdf = Encoding.Latin1.GetBytes("%PDF-1.4\n1 0 obj << /Type /Page >> endobj\n%%EOF\n");

    // Search, filter and page clients
    [Fact]
    public async Task TheClientListOffersTheOfficesAndPagesTheFilteredReportWithItsCount()
    {
        // Page index 1 with page size 25 must request offset 25, while the count report is asked
        // for 5000 rows from offset 0.
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":3,"name":"Gulu"}]""")
            .On("GET", $"runreports/Clients Search?{FiltersQuery}&R_maxResults=25&R_offsetRows=25", Report(ClientColumns,
                [7, "000000007", "Jane Doe Akello", "CM900", "256772000007", "Active", "Gulu", "2024-01-05"],
                [8, "000000008", "Jane Doe Auma", null, "0772000008", "Active", "Gulu", new[] { 2024, 2, 1 }]))
            .On("GET", $"runreports/Clients Search Count?{FiltersQuery}&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [27]));
        // Every helper below takes this signed-in api rather than the raw ledger.
        var api = await ledger.SignedInAsync();

        var offices = await ClientsApi.OfficesAsync(api);
        // One page costs two report calls: the page itself and its total count.
        var page = await ClientsApi.SearchAsync(api, Filters, 1, 25);

        // Offices come back as Option(id, name) in the ledger's order.
        Assert.Equal([new Option(1, "Head Office"), new Option(3, "Gulu")], offices);
        // The two rows show the mapping: 256-prefixed mobiles become "+256 " plus the rest, local
        // 0-numbers stay as they are, a null ID becomes "", and both a date string and a [y,m,d]
        // array show as d MMM yyyy.
        Assert.Equal([
            new ClientRow(7, "000000007", "Jane Doe Akello", "CM900", "+256 772000007", "Active", "Gulu", "5 Jan 2024"),
            new ClientRow(8, "000000008", "Jane Doe Auma", "", "0772000008", "Active", "Gulu", "1 Feb 2024"),
        ], page.Rows);
        // The total is total_count from the count report (27), not the two rows on this page.
        Assert.Equal(27, page.Total);
    }

    [Fact]
    public async Task AnEmptyClientReportReadsAsNoRowsAndARefusedOneCarriesTheLedgersMessage()
    {
        // Default ClientFilters send -1 for office and status and empty text for the rest; {0}
        // takes the page size or the count's 5000.
        const string query = "R_officeId=-1&R_status=-1&R_search=&R_fromDate=&R_toDate=&R_maxResults={0}&R_offsetRows=0";
        var ledger = new FakeLedger()
            .On("GET", "runreports/Clients Search?" + string.Format(query, 50), Report(ClientColumns))
            .On("GET", "runreports/Clients Search Count?" + string.Format(query, 5000), Report(["total_count"]));
        var api = await ledger.SignedInAsync();

        // Page 0 of size 50 gives offset 0.
        var page = await ClientsApi.SearchAsync(api, new ClientFilters(), 0, 50);
        Assert.Empty(page.Rows);
        // A count report with no rows reads as a total of 0, not as an error.
        Assert.Equal(0, page.Total);

        // The later On answer for the same path is the one served from here on, this time with a
        // 403.
        ledger.On("GET", "runreports/Clients Search Count?" + string.Format(query, 5000),
            """{"errors":[{"defaultUserMessage":"Report Clients Search Count is not allowed."}]}""", HttpStatusCode.Forbidden);
        // A refused count report fails the whole search, even though the page request itself
        // succeeds.
        var error = await Assert.ThrowsAsync<ApiException>(() => ClientsApi.SearchAsync(api, new ClientFilters(), 0, 50));
        // ApiException carries the HTTP status and the first error's defaultUserMessage.
        Assert.Equal((403, "Report Clients Search Count is not allowed."), (error.Status, error.Message));
    }

    // Export the client list to PDF/Excel
    [Fact]
    public async Task ExportingTheListDownloadsTheSameFilteredReportAsAFile()
    {
        // Export puts its exportPDF or exportExcel flag before the filters and asks for 5000 rows
        // from offset 0, whatever page is on screen.
        var ledger = new FakeLedger()
            .On("GET", $"runreports/Clients Search?exportPDF=true&{FiltersQuery}&R_maxResults=5000&R_offsetRows=0", "%PDF-1.4 list")
            .On("GET", $"runreports/Clients Search?exportExcel=true&{FiltersQuery}&R_maxResults=5000&R_offsetRows=0", "PK sheet");
        var api = await ledger.SignedInAsync();

        // True asks for PDF and false for Excel.
        var pdf = await ClientsApi.ExportAsync(api, Filters, true);
        var excel = await ClientsApi.ExportAsync(api, Filters, false);

        // The response bytes come back untouched.
        Assert.Equal("%PDF-1.4 list"u8.ToArray(), pdf);
        Assert.Equal("PK sheet"u8.ToArray(), excel);
        // Exactly two calls: exports do not run the count report.
        Assert.Equal(2, ledger.Calls.Count());
    }

    // Create a client
    [Fact]
    public async Task CreatingAClientLoadsTheTemplateAndAdminUnitsThenPostsTheClientWithItsKin()
    {
        // The client template has no allowedDocumentTypes, which is why the identifiers template
        // is fetched as well.
        var ledger = new FakeLedger()
            .On("GET", "clients/template", """
                {"officeOptions":[{"id":1,"name":"Head Office"}],"staffOptions":[{"id":4,"displayName":"Okot, Peter"}],
                 "genderOptions":[{"id":10,"name":"Female"}],
                 "sourceOfIncomeOptions":[{"id":20,"name":"Business"},{"id":21,"name":"Other"}],
                 "maritalStatusOptions":[{"id":30,"name":"Single"}],"clientNonPersonMainBusinessLineOptions":[],
                 "familyMemberOptions":{"relationshipIdOptions":[{"id":40,"name":"Sister"}],"genderIdOptions":[{"id":10,"name":"Female"}]}}
                """)
            .On("GET", "clients/0/identifiers/template", """{"allowedDocumentTypes":[{"id":50,"name":"National ID"}]}""")
            .On("GET", "administrativeunits/levels", """[{"level":2,"label":"District"},{"level":1,"label":"Region"}]""")
            .On("GET", "administrativeunits?level=1", """[{"id":100,"name":"Northern"}]""")
            .On("GET", "administrativeunits?parentId=100", """[{"id":101,"name":"Gulu"}]""")
            .On("POST", "clients", """{"officeId":1,"clientId":77,"resourceId":77}""");
        var api = await ledger.SignedInAsync();

        // ClientTemplateAsync merges the identifiers template's document types into the options it
        // returns.
        var template = await CreateClientApi.ClientTemplateAsync(api);
        var levels = await CreateClientApi.AdministrativeLevelsAsync(api);
        // Levels come back sorted ascending, so levels[0] is level 1 even though the ledger listed
        // it second; top-level units are asked for by level.
        var regions = await CreateClientApi.AdministrativeUnitsAsync(api, null, levels[0].Level);
        // With a parent id the request names only parentId=100; the level argument does not appear
        // in the path.
        var districts = await CreateClientApi.AdministrativeUnitsAsync(api, regions[0].Id, 0);

        // Staff options take their label from displayName.
        Assert.Equal([new Option(4, "Okot, Peter")], template.Staff);
        Assert.Equal([new Option(20, "Business"), new Option(21, "Other")], template.SourcesOfIncome);
        // The document types come from clients/0/identifiers/template, the only source that lists
        // them here.
        Assert.Equal([new Option(50, "National ID")], template.DocumentTypes);
        // Kin relationships come from familyMemberOptions.relationshipIdOptions.
        Assert.Equal([new Option(40, "Sister")], template.KinRelationships);
        // The template lists no professions, which gives an empty list rather than null.
        Assert.Empty(template.KinProfessions);
        Assert.Equal([new AdministrativeLevel(1, "Region"), new AdministrativeLevel(2, "District")], levels);
        Assert.Equal([new Option(101, "Gulu")], districts);

        // A kin with names, age 30, relationship 40 and gender 10 is valid; the empty strings are
        // left unset.
        var kin = new NewKin("Mary", "", "Akello", "", 30, false, 40, 10, null, null, "", "", "");
        Assert.Empty(CreateClientApi.ValidateKin(kin));
        // The padded address, ID number and income text are trimmed in the body; IncomeIsOther
        // adds sourceOfIncomeOther, and the empty email and middle name leave their keys out.
        var client = new NewClient(1, "Akello", "Jane", "", "1990-04-07", 10, 4, "256772000007", "", 21, 30,
            " Plot 4, Gulu Road ", "2024-06-05", 50, " CM900 ", IncomeIsOther: true, IncomeOther: " Farming ",
            AdministrativeUnitId: districts[0].Id, Kin: [kin]);
        Assert.Empty(CreateClientApi.Validate(client));
        // Returns the new client's id, 77, from the POST answer.
        Assert.Equal(77, await CreateClientApi.CreateClientAsync(api, client, "ext-1"));

        // Requests come in call order: the template, the identifiers template, the levels, then
        // the units, and last the POST.
        Assert.Equal(["GET clients/template", "GET clients/0/identifiers/template", "GET administrativeunits/levels",
            "GET administrativeunits?level=1", "GET administrativeunits?parentId=100", "POST clients"], Calls(ledger));
        // A person is posted as legalFormId 1, inactive and not staff, with one identifier built
        // from the document type and key. Each family member carries its own dateFormat and
        // locale, and empty kin fields are left out.
        AssertBody("""
            {"officeId":1,"legalFormId":1,"isStaff":false,"active":false,"dateOfBirth":"1990-04-07",
             "mobileNo":"256772000007","sourceOfIncomeId":21,"addressFreeText":"Plot 4, Gulu Road",
             "submittedOnDate":"2024-06-05","externalId":"ext-1","dateFormat":"yyyy-MM-dd","locale":"en",
             "identifiers":[{"documentTypeId":50,"documentKey":"CM900"}],
             "lastname":"Akello","firstname":"Jane","maritalStatusId":30,"genderId":10,
             "familyMembers":[{"firstName":"Mary","lastName":"Akello","age":30,"isDependent":false,"relationshipId":40,
                               "genderId":10,"dateFormat":"yyyy-MM-dd","locale":"en"}],
             "sourceOfIncomeOther":"Farming","administrativeUnitId":101,"staffId":4}
            """, ledger.Request("POST", "clients"));
    }

    [Fact]
    public void ValidateNamesEachMissingOrMalformedFieldOfAPersonAnEntityAndAKin()
    {
        // Blank office, surname and marital status, a given name starting with a digit, a short
        // 256 number, "jane@", blank dates and ID, and Other income with nothing specified.
        var person = new NewClient(null, " ", "1Jane", "", "", null, null, "2567720000", "jane@", null, null,
            "", "", null, " ", IncomeIsOther: true, MaritalIsOther: false);
        // Validate returns field label to message, one entry per failing field.
        Assert.Equal(new Dictionary<string, string>
        {
            ["Office"] = "Office is required", ["Surname"] = "Surname is required",
            ["Given Name"] = "Given Name must start with a letter", ["Marital Status"] = "Marital Status is required",
            ["Date of Birth"] = "Date of Birth is required", ["Mobile Number"] = "Enter a valid mobile number",
            ["Email Address"] = "Enter a valid email address", ["Source of Income"] = "Source of Income is required",
            ["Specify Source of Income"] = "Specify Source of Income is required", ["Address Line"] = "Address Line is required",
            ["Submitted On"] = "Submitted On is required", ["Document Type"] = "Document Type is required",
            ["ID Number"] = "ID Number is required",
        }, CreateClientApi.Validate(person));

        // An entity needs its name, not a person's names or marital status; a local number is refused.
        var entity = new NewClient(1, "", "", "", "2010-01-01", null, null, "0772000007", "", 20, null, "Plot 4",
            "2024-06-05", 50, "REG-1", LegalFormId: 2, BusinessLineIsOther: true);
        // With LegalFormId 2 the person's names and marital status are not asked for, but Name is;
        // BusinessLineIsOther asks for the line to be specified; the local 0772 number is refused.
        Assert.Equal(["Name", "Specify Main Business Line", "Mobile Number"], CreateClientApi.Validate(entity).Keys);

        // ValidateKin returns plain messages in field order; "mary" without an @ is refused as an
        // email.
        Assert.Equal(["Given Name is required", "Surname is required", "Age is required", "Relationship is required",
                "Gender is required", "Enter a valid email address"],
            CreateClientApi.ValidateKin(new NewKin(" ", "", "", "", null, false, null, null, null, null, "", "mary", "")));
    }

    [Fact]
    public async Task AnEntityIsPostedUnderItsFullNameWithItsBusinessDetails()
    {
        // This template carries allowedDocumentTypes itself, unlike the one in the create test
        // above.
        var ledger = new FakeLedger()
            .On("GET", "clients/template", """{"allowedDocumentTypes":[{"id":52,"name":"Certificate"}]}""")
            .On("POST", "clients", """{"resourceId":78}""");
        var api = await ledger.SignedInAsync();

        // A template that has its own document types asks for no more.
        Assert.Equal([new Option(52, "Certificate")], (await CreateClientApi.ClientTemplateAsync(api)).DocumentTypes);
        // A second legal form: the name is in FullName, and the incorporation number and business
        // line go into the non-person details.
        var entity = new NewClient(1, "", "", "", "2010-01-01", null, null, "256772000009", "info@gulu.example", 20, null,
            "Plot 4", "2024-06-05", 52, "REG-1", LegalFormId: 2, FullName: " Gulu Traders ", IncorpNumber: " 80020 ",
            BusinessLineId: 60);
        Assert.Equal(78, await CreateClientApi.CreateClientAsync(api, entity, "ext-2"));

        // Only two calls: the identifiers template is not fetched when the client template already
        // has document types.
        Assert.Equal(["GET clients/template", "POST clients"], Calls(ledger));
        // An entity sends the trimmed fullname and no person names, gender or marital status;
        // clientNonPersonDetails carries its own dateFormat and locale; a non-empty email is sent
        // as emailAddress.
        AssertBody("""
            {"officeId":1,"legalFormId":2,"isStaff":false,"active":false,"dateOfBirth":"2010-01-01",
             "mobileNo":"256772000009","sourceOfIncomeId":20,"addressFreeText":"Plot 4","submittedOnDate":"2024-06-05",
             "externalId":"ext-2","dateFormat":"yyyy-MM-dd","locale":"en",
             "identifiers":[{"documentTypeId":52,"documentKey":"REG-1"}],"fullname":"Gulu Traders",
             "clientNonPersonDetails":{"dateFormat":"yyyy-MM-dd","locale":"en","incorpNumber":"80020","mainBusinessLineId":60},
             "emailAddress":"info@gulu.example"}
            """, ledger.Request("POST", "clients"));
    }

    // View a client (header and tabs)
    [Fact]
    public async Task ViewingAClientReadsTheHeaderPhotoSaccoFlagAndItsTabs()
    {
        // Each tab has its own route; the header, KYC card and status all come from the single
        // clients/7 record.
        var ledger = new FakeLedger()
            .On("GET", "clients/7", """
                {"id":7,"accountNo":"000000007","status":{"id":300,"code":"clientStatusType.active","value":"Active"},
                 "displayName":"Jane Akello","officeName":"Head Office","staffId":4,"staffName":"Okot, Peter",
                 "activationDate":[2024,1,6],"mobileNo":"256772000007","emailAddress":"jane@example.test",
                 "firstname":"Jane","lastname":"Akello","gender":{"id":10,"name":"Female"},"dateOfBirth":[1990,4,7],
                 "clientProfile":{"maritalStatus":"Other","maritalStatusOther":"Cohabiting","sourceOfIncome":"Business",
                                  "addressFreeText":"Plot 4, Gulu Road"}}
                """)
            .On("GET", "clients/7/images?maxHeight=150", "data:image/png;base64,iVBORw0KGgo=")
            .On("GET", "sacco/features", """{"enabled":true}""")
            .On("GET", "client/7/addresses", """[{"addressType":"Home","addressLine1":"Plot 4","city":"Gulu","countryName":"Uganda"}]""")
            .On("GET", "clients/7/familymembers", """
                [{"id":1,"firstName":"Mary","lastName":"Akello","relationship":"Sister","gender":"Female","age":30,
                  "isDependent":true,"mobileNumber":"256772000008"}]
                """)
            .On("GET", "sacco/members/7", """
                {"memberNo":"M-007","status":"PENDING_APPROVAL","appliedOn":[2024,1,5],"sharesHeld":12,"minimumShares":20,
                 "entranceFee":20000}
                """);
        var api = await ledger.SignedInAsync();

        // The header reads the clients/7 record.
        var header = await ClientsApi.ClientAsync(api, 7);
        // The height is passed as maxHeight in the query.
        var photo = await ClientOps.PhotoAsync(api, 7, 150);
        // Reads sacco/features, whose enabled is true here.
        var sacco = await ClientServices.SaccoEnabledAsync(api);
        // The KYC card is built from the clients/7 record, including its clientProfile.
        var kyc = await ClientOps.KycAsync(api, 7);
        var addresses = await ClientOps.AddressesAsync(api, 7);
        var kin = await ClientRecords.NextOfKinAsync(api, 7);
        var member = await ClientServices.MembershipAsync(api, 7);

        // activationDate [2024,1,6] shows as "6 Jan 2024"; status is the status value; staffId
        // comes last.
        Assert.Equal(new ClientDetails(7, "Jane Akello", "Active", "000000007", "Head Office", "Okot, Peter", "6 Jan 2024",
            "256772000007", "jane@example.test", 4), header);
        // The data-URL answer is returned as the base64 payload after the comma, decoded to bytes.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, photo);
        Assert.True(sacco);
        // Marital status Other shows the maritalStatusOther text in parentheses; the 256 mobile
        // gets the "+256 " form; the date of birth array is formatted.
        AssertCard(kyc.Single(), "KYC Details", [], 0, "Surname: Akello", "Given Name: Jane", "Gender: Female",
            "Date Of Birth: 7 Apr 1990", "Mobile No: +256 772000007", "Marital Status: Other (Cohabiting)",
            "Source of Income: Business", "Address Line: Plot 4, Gulu Road");
        AssertCard(addresses.Single(), "Home", [], 0, "Address Line: Plot 4", "City: Gulu", "Country: Uganda");
        // The relationship becomes a badge, and isDependent true adds "Dependent"; the card id is
        // the family member's id.
        AssertCard(kin.Single(), "Mary Akello", ["Sister", "Dependent"], 1,
            "Mobile Number: +256 772000008", "Gender: Female", "Age: 30");
        // PENDING_APPROVAL shows as "Pending Approval"; shares show held / minimumShares; the
        // entrance fee gets thousands separators.
        AssertCard(member.Single(), "Membership", ["Pending Approval"], 0,
            "Member No.: M-007", "Applied On: 5 Jan 2024", "Shares Held / Required: 12 / 20", "Entrance Fee (UGX): 20,000");
    }

    [Fact]
    public async Task AClientWithoutPhotoOrMembershipShowsNeitherAndTheSaccoTabsHide()
    {
        // enabled is the string "yes" rather than a JSON boolean.
        var ledger = new FakeLedger()
            .On("GET", "sacco/features", """{"enabled":"yes"}""")
            .On("GET", "sacco/members/7", """{"memberNo":"M-007"}""")
            .On("GET", "clients/7", """{"id":7,"displayName":"Jane Akello","status":{"value":"Pending"},"staffId":0}""");
        var api = await ledger.SignedInAsync();

        // The ledger answers 404 for a client with no photo.
        Assert.Null(await ClientOps.PhotoAsync(api, 7));
        // Only a JSON true counts as enabled; "yes" reads as false.
        Assert.False(await ClientServices.SaccoEnabledAsync(api));
        // A member record holding only memberNo yields no membership card.
        Assert.Empty(await ClientServices.MembershipAsync(api, 7));
        var header = await ClientsApi.ClientAsync(api, 7);
        // Missing fields map as follows: accountNo becomes "", office and staff names stay null,
        // dates and contacts are null, and staffId 0 is read as no staff (null).
        Assert.Equal(new ClientDetails(7, "Jane Akello", "Pending", "", null!, null!, null, null, null), header);
        // No route is registered for client 8, so the fake answers 404 "Not found." and
        // ClientAsync throws.
        var error = await Assert.ThrowsAsync<ApiException>(() => ClientsApi.ClientAsync(api, 8));
        Assert.Equal((404, "Not found."), (error.Status, error.Message));
    }

    [Fact]
    public async Task TheDataTablesTabListsTheClientsTablesAndEachEntryWithReadableValues()
    {
        // One client table whose columns cover the kinds the entries must render: primary key,
        // code lookup, date and boolean.
        var ledger = new FakeLedger()
            .On("GET", "datatables?apptable=m_client", """
                [{"applicationTableName":"m_client","registeredTableName":"client_business",
                  "columnHeaderData":[{"columnName":"client_id","columnDisplayType":"INTEGER","isColumnPrimaryKey":true},
                                      {"columnName":"Sector","columnDisplayType":"CODELOOKUP","isColumnNullable":false,
                                       "columnValues":[{"id":1,"value":"Retail"},{"id":2,"value":"Farming"}]},
                                      {"columnName":"Started","columnDisplayType":"DATE"},
                                      {"columnName":"Registered","columnDisplayType":"BOOLEAN"}]}]
                """)
            .On("GET", "datatables/client_business/7?genericResultSet=true", """
                {"columnHeaders":[{"columnName":"client_id"},{"columnName":"Sector"},{"columnName":"Started"},{"columnName":"Registered"}],
                 "data":[{"row":[7,2,[2019,3,1],true]}]}
                """)
            .On("POST", "datatables/client_business/7?genericResultSet=true", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // Tables are asked for by apptable m_client; Single also checks that exactly one came
        // back.
        var table = (await DatatablesApi.DatatablesAsync(api, "m_client")).Single();
        var entries = await DatatablesApi.EntriesAsync(api, table, 7);
        // Values go in typed: the lookup as its long id, the date as DateTime, the flag as bool.
        await DatatablesApi.AddEntryAsync(api, table, 7, new Dictionary<string, object?>
            { ["Sector"] = 1L, ["Started"] = new DateTime(2020, 5, 1), ["Registered"] = false });

        // This table is single-row (MultiRow false).
        Assert.Equal(("client_business", false), (table.Name, table.MultiRow));
        // Per column (System, Nullable): the primary key is system; Sector is marked non-nullable;
        // columns without the flag count as nullable.
        Assert.Equal([(true, true), (false, false), (false, true), (false, true)], table.Columns.Select(c => (c.System, c.Nullable)));
        // Labels come from DatatablesApi.Label, so their wording is not fixed here. Lookup value 2
        // reads as Farming, the date array as "1 Mar 2019" and true as Yes, and the primary key
        // column is not shown.
        AssertCard(entries.Single(), DatatablesApi.Label("client_business"), [], 0,
            $"{DatatablesApi.Label("Sector")}: Farming", $"{DatatablesApi.Label("Started")}: 1 Mar 2019",
            $"{DatatablesApi.Label("Registered")}: Yes");
        // The body leads with locale and dateFormat, then the values, with the DateTime written as
        // yyyy-MM-dd.
        AssertBody("""{"locale":"en","dateFormat":"yyyy-MM-dd","Sector":1,"Started":"2020-05-01","Registered":false}""",
            ledger.Request("POST", "datatables/client_business/7?genericResultSet=true"));
    }

    // Edit client details
    [Fact]
    public async Task EditingAClientLoadsTemplateAndRecordTogetherThenPutsTheChanges()
    {
        var ledger = new FakeLedger()
            .On("GET", "clients/template", """
                {"staffOptions":[{"id":4,"displayName":"Okot, Peter"}],"maritalStatusOptions":[{"id":30,"name":"Single"},{"id":31,"name":"Married"}],
                 "allowedDocumentTypes":[{"id":50,"name":"National ID"}]}
                """)
            .On("GET", "clients/7?template=true&staffInSelectedOfficeOnly=true", """
                {"id":7,"displayName":"Jane Akello","legalForm":{"id":1,"value":"PERSON"},"firstname":"Jane","middlename":"N.",
                 "lastname":"Akello","dateOfBirth":[1990,4,7],"gender":{"id":10,"name":"Female"},"staffId":4,
                 "mobileNo":"256772000007","emailAddress":"jane@example.test","timeline":{"submittedOnDate":[2024,1,5]},
                 "clientProfile":{"sourceOfIncomeId":20,"maritalStatusId":30,"addressFreeText":"Plot 4, Gulu Road"}}
                """)
            .On("PUT", "clients/7", """{"clientId":7,"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // Both requests start before either is awaited, the way the edit screen loads them side by
        // side.
        var template = CreateClientApi.ClientTemplateAsync(api);
        var client = EditClientApi.ClientForEditAsync(api, 7);
        await Task.WhenAll(template, client);
        // Awaiting tasks that WhenAll already completed just reads their results.
        var (options, current) = (await template, await client);

        // The record is flattened: legalForm.id becomes 1, dateOfBirth is written yyyy-MM-dd,
        // submittedOn comes from timeline.submittedOnDate, profile ids are copied, and absent text
        // becomes "".
        Assert.Equal(new ClientForEdit(7, "Jane Akello", 1, "Akello", "Jane", "N.", "", "1990-04-07", 10, 4,
            "256772000007", "jane@example.test", 20, "", 30, "", "Plot 4, Gulu Road", "2024-01-05"), current);
        Assert.Equal([new Option(30, "Single"), new Option(31, "Married")], options.MaritalStatuses);

        // Only these three fields change; the PUT still sends the full set.
        var updated = current with { OtherNames = "", MobileNo = "256772000009", MaritalStatusId = 31 };
        Assert.Empty(EditClientApi.Validate(updated, false, false));
        await EditClientApi.UpdateClientAsync(api, updated);

        // The update sends middlename even when empty and an empty clientNonPersonDetails for a
        // person; it sends no externalId, officeId or active flag.
        AssertBody("""
            {"legalFormId":1,"mobileNo":"256772000009","emailAddress":"jane@example.test","addressFreeText":"Plot 4, Gulu Road",
             "dateFormat":"yyyy-MM-dd","locale":"en","clientNonPersonDetails":{},"dateOfBirth":"1990-04-07",
             "submittedOnDate":"2024-01-05","staffId":4,"sourceOfIncomeId":20,"lastname":"Akello","firstname":"Jane",
             "middlename":"","genderId":10,"maritalStatusId":31}
            """, ledger.Request("PUT", "clients/7"));
    }

    [Fact]
    public async Task AnEntityEditSendsItsBusinessDetailsAndKeepsTheCreateRules()
    {
        var ledger = new FakeLedger()
            .On("GET", "clients/9?template=true&staffInSelectedOfficeOnly=true", """
                {"id":9,"displayName":"Gulu Traders","legalForm":{"id":2,"value":"ENTITY"},"fullname":"Gulu Traders",
                 "mobileNo":"256772000009","clientNonPersonDetails":{"incorpNumber":"80020","mainBusinessLine":{"id":60,"name":"Retail"}}}
                """)
            .On("PUT", "clients/9", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // This record has no clientProfile or timeline.
        var entity = await EditClientApi.ClientForEditAsync(api, 9);
        // No profile section: blank income, marital status and address; no dates.
        Assert.Equal((2L, "80020", 60L, (long?)null, "", (string?)null),
            (entity.LegalFormId, entity.IncorpNumber, entity.BusinessLineId, entity.SourceOfIncomeId, entity.Address, entity.SubmittedOn));
        // The entity's missing date of birth, income and address fail as they do on create.
        Assert.Equal(["Date of Birth", "Source of Income", "Address Line"], EditClientApi.Validate(entity, false, false).Keys);
        // Once those are filled, a blank FullName and income 21 with the second flag true leave
        // just these two keys.
        Assert.Equal(["Name", "Specify Source of Income"],
            EditClientApi.Validate(entity with { FullName = " ", DateOfBirth = "2010-01-01", SourceOfIncomeId = 21,
                Address = "Plot 4" }, true, false).Keys);

        // The empty email and address are sent as "" in the update, and the null dates leave their
        // keys out.
        await EditClientApi.UpdateClientAsync(api, entity with { FullName = " Gulu Traders Ltd ", Email = "" });
        // An entity update sends the trimmed fullname and its business details, with their own
        // dateFormat and locale.
        AssertBody("""
            {"legalFormId":2,"mobileNo":"256772000009","emailAddress":"","addressFreeText":"","dateFormat":"yyyy-MM-dd",
             "locale":"en","fullname":"Gulu Traders Ltd",
             "clientNonPersonDetails":{"dateFormat":"yyyy-MM-dd","locale":"en","incorpNumber":"80020","mainBusinessLineId":60}}
            """, ledger.Request("PUT", "clients/9"));
    }

    // Activate, withdraw or reject a pending client; close an active one
    [Fact]
    public async Task ClosingAClientOffersTheReasonsThenPostsTheCommandAndReloadsTheHeader()
    {
        // The close reasons come from the client template's narrations when asked with
        // commandParam=close.
        var ledger = new FakeLedger()
            .On("GET", "clients/template?commandParam=close", """{"narrations":[{"id":60,"name":"Relocated"},{"id":61,"name":"Deceased"}]}""")
            .On("POST", "clients/7?command=close", """{"clientId":7,"resourceId":7}""")
            .On("GET", "clients/7", """{"id":7,"displayName":"Jane Akello","status":{"value":"Closed"}}""");
        var api = await ledger.SignedInAsync();

        // Reasons are Option(id, name) read from narrations.
        var reasons = await ClientOps.ReasonsAsync(api, "close");
        await ClientOps.CommandAsync(api, 7, "close", "2024-06-05", reasons[0].Id);
        var header = await ClientsApi.ClientAsync(api, 7);

        Assert.Equal([new Option(60, "Relocated"), new Option(61, "Deceased")], reasons);
        // The close command names its date and reason closureDate and closureReasonId.
        AssertBody("""{"dateFormat":"yyyy-MM-dd","locale":"en","closureDate":"2024-06-05","closureReasonId":60}""",
            ledger.Request("POST", "clients/7?command=close"));
        // Reading the header again shows the status the command produced.
        Assert.Equal("Closed", header.Status);
    }

    [Fact]
    public async Task EachClientCommandSendsItsOwnDateAndReasonKeys()
    {
        // The withdraw template is an empty object, with no narrations.
        var ledger = new FakeLedger()
            .On("GET", "clients/template?commandParam=withdraw", "{}")
            .On("POST", "clients/7?command=activate", "{}")
            .On("POST", "clients/7?command=reject", "{}")
            .On("POST", "clients/7?command=withdraw", "{}");
        var api = await ledger.SignedInAsync();

        // No narrations gives an empty list rather than an error.
        Assert.Empty(await ClientOps.ReasonsAsync(api, "withdraw"));
        // Activate takes no reason, and its body has no reason key.
        await ClientOps.CommandAsync(api, 7, "activate", "2024-06-05");
        await ClientOps.CommandAsync(api, 7, "reject", "2024-06-05");
        await ClientOps.CommandAsync(api, 7, "withdraw", "2024-06-05", 62);
        // An unknown command is refused before anything is sent.
        await Assert.ThrowsAsync<ArgumentException>(() => ClientOps.CommandAsync(api, 7, "transfer", "2024-06-05"));

        AssertBody("""{"dateFormat":"yyyy-MM-dd","locale":"en","activationDate":"2024-06-05"}""",
            ledger.Request("POST", "clients/7?command=activate"));
        // Reject without a reason still sends rejectionReasonId, as null.
        AssertBody("""{"dateFormat":"yyyy-MM-dd","locale":"en","rejectionDate":"2024-06-05","rejectionReasonId":null}""",
            ledger.Request("POST", "clients/7?command=reject"));
        AssertBody("""{"dateFormat":"yyyy-MM-dd","locale":"en","withdrawalDate":"2024-06-05","withdrawalReasonId":62}""",
            ledger.Request("POST", "clients/7?command=withdraw"));
        // Four calls: the template plus three commands; the refused transfer sent nothing.
        Assert.Equal(4, ledger.Calls.Count());
    }

    // Assign or unassign the field officer
    [Fact]
    public async Task AssigningOffersTheOfficesStaffAndUnassigningNamesTheOfficer()
    {
        // Staff options come from the client's own template, limited to staff in the client's
        // office.
        var ledger = new FakeLedger()
            .On("GET", "clients/7?template=true&staffInSelectedOfficeOnly=true",
                """{"id":7,"staffOptions":[{"id":4,"displayName":"Okot, Peter"},{"id":5,"displayName":"Auma, Grace"}]}""")
            .On("POST", "clients/7?command=assignStaff", """{"resourceId":7}""")
            .On("POST", "clients/7?command=unassignStaff", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        var staff = await ClientOps.StaffOptionsAsync(api, 7);
        // staff[1] is id 5, which is what both bodies carry.
        await ClientOps.AssignStaffAsync(api, 7, staff[1].Id);
        // Unassigning also names the officer's staffId.
        await ClientOps.UnassignStaffAsync(api, 7, staff[1].Id);

        Assert.Equal([new Option(4, "Okot, Peter"), new Option(5, "Auma, Grace")], staff);
        AssertBody("""{"staffId":5}""", ledger.Request("POST", "clients/7?command=assignStaff"));
        AssertBody("""{"staffId":5}""", ledger.Request("POST", "clients/7?command=unassignStaff"));
    }

    // Upload, capture or delete the photo; upload a signature
    [Fact]
    public async Task APhotoIsUploadedAsAPictureDeletedAndASignatureFiledAsADocument()
    {
        var ledger = new FakeLedger()
            .On("POST", "clients/7/images", """{"resourceId":7}""")
            .On("DELETE", "clients/7/images", """{"resourceId":7}""")
            .On("POST", "clients/7/documents", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();
        byte[] png = [0x89, 0x50, 0x4E, 0x47];

        // The picture's content type follows the file extension: .png is sent as image/png.
        await ClientOps.UploadPhotoAsync(api, 7, png, "jane.png");
        // .jpg is sent as image/jpeg.
        await ClientOps.UploadPhotoAsync(api, 7, png, "capture.jpg");
        await ClientOps.DeletePhotoAsync(api, 7);
        // The signature goes to documents, not images, with a form part whose value is
        // clientSignature.
        await ClientOps.UploadSignatureAsync(api, 7, png, "sign.png");

        Assert.Equal(["POST clients/7/images", "POST clients/7/images", "DELETE clients/7/images", "POST clients/7/documents"],
            Calls(ledger));
        // Picks the two image uploads in sending order.
        var uploads = ledger.Calls.Where(c => c.Path == "clients/7/images" && c.Method == "POST").ToList();
        Assert.Contains("filename=jane.png", uploads[0].Body);
        Assert.Contains("Content-Type: image/png", uploads[0].Body);
        Assert.Contains("Content-Type: image/jpeg", uploads[1].Body);
        var signature = ledger.Request("POST", "clients/7/documents").Body;
        // A multipart part value sits between the blank line after its headers and the next CRLF.
        Assert.Contains("\r\n\r\nclientSignature\r\n", signature);
        Assert.Contains("filename=sign.png", signature);
    }

    // Add, download or delete client documents
    [Fact]
    public async Task DocumentsAreListedUploadedDownloadedAndDeleted()
    {
        // The listing answer holds one document, id 3, with an empty description.
        var ledger = new FakeLedger()
            .On("GET", "clients/7/documents", """
                [{"id":3,"parentEntityType":"clients","parentEntityId":7,"name":"Land title","fileName":"title.pdf",
                  "size":1234,"type":"application/pdf","description":""}]
                """)
            .On("POST", "clients/7/documents", """{"resourceId":3}""")
            .On("GET", "clients/7/documents/3/attachment", "%PDF-1.4 title")
            .On("DELETE", "clients/7/documents/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // The padded name and empty description are sent as multipart fields, together with the
        // file.
        await ClientOps.UploadDocumentAsync(api, 7, " Land title ", "", Pdf, "title.pdf");
        var documents = await ClientRecords.DocumentsAsync(api, 7);
        var file = await ClientOps.DownloadDocumentAsync(api, 7, documents[0].Id);
        await ClientOps.DeleteDocumentAsync(api, 7, documents[0].Id);

        // The card title is the document name and its one field is the file name; the empty
        // description adds no field.
        AssertCard(documents.Single(), "Land title", [], 3, "File: title.pdf");
        Assert.Equal("%PDF-1.4 title"u8.ToArray(), file);
        // The name part is sent trimmed.
        Assert.Contains("\r\n\r\nLand title\r\n", ledger.Request("POST", "clients/7/documents").Body);
        Assert.Equal(["POST clients/7/documents", "GET clients/7/documents", "GET clients/7/documents/3/attachment",
            "DELETE clients/7/documents/3"], Calls(ledger));
    }

    // Add or delete an identity document
    [Fact]
    public async Task AnIdentityIsAddedFromTheTemplatesTypesListedAndDeleted()
    {
        // Identity types come from the client's identifiers template.
        var ledger = new FakeLedger()
            .On("GET", "clients/7/identifiers/template", """{"allowedDocumentTypes":[{"id":50,"name":"National ID"},{"id":51,"name":"Passport"}]}""")
            .On("POST", "clients/7/identifiers", """{"resourceId":2}""")
            .On("GET", "clients/7/identifiers", """
                [{"id":2,"clientId":7,"documentType":{"id":50,"name":"National ID"},"documentKey":"CM900",
                  "status":"clientIdentifierStatusType.active","description":"Issued 2015"}]
                """)
            .On("DELETE", "clients/7/identifiers/2", """{"resourceId":2}""");
        var api = await ledger.SignedInAsync();

        var types = await ClientOps.IdentityTypesAsync(api, 7);
        // The padded key is trimmed and the status is sent as "Active".
        await ClientOps.AddIdentityAsync(api, 7, types[0].Id, " CM900 ");
        var identities = await ClientRecords.IdentitiesAsync(api, 7);
        await ClientOps.DeleteIdentityAsync(api, 7, identities[0].Id);

        Assert.Equal([new Option(50, "National ID"), new Option(51, "Passport")], types);
        AssertBody("""{"documentTypeId":50,"documentKey":"CM900","status":"Active"}""", ledger.Request("POST", "clients/7/identifiers"));
        // The status code's last segment, active, becomes the badge "Active"; the document type
        // name is the title.
        AssertCard(identities.Single(), "National ID", ["Active"], 2, "ID Number: CM900", "Description: Issued 2015");
        Assert.Equal("DELETE clients/7/identifiers/2", Calls(ledger).Last());
    }

    // Add, edit or delete client notes
    [Fact]
    public async Task NotesAreAddedEditedListedAndDeleted()
    {
        // One note has createdOn as epoch milliseconds, the other as an ISO string.
        var ledger = new FakeLedger()
            .On("POST", "clients/7/notes", """{"resourceId":8}""")
            .On("GET", "clients/7/notes", """
                [{"id":8,"clientId":7,"note":"Visited the shop","createdByUsername":"ann","createdOn":1717581600000},
                 {"id":9,"note":"Called","createdOn":"2024-06-06T08:00:00"}]
                """)
            .On("PUT", "clients/7/notes/8", """{"resourceId":8}""")
            .On("DELETE", "clients/7/notes/9", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // The note is trimmed, newline included.
        await ClientOps.AddNoteAsync(api, 7, " Visited the shop\n");
        var notes = await ClientRecords.NotesAsync(api, 7);
        await ClientOps.EditNoteAsync(api, 7, notes[0].Id, "Visited the shop twice ");
        await ClientOps.DeleteNoteAsync(api, 7, notes[1].Id);

        AssertBody("""{"note":"Visited the shop"}""", ledger.Request("POST", "clients/7/notes"));
        // The millisecond timestamp reads as 5 Jun 2024; the creator's username becomes "Created
        // By".
        AssertCard(notes[0], "Visited the shop", [], 8, "Created By: ann", "Created On: 5 Jun 2024");
        // With no createdByUsername the card has no Created By field.
        AssertCard(notes[1], "Called", [], 9, "Created On: 6 Jun 2024");
        AssertBody("""{"note":"Visited the shop twice"}""", ledger.Request("PUT", "clients/7/notes/8"));
        Assert.Equal("DELETE clients/7/notes/9", Calls(ledger).Last());
    }

    // Edit the address (line + admin units)
    [Fact]
    public async Task EditingTheAddressReadsTheLineOffersTheUnitsAndPutsTheDeepestChoice()
    {
        var ledger = new FakeLedger()
            .On("GET", "clients/7", """{"id":7,"clientProfile":{"addressFreeText":"Plot 4, Gulu Road"}}""")
            .On("GET", "administrativeunits/levels", """[{"level":1,"label":"Region"},{"level":2,"label":"District"}]""")
            .On("GET", "administrativeunits?level=1", """[{"id":100,"name":"Northern"}]""")
            .On("GET", "administrativeunits?parentId=100", """[{"id":101,"name":"Gulu"}]""")
            .On("PUT", "clients/7", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // The current line is read from clientProfile.addressFreeText.
        var line = await ClientOps.AddressLineAsync(api, 7);
        var levels = await CreateClientApi.AdministrativeLevelsAsync(api);
        var regions = await CreateClientApi.AdministrativeUnitsAsync(api, null, levels[0].Level);
        var districts = await CreateClientApi.AdministrativeUnitsAsync(api, regions[0].Id, 0);
        // The line is trimmed, and the deepest chosen unit, district 101, is sent.
        await ClientOps.UpdateAddressAsync(api, 7, " Plot 9, Gulu Road", districts[0].Id);

        Assert.Equal("Plot 4, Gulu Road", line);
        AssertBody("""{"addressFreeText":"Plot 9, Gulu Road","administrativeUnitId":101}""", ledger.Request("PUT", "clients/7"));
        // With no unit chosen the stored one is left as it is.
        Assert.Equal(["addressFreeText"], ClientOps.AddressBody("Plot 9", null).Keys);
    }

    // Add, pay or waive client charges
    [Fact]
    public async Task AChargeIsAddedFromTheTemplatePaidByAPaymentTypeAndWaived()
    {
        // One option is marked dueDateNotRequired and the other is not; the charges list comes
        // back as a paged object.
        var ledger = new FakeLedger()
            .On("GET", "clients/7/charges/template", """
                {"chargeOptions":[{"id":3,"name":"Ledger Fee","amount":5000,"dueDateNotRequired":true},{"id":4,"name":"Card Fee","amount":10000}]}
                """)
            .On("POST", "clients/7/charges", """{"resourceId":12}""")
            .On("GET", "clients/7/charges", """
                {"totalFilteredRecords":1,"pageItems":[{"id":12,"name":"Card Fee","dueDate":[2024,6,30],"amount":10000,
                 "amountPaid":0,"amountWaived":0,"amountOutstanding":10000}]}
                """)
            .On("GET", "paymenttypes", """
                [{"id":1,"name":"Bank","isCashPayment":false},{"id":2,"name":"Cash","isCashPayment":true},
                 {"id":9,"name":"Write Off","isSystemDefined":true}]
                """)
            .On("POST", "clients/7/charges/12?command=paycharge", """{"resourceId":12}""")
            .On("POST", "clients/7/charges/12?command=waive", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();

        var options = await ClientCharges.ChargeOptionsAsync(api, 7);
        // options[1] is charge 4, posted with amount 10000 and a due date.
        await ClientCharges.AddChargeAsync(api, 7, options[1].Id, 10000, "2024-06-30");
        var charge = (await ClientServices.ChargesAsync(api, 7)).Single();
        // The outstanding amount is read back from the card text "10,000" through ParseAmount,
        // giving 10000.
        var outstanding = ClientCharges.ParseAmount(charge.Fields.First(f => f.Key == "Outstanding (UGX)").Value);
        var types = await ClientCharges.PaymentTypesAsync(api);
        // types[0] is Cash (id 2), because cash types come first.
        await ClientCharges.PayChargeAsync(api, 7, charge.Id, outstanding!.Value, "2024-06-05", types[0].Id);
        await ClientCharges.WaiveChargeAsync(api, 7, charge.Id);

        // The fourth ChargeOption value is the inverse of dueDateNotRequired: the fee with the
        // flag gets false and the one without it gets true.
        Assert.Equal([new ChargeOption(3, "Ledger Fee", 5000, false), new ChargeOption(4, "Card Fee", 10000, true)], options);
        AssertBody("""{"chargeId":4,"amount":10000,"locale":"en","dateFormat":"yyyy-MM-dd","dueDate":"2024-06-30"}""",
            ledger.Request("POST", "clients/7/charges"));
        AssertCard(charge, "Card Fee", [], 12, "Due As Of: 30 Jun 2024", "Due (UGX): 10,000", "Paid (UGX): 0",
            "Waived (UGX): 0", "Outstanding (UGX): 10,000");
        // Cash comes first, then Bank; the system-defined Write Off is dropped.
        Assert.Equal([new Option(2, "Cash"), new Option(1, "Bank")], types);
        // paymentTypeId is the Cash id chosen above.
        AssertBody("""{"amount":10000,"transactionDate":"2024-06-05","locale":"en","dateFormat":"yyyy-MM-dd","paymentTypeId":2}""",
            ledger.Request("POST", "clients/7/charges/12?command=paycharge"));
        // Waiving sends the client id and the charge id.
        AssertBody("""{"clientId":7,"clientChargeId":12}""", ledger.Request("POST", "clients/7/charges/12?command=waive"));
    }

    [Fact]
    public async Task AChargeWithoutADueDateOrPaymentTypeLeavesThemOutAndAmountsReadAsDigits()
    {
        var ledger = new FakeLedger()
            .On("POST", "clients/7/charges", """{"resourceId":13}""")
            .On("POST", "clients/7/charges/13?command=paycharge", """{"resourceId":13}""")
            .On("GET", "clients/7/charges", "[]");
        var api = await ledger.SignedInAsync();

        // A null due date leaves the dueDate key out.
        await ClientCharges.AddChargeAsync(api, 7, 3, 5000, null!);
        // A null payment type leaves the paymentTypeId key out.
        await ClientCharges.PayChargeAsync(api, 7, 13, 5000, "2024-06-05", null);

        AssertBody("""{"chargeId":3,"amount":5000,"locale":"en","dateFormat":"yyyy-MM-dd"}""", ledger.Request("POST", "clients/7/charges"));
        AssertBody("""{"amount":5000,"transactionDate":"2024-06-05","locale":"en","dateFormat":"yyyy-MM-dd"}""",
            ledger.Request("POST", "clients/7/charges/13?command=paycharge"));
        // A plain empty array, rather than a paged object, also reads as no charges.
        Assert.Empty(await ClientServices.ChargesAsync(api, 7));
        // ParseAmount keeps only the digits, so "1,250.50" gives 125050; text with no digits gives
        // null, and so does the sixteen-digit string.
        Assert.Equal([125050L, null, null], new[] { "1,250.50", "UGX", "1234567890123456" }.Select(ClientCharges.ParseAmount));
    }

    // Run a CRB credit check
    [Fact]
    public async Task ACrbCheckIsRunWithConsentItsFormIsOfferedAndTheChecksReload()
    {
        var ledger = new FakeLedger()
            .On("POST", "clients/7/crb-checks", """{"resourceId":5}""")
            .On("GET", "formtemplates", Templates)
            .On("GET", "clients/7/documents", """[{"id":21,"name":"CRB Consent (Signed)","fileName":"consent.pdf","type":"application/pdf"}]""")
            .On("GET", "clients/7/crb-checks", """
                [{"id":5,"status":"COMPLETED","createdDate":"2024-06-05T09:00:00","externalId":"CRB-1","providerName":"Metropol",
                  "creditScore":640,"grade":"B","fee":15000,"requestedByName":"Ann Okello"},
                 {"id":4,"status":"FAILED","createdDate":[2024,6,1],"fee":15000,"failureReason":"Bureau did not answer"}]
                """);
        var api = await ledger.SignedInAsync();
        var record = new FormRecord(7);

        // Running a check posts consent true.
        await ClientServices.RunCrbCheckAsync(api, 7);
        // ForStep keeps active forms listing the step: id 3 stays, and the inactive id 5 is
        // dropped.
        var offered = FormTemplatesApi.ForStep(await FormTemplatesApi.FormTemplatesAsync(api), "client.crbcheck");
        // The document "CRB Consent (Signed)" is matched to its form and keyed by the formType
        // crb_consent.
        var copies = await FormTemplatesApi.SignedCopiesAsync(api, record, offered);
        var checks = await ClientServices.CrbChecksAsync(api, 7);

        AssertBody("""{"consent":true}""", ledger.Request("POST", "clients/7/crb-checks"));
        Assert.Equal([3L], offered.Select(f => f.Id));
        Assert.Equal([21L], copies["crb_consent"].Select(c => c.Id));
        // The title joins "CRB Check" with the created date, COMPLETED becomes the Completed
        // badge, and the fee is formatted in UGX.
        AssertCard(checks[0], "CRB Check, 5 Jun 2024", ["Completed"], 5, "ID: CRB-1", "Bureau: Metropol", "Score: 640",
            "Grade: B", "Fee (UGX): 15,000", "Requested By: Ann Okello");
        // A failed check shows its fee as Refunded and its failureReason; empty fields are left
        // out.
        AssertCard(checks[1], "CRB Check, 1 Jun 2024", ["Failed"], 4, "Fee (UGX): Refunded", "Reason: Bureau did not answer");
        // Kind marks the card as a CRB check.
        Assert.Equal("crb", checks[0].Kind);
    }

    // USSD banking: register, new PIN, edit daily limit, disable
    [Fact]
    public async Task UssdIsRegisteredItsLimitChangedItsPinResentAndItIsDisabled()
    {
        var ledger = new FakeLedger()
            .On("GET", "clients/7/ussd", "{}")
            .On("POST", "clients/7/ussd?command=register", """{"resourceId":7}""")
            .On("PUT", "clients/7/ussd", """{"resourceId":7}""")
            .On("POST", "clients/7/ussd?command=resetPin", """{"resourceId":7}""")
            .On("POST", "clients/7/ussd?command=disable", """{"resourceId":7}""");
        var api = await ledger.SignedInAsync();

        // "{}" has no registration, which means not registered and no card.
        var before = await ClientServices.UssdAsync(api, 7);
        await ClientServices.UssdCommandAsync(api, 7, "register");
        // After register, the later answer carries a registration.
        ledger.On("GET", "clients/7/ussd", """
            {"registration":{"msisdn":"256772000007","status":"ACTIVE","statusLabel":"Active","dailyWithdrawalLimit":200000,
             "createdDate":"2024-06-05T09:00:00","createdByName":"Ann Okello"},"dialString":"*284*77#"}
            """);
        var after = await ClientServices.UssdAsync(api, 7);
        await ClientServices.UpdateUssdLimitAsync(api, 7, 250000);
        await ClientServices.UssdCommandAsync(api, 7, "resetPin");
        await ClientServices.UssdCommandAsync(api, 7, "disable");

        // Before registering, nothing is registered or disabled and there are no cards.
        Assert.Equal((false, false, 0), (before.Registered, before.Disabled, before.Cards.Count));
        // The daily limit is read as a long.
        Assert.Equal((true, false, "256772000007", 200000L), (after.Registered, after.Disabled, after.Msisdn, after.DailyLimit));
        // The dial string comes from the top level and the rest from the registration; the mobile
        // gets the "+256 " form.
        AssertCard(after.Cards.Single(), "USSD Banking", ["Active"], 0, "Mobile No.: +256 772000007",
            "Daily Withdrawal Limit (UGX): 200,000", "Registered On: 5 Jun 2024", "Registered By: Ann Okello", "Dial: *284*77#");
        // Changing the limit is a PUT holding only the new limit.
        AssertBody("""{"dailyWithdrawalLimit":250000}""", ledger.Request("PUT", "clients/7/ussd"));
        // The PIN reset posts an empty object.
        AssertBody("{}", ledger.Request("POST", "clients/7/ussd?command=resetPin"));
        Assert.Equal("POST clients/7/ussd?command=disable", Calls(ledger).Last());
    }

    // Landedex Mobile app: link/invite or remove access
    [Fact]
    public async Task TheMobileAppIsLinkedReinvitedAndUnlinked()
    {
        var ledger = new FakeLedger()
            .On("POST", "clients/7/customer-app?command=link", """{"resourceId":7}""")
            .On("POST", "clients/7/customer-app?command=invite", """{"resourceId":7}""")
            .On("POST", "clients/7/customer-app?command=unlink", """{"resourceId":7}""")
            .On("GET", "clients/7/customer-app", """
                {"access":{"msisdn":"256772000007","status":"ACTIVE","devices":1,"linkedOn":[2024,6,5],"linkedBy":"Ann Okello"},
                 "downloadUrl":"https://app.example/get"}
                """);
        var api = await ledger.SignedInAsync();

        // Each command is a POST with the command in the query.
        await ClientServices.MobileAppCommandAsync(api, 7, "link");
        var app = await ClientServices.MobileAppAsync(api, 7);
        await ClientServices.MobileAppCommandAsync(api, 7, "invite");
        await ClientServices.MobileAppCommandAsync(api, 7, "unlink");

        // An ACTIVE access reads as registered and not disabled.
        Assert.Equal((true, false), (app.Registered, app.Disabled));
        // devices becomes "Trusted Phones"; the download URL is shown as a field.
        AssertCard(app.Cards.Single(), "Landedex Mobile", ["Active"], 0, "Mobile No.: +256 772000007", "Trusted Phones: 1",
            "Linked On: 5 Jun 2024", "Linked By: Ann Okello", "Download Link: https://app.example/get");
        Assert.Equal(["POST clients/7/customer-app?command=link", "GET clients/7/customer-app",
            "POST clients/7/customer-app?command=invite", "POST clients/7/customer-app?command=unlink"], Calls(ledger));
        // Re-inviting posts an empty object.
        AssertBody("{}", ledger.Request("POST", "clients/7/customer-app?command=invite"));
    }

    [Fact]
    public async Task ADisabledChannelIsStillRegisteredButOffersOnlyRegisteringAgain()
    {
        // Both channels answer DISABLED, and client 8 answers access null.
        var ledger = new FakeLedger()
            .On("GET", "clients/7/ussd", """{"registration":{"msisdn":"256772000007","status":"DISABLED"}}""")
            .On("GET", "clients/7/customer-app", """{"access":{"status":"DISABLED"}}""")
            .On("GET", "clients/8/customer-app", """{"access":null}""");
        var api = await ledger.SignedInAsync();

        var ussd = await ClientServices.UssdAsync(api, 7);
        var app = await ClientServices.MobileAppAsync(api, 7);
        var none = await ClientServices.MobileAppAsync(api, 8);

        // DISABLED still counts as registered, with Disabled set; no dailyWithdrawalLimit gives
        // null.
        Assert.Equal((true, true, (long?)null), (ussd.Registered, ussd.Disabled, ussd.DailyLimit));
        Assert.Equal((true, true), (app.Registered, app.Disabled));
        // The disabled access card carries the badge "Disabled".
        Assert.Equal(["Disabled"], app.Cards.Single().Badges);
        // access null reads as not registered, with no card.
        Assert.Equal((false, false, 0), (none.Registered, none.Disabled, none.Cards.Count));
    }

    // Open a savings account
    [Fact]
    public async Task OpeningSavingsOffersTheClientsProductsAndPostsTheApplication()
    {
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/template?clientId=7", """{"clientId":7,"productOptions":[{"id":1,"name":"Wallet"},{"id":2,"name":"Junior Saver"}]}""")
            .On("POST", "savingsaccounts", """{"officeId":1,"clientId":7,"savingsId":55,"resourceId":55}""");
        var api = await ledger.SignedInAsync();

        var products = await SavingsOps.SavingsProductsAsync(api, 7);
        // Returns the new account id, 55, from the POST answer.
        var account = await SavingsOps.OpenSavingsAsync(api, 7, products[0].Id, "2024-06-05");

        Assert.Equal([new Option(1, "Wallet"), new Option(2, "Junior Saver")], products);
        Assert.Equal(55, account);
        // The application adds monthDayFormat next to dateFormat and locale.
        AssertBody("""
            {"clientId":7,"productId":1,"submittedOnDate":"2024-06-05","dateFormat":"yyyy-MM-dd","locale":"en","monthDayFormat":"dd MMMM"}
            """, ledger.Request("POST", "savingsaccounts"));
    }

    // Apply for a loan
    [Fact]
    public async Task ApplyingForALoanProposesThePrincipalAndPostsOnTheProductsTerms()
    {
        // The product template path adds productId to the products path.
        const string product = "loans/template?templateType=individual&clientId=7&productId=2";
        var ledger = new FakeLedger()
            .On("GET", "loans/template?templateType=individual&clientId=7", """{"productOptions":[{"id":2,"name":"Boda Loan"}]}""")
            .On("GET", product, """
                {"principal":500000.9,"numberOfRepayments":12,"repaymentEvery":1,"interestRatePerPeriod":2.5,
                 "transactionProcessingStrategyCode":"mifos-standard-strategy","termFrequency":12,
                 "termPeriodFrequencyType":{"id":2,"value":"Months"},"repaymentFrequencyType":{"id":2,"value":"Months"},
                 "amortizationType":{"id":1,"value":"Equal installments"},"interestType":{"id":0,"value":"Declining Balance"},
                 "interestCalculationPeriodType":{"id":1,"value":"Same as repayment period"}}
                """)
            .On("POST", "loans", """{"officeId":1,"clientId":7,"loanId":88,"resourceId":88}""");
        var api = await ledger.SignedInAsync();

        var products = await LoansApi.LoanProductsAsync(api, 7);
        // The template's 500000.9 comes back as 500000: the fraction is dropped rather than
        // rounded up.
        var principal = await LoansApi.DefaultPrincipalAsync(api, 7, products[0].Id);
        // The principal passed here, 600000, is sent in place of the template's.
        var loan = await LoansApi.ApplyForLoanAsync(api, 7, products[0].Id, 600000, "2024-06-05", "2024-06-10");

        Assert.Equal([new Option(2, "Boda Loan")], products);
        Assert.Equal(500000, principal);
        Assert.Equal(88, loan);
        // The product template is fetched twice: once for the default principal and once while
        // applying.
        Assert.Equal(["GET loans/template?templateType=individual&clientId=7", "GET " + product, "GET " + product, "POST loans"],
            Calls(ledger));
        // The terms are copied from the product template by id: termPeriodFrequencyType becomes
        // loanTermFrequencyType, termFrequency becomes loanTermFrequency, and the option objects
        // are sent as their ids.
        AssertBody("""
            {"clientId":7,"productId":2,"loanType":"individual","principal":600000,"submittedOnDate":"2024-06-05",
             "expectedDisbursementDate":"2024-06-10","dateFormat":"yyyy-MM-dd","locale":"en",
             "numberOfRepayments":12,"repaymentEvery":1,"interestRatePerPeriod":2.5,
             "transactionProcessingStrategyCode":"mifos-standard-strategy","loanTermFrequencyType":2,
             "repaymentFrequencyType":2,"amortizationType":1,"interestType":0,"interestCalculationPeriodType":1,
             "loanTermFrequency":12}
            """, ledger.Request("POST", "loans"));
    }

    // Apply for shares
    [Fact]
    public async Task ApplyingForSharesReadsTheProductTemplateAndPostsTheApplication()
    {
        var ledger = new FakeLedger()
            .On("GET", "products/share", """{"totalFilteredRecords":1,"pageItems":[{"id":1,"name":"Ordinary Shares"}]}""")
            .On("GET", "paymenttypes", """[{"id":1,"name":"Bank"},{"id":2,"name":"Cash","isCashPayment":true}]""")
            .On("GET", "accounts/share/template?clientId=7&productId=1", """
                {"clientSavingsAccounts":[{"id":55,"productName":"Wallet","accountNo":"000000055"}],
                 "currentMarketPrice":1000,"defaultShares":10}
                """)
            .On("POST", "accounts/share", """{"resourceId":66}""");
        var api = await ledger.SignedInAsync();

        var products = await SharesApi.ShareProductsAsync(api);
        // Payment types read this way put Cash first, so kinds[0] is id 2.
        var kinds = await ClientCharges.PaymentTypesAsync(api);
        // Returns the savings accounts (labelled product name plus account number), the unit price
        // from currentMarketPrice and the default share count.
        var (accounts, unit, held) = await SharesApi.ShareTemplateAsync(api, 7, products[0].Id);
        var application = new NewShareAccount
        {
            ClientId = 7, ProductId = products[0].Id, SavingsAccountId = accounts[0].Id, PaymentTypeId = kinds[0].Id,
            Shares = held, SubmittedOn = new DateTime(2024, 6, 5),
        };
        // A submission dated today passes.
        Assert.Empty(SharesApi.Validate(application, new DateTime(2024, 6, 5)));
        var created = await SharesApi.ApplyForSharesAsync(api, application);

        Assert.Equal([new Option(1, "Ordinary Shares")], products);
        Assert.Equal([new Option(55, "Wallet 000000055")], accounts);
        Assert.Equal((1000m, 10), (unit, held));
        Assert.Equal(66, created);
        // The submitted date fills both submittedDate and applicationDate; charges is an empty
        // array.
        AssertBody("""
            {"clientId":7,"productId":1,"submittedDate":"2024-06-05","applicationDate":"2024-06-05","requestedShares":10,
             "savingsAccountId":55,"locale":"en","dateFormat":"yyyy-MM-dd","charges":[],"paymentTypeId":2}
            """, ledger.Request("POST", "accounts/share"));
    }

    [Fact]
    public void ASharesApplicationNeedsAProductSharesAnAccountAndOnCreateAPaymentType()
    {
        var today = new DateTime(2024, 6, 5);
        // No product, zero shares, no account or payment type, and a submission dated tomorrow.
        var empty = new NewShareAccount { ClientId = 7, Shares = 0, SubmittedOn = today.AddDays(1) };
        // Messages come in this order, one for each failure.
        Assert.Equal(["Product is required.", "Number of shares must be more than zero.",
            "Choose the savings account for dividends and payments.", "Payment Type is required.",
            "Submitted On cannot be in the future."], SharesApi.Validate(empty, today));
        // With create false the payment type is not asked for.
        Assert.DoesNotContain("Payment Type is required.", SharesApi.Validate(empty, today, create: false));
    }

    // Apply for a fixed or recurring deposit
    [Fact]
    public async Task ApplyingForAFixedDepositOffersItsProductsAndPostsTheTerm()
    {
        var ledger = new FakeLedger()
            .On("GET", "fixeddepositproducts", """[{"id":3,"name":"Fixed 12 Months"}]""")
            .On("POST", "fixeddepositaccounts", """{"officeId":1,"clientId":7,"savingsId":80,"resourceId":80}""");
        var api = await ledger.SignedInAsync();

        // The Fixed kind reads fixeddepositproducts.
        var products = await DepositsApi.DepositProductsAsync(api, DepositKind.Fixed);
        var application = new NewDeposit
        {
            ClientId = 7, ProductId = products[0].Id, SubmittedOn = new DateTime(2024, 6, 5), Amount = 1_000_000,
            Period = 12, PeriodFrequency = 2,
        };
        Assert.Empty(DepositsApi.Validate(DepositKind.Fixed, application, new DateTime(2024, 6, 5)));
        var id = await DepositsApi.ApplyForDepositAsync(api, DepositKind.Fixed, application);

        Assert.Equal([new Option(3, "Fixed 12 Months")], products);
        Assert.Equal(80, id);
        // A fixed deposit sends its amount as depositAmount.
        AssertBody("""
            {"clientId":7,"productId":3,"submittedOnDate":"2024-06-05","depositPeriod":12,"depositPeriodFrequencyId":2,
             "locale":"en","dateFormat":"yyyy-MM-dd","depositAmount":1000000}
            """, ledger.Request("POST", "fixeddepositaccounts"));
    }

    [Fact]
    public async Task ARecurringDepositAsksForItsFirstDateAndPostsItsInstalmentSchedule()
    {
        var ledger = new FakeLedger()
            .On("GET", "recurringdepositproducts", """[{"id":4,"name":"Monthly Saver"}]""")
            .On("POST", "recurringdepositaccounts", """{"resourceId":81}""");
        var api = await ledger.SignedInAsync();
        var today = new DateTime(2024, 6, 5);

        // No product, amount 0, no period or first date, and a submission dated tomorrow.
        var application = new NewDeposit { ClientId = 7, SubmittedOn = today.AddDays(1), Amount = 0 };
        // The recurring kind adds its own amount, period and first-date messages after the common
        // ones.
        Assert.Equal(["Product is required.", "Submitted On cannot be in the future.",
            "Recurring deposit amount must be more than zero.", "Deposit period must be more than zero.",
            "Expected first deposit date is required."], DepositsApi.Validate(DepositKind.Recurring, application, today));

        application.ProductId = (await DepositsApi.DepositProductsAsync(api, DepositKind.Recurring))[0].Id;
        application.SubmittedOn = today; application.Amount = 50_000; application.Period = 2; application.PeriodFrequency = 3;
        application.RecurEvery = 1; application.RecurFrequency = 2; application.FirstDepositOn = new DateTime(2024, 7, 1);
        // Returns the id 81 from the POST answer.
        Assert.Equal(81, await DepositsApi.ApplyForDepositAsync(api, DepositKind.Recurring, application));

        // A recurring deposit sends the amount as mandatoryRecommendedDepositAmount, RecurEvery
        // and RecurFrequency as recurringFrequency and its type, isCalendarInherited false, and
        // the first date.
        AssertBody("""
            {"clientId":7,"productId":4,"submittedOnDate":"2024-06-05","depositPeriod":2,"depositPeriodFrequencyId":3,
             "locale":"en","dateFormat":"yyyy-MM-dd","mandatoryRecommendedDepositAmount":50000,"recurringFrequency":1,
             "recurringFrequencyType":2,"isCalendarInherited":false,"expectedFirstDepositOnDate":"2024-07-01"}
            """, ledger.Request("POST", "recurringdepositaccounts"));
    }

    // Open a joint account
    [Fact]
    public async Task AJointAccountIsOpenedOnAJointProductForTheChosenHolders()
    {
        var ledger = new FakeLedger()
            .On("GET", "savingsproducts/joint-account-products",
                """[{"id":6,"name":"Joint Savings","maximumHolders":3,"minimumOpeningBalance":50000},{"id":7,"name":"Family"}]""")
            .On("GET", "runreports/Clients Search?R_officeId=-1&R_status=300&R_search=Okot&R_fromDate=&R_toDate=&R_maxResults=20&R_offsetRows=0",
                Report(ClientColumns, [9, "000000009", "Peter Okot", "", "", "Active", "Gulu", "2024-02-01"]))
            .On("GET", "runreports/Clients Search Count?R_officeId=-1&R_status=300&R_search=Okot&R_fromDate=&R_toDate=&R_maxResults=5000&R_offsetRows=0",
                Report(["total_count"], [1]))
            .On("POST", "savingsaccounts", """{"officeId":1,"clientId":7,"savingsId":70,"resourceId":70}""");
        var api = await ledger.SignedInAsync();

        var products = await OpenJointAccountApi.JointProductsAsync(api);
        // Co-holders are found with the ordinary client search, with status 300 and 20 rows.
        var found = await ClientsApi.SearchAsync(api, new ClientFilters(-1, 300, "Okot", "", ""), 0, 20);
        long[] holders = [7, found.Rows[0].ClientId];
        // Two holders, the signed flag set, a mandate reference and QUORUM with 2 to sign pass.
        Assert.Empty(OpenJointAccountApi.Validate(products[0], holders.Length, true, "MF-12", "QUORUM", 2));
        // The padded mandate reference is trimmed in the body.
        var body = OpenJointAccountApi.Body(products[0].Id, holders, "QUORUM", 2, "EITHER_OR_SURVIVOR", " MF-12 ",
            new DateTime(2024, 6, 5));
        var account = await OpenJointAccountApi.OpenJointAccountAsync(api, body);

        // A missing maximumHolders reads as 2 and a missing minimumOpeningBalance as null.
        Assert.Equal([new JointProduct(6, "Joint Savings", 3, 50000), new JointProduct(7, "Family", 2, null)], products);
        // Holder names are joined with " & ".
        Assert.Equal("Jane Akello & Peter Okot", OpenJointAccountApi.Title(["Jane Akello", found.Rows[0].Name]));
        Assert.Equal(70, account);
        // Each holder gets a consent entry; QUORUM sends requiredApprovals 2.
        AssertBody("""
            {"clientId":7,"productId":6,"submittedOnDate":"2024-06-05","dateFormat":"yyyy-MM-dd","locale":"en",
             "jointAccount":{"holderIds":[7,9],"signingRule":"QUORUM","survivorship":"EITHER_OR_SURVIVOR",
                             "evidenceReference":"MF-12","consents":[{"clientId":7},{"clientId":9}],"requiredApprovals":2}}
            """, ledger.Request("POST", "savingsaccounts"));
    }

    [Fact]
    public void AJointAccountNeedsAProductTwoToItsMaximumHoldersAllSignedAndAValidQuorum()
    {
        // A product allowing up to 3 holders.
        var product = new JointProduct(6, "Joint Savings", 3, null);
        // No product, one holder, not all signed and a blank reference each give a message.
        Assert.Equal(["Product Name is required.", "A joint account needs at least two holders.",
            "Every holder must sign in person.", "Signed Mandate Form Reference is required."],
            OpenJointAccountApi.Validate(null, 1, false, " ", "QUORUM", 2));
        // Four holders exceed the 3 allowed; 5 to sign is outside 2 to 4.
        Assert.Equal(["This product allows up to 3 holders.", "The number to sign must be from 2 to the number of holders."],
            OpenJointAccountApi.Validate(product, 4, true, "MF-12", "QUORUM", 5));
        // With ANY the number to sign is not checked, so 0 passes.
        Assert.Empty(OpenJointAccountApi.Validate(product, 2, true, "MF-12", "ANY", 0));
        // With ALL the body has no requiredApprovals key.
        Assert.False(OpenJointAccountApi.Body(6, [7, 9], "ALL", 2, "ESTATE", "MF", DateTime.Today)["jointAccount"]
            is Dictionary<string, object?> joint && joint.ContainsKey("requiredApprovals"));
    }

    // Client collateral register
    [Fact]
    public async Task CollateralIsListedAddedFromItsTypesCorrectedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "clients/7/collaterals", """
                [{"id":2,"name":"Motorcycle","quantity":1234.5,"total":3000000,"totalCollateral":2100000},{"id":3,"name":"Goats"}]
                """)
            .On("GET", "collateral-management", """
                [{"id":1,"name":"Motorcycle","quality":"Used","unitType":"unit","basePrice":3000000,"pctToBase":70,"currency":{"code":"UGX"}}]
                """)
            .On("POST", "clients/7/collaterals", """{"resourceId":4}""")
            .On("PUT", "clients/7/collaterals/2", """{"resourceId":2}""")
            .On("DELETE", "clients/7/collaterals/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // Quantity 1234.5 shows as "1,234.5" and the totals in UGX; the second record has no
        // numbers and no fields.
        var cards = await ClientCollateralApi.ClientCollateralAsync(api, 7);
        var types = await ClientCollateralApi.CollateralTypesAsync(api);
        // A new record of type 1 with quantity 2 passes.
        Assert.Empty(ClientCollateralApi.Validate(types[0].Id, 2, true));
        await ClientCollateralApi.AddClientCollateralAsync(api, 7, types[0].Id, 2);
        // A correction sends only the quantity and the locale.
        await ClientCollateralApi.UpdateClientCollateralAsync(api, 7, cards[0].Id, 2.5m);
        await ClientCollateralApi.DeleteClientCollateralAsync(api, 7, cards[1].Id);

        AssertCard(cards[0], "Motorcycle", [], 2, "Quantity: 1,234.5", "Total Value (UGX): 3,000,000",
            "Total Collateral Value (UGX): 2,100,000");
        AssertCard(cards[1], "Goats", [], 3);
        // The type keeps quality, unit type, base price and percentage; the currency is not kept.
        Assert.Equal(new CollateralType(1, "Motorcycle", "Used", "unit", 3000000, 70), types.Single());
        // Values(2) gives 2 × 3,000,000 = 6,000,000 in total and 70% of that, 4,200,000, as
        // collateral value.
        Assert.Equal((6_000_000m, 4_200_000m), types[0].Values(2));
        AssertBody("""{"collateralId":1,"quantity":2,"locale":"en"}""", ledger.Request("POST", "clients/7/collaterals"));
        AssertBody("""{"quantity":2.5,"locale":"en"}""", ledger.Request("PUT", "clients/7/collaterals/2"));
        Assert.Equal("DELETE clients/7/collaterals/3", Calls(ledger).Last());
        // A new record needs its collateral; any record needs a quantity above zero.
        Assert.Equal(["Collateral is required.", "Quantity must be more than zero."], ClientCollateralApi.Validate(null, 0, true));
        // A null quantity also fails the above-zero rule.
        Assert.Equal(["Quantity must be more than zero."], ClientCollateralApi.Validate(null, null, false));
    }

    // Create, view, edit or delete standing instructions
    [Fact]
    public async Task CreatingAStandingInstructionNarrowsTheTemplateByTheChoicesThenPostsIt()
    {
        // The narrowed query appends the form's choices after the first two, in this order.
        const string narrowed = "standinginstructions/template?fromAccountType=2&fromClientId=7&transferType=1"
            + "&fromAccountId=55&toOfficeId=1&toClientId=7&toAccountType=1";
        var ledger = new FakeLedger()
            .On("GET", "standinginstructions/template?fromAccountType=2&fromClientId=7", """
                {"fromClient":{"id":7,"displayName":"Jane Akello","officeId":1},
                 "transferTypeOptions":[{"id":1,"value":"Account Transfer"}],
                 "priorityOptions":[{"id":1,"value":"URGENT PRIORITY"},{"id":2,"value":"HIGH PRIORITY"}],
                 "statusOptions":[{"id":1,"value":"active"},{"id":2,"value":"disabled"}],
                 "fromAccountTypeOptions":[{"id":2,"value":"Savings Account"}],
                 "fromAccountOptions":[{"id":55,"productName":"Wallet","accountNo":"000000055"},{"productName":"No Id"}],
                 "toOfficeOptions":[{"id":1,"name":"Head Office"}],"toClientOptions":[{"id":7,"displayName":"Jane Akello"}],
                 "toAccountTypeOptions":[{"id":1,"value":"Loan Account"},{"id":2,"value":"Savings Account"}],
                 "instructionTypeOptions":[{"id":1,"value":"fixed"}],"recurrenceTypeOptions":[{"id":1,"value":"Periodic Recurrence"}],
                 "recurrenceFrequencyOptions":[{"id":0,"value":"Days"},{"id":2,"value":"Months"},{"id":-1,"value":"Invalid"}]}
                """)
            .On("GET", narrowed, """{"fromClient":{"officeId":1},"toAccountOptions":[{"id":31,"productName":"Boda Loan","accountNo":"000000031"}]}""")
            .On("POST", "standinginstructions", """{"resourceId":15}""");
        var api = await ledger.SignedInAsync();

        // With no form only fromAccountType and fromClientId are sent.
        var options = await StandingInstructionsApi.InstructionTemplateAsync(api, 7, 2, null);
        var form = new InstructionForm
        {
            Name = " Boda repayment ", TransferType = 1, FromAccountType = 2, FromAccountId = 55, ToOfficeId = 1,
            ToClientId = 7, ToAccountType = 1, Priority = 2, Status = 1,
        };
        // With the form the template is asked again, narrowed to the chosen accounts and client.
        var narrower = await StandingInstructionsApi.InstructionTemplateAsync(api, 7, 2, form);
        form.ToAccountId = narrower.ToAccounts[0].Id; form.InstructionType = 1; form.Amount = 50000;
        form.ValidFrom = new DateTime(2024, 6, 5); form.ValidTill = new DateTime(2025, 6, 5); form.RecurrenceType = 1;
        form.RecurrenceInterval = 1; form.RecurrenceFrequency = 2; form.RecurrenceOnMonthDay = new DateTime(2024, 6, 5);
        Assert.Empty(StandingInstructionsApi.Validate(form, create: true));
        // The from-office id comes from the first template's fromClient.
        var created = await StandingInstructionsApi.CreateInstructionAsync(api, form, 7, options.FromOfficeId);

        // FromOfficeId is fromClient.officeId.
        Assert.Equal(("Jane Akello", 1L), (options.FromClient, options.FromOfficeId));
        // Upper-case priority values are shown in title case.
        Assert.Equal([new Option(1, "Urgent Priority"), new Option(2, "High Priority")], options.Priorities);
        // An account without an id is dropped; labels are product name plus account number.
        Assert.Equal([new Option(55, "Wallet 000000055")], options.FromAccounts);
        // The negative frequency is dropped and 0 is kept.
        Assert.Equal([new Option(0, "Days"), new Option(2, "Months")], options.RecurrenceFrequencies);
        // The narrowed answer supplies the loan account to pay into.
        Assert.Equal([new Option(31, "Boda Loan 000000031")], narrower.ToAccounts);
        Assert.Equal(15, created);
        Assert.Equal(["GET standinginstructions/template?fromAccountType=2&fromClientId=7", "GET " + narrowed,
            "POST standinginstructions"], Calls(ledger));
        // The month-day is written with dd MMMM as "05 June"; the name is trimmed; the dates use
        // yyyy-MM-dd.
        AssertBody("""
            {"dateFormat":"yyyy-MM-dd","locale":"en","monthDayFormat":"dd MMMM","amount":50000,"instructionType":1,
             "priority":2,"recurrenceFrequency":2,"recurrenceInterval":1,"recurrenceType":1,"status":1,
             "recurrenceOnMonthDay":"05 June","validFrom":"2024-06-05","validTill":"2025-06-05","name":"Boda repayment",
             "fromClientId":7,"fromOfficeId":1,"transferType":1,"fromAccountType":2,"fromAccountId":55,"toOfficeId":1,
             "toClientId":7,"toAccountType":1,"toAccountId":31}
            """, ledger.Request("POST", "standinginstructions"));
    }

    [Fact]
    public async Task AStandingInstructionIsReadWithItsTemplateUpdatedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "standinginstructions/15?associations=template", """
                {"id":15,"name":"Boda repayment","fromClient":{"id":7,"displayName":"Jane Akello","officeId":1},
                 "toClient":{"id":7,"displayName":"Jane Akello"},"transferType":{"id":1,"value":"Account Transfer"},
                 "priority":{"id":2,"value":"HIGH PRIORITY"},"status":{"id":1,"value":"active"},
                 "fromAccountType":{"id":2,"value":"Savings Account"},"fromAccount":{"id":55,"productName":"Wallet","accountNo":"000000055"},
                 "toOffice":{"id":1,"name":"Head Office"},"toAccountType":{"id":1,"value":"Loan Account"},
                 "toAccount":{"id":31,"productName":"Boda Loan","accountNo":"000000031"},"instructionType":{"id":1,"value":"fixed"},
                 "amount":50000,"validFrom":[2024,6,5],"validTill":[2025,6,5],"recurrenceType":{"id":1,"value":"Periodic Recurrence"},
                 "recurrenceFrequency":{"id":2,"value":"Months"},"recurrenceInterval":1,"recurrenceOnMonthDay":[6,5],
                 "statusOptions":[{"id":1,"value":"active"},{"id":2,"value":"disabled"}]}
                """)
            .On("PUT", "standinginstructions/15?command=update", """{"resourceId":15}""")
            .On("PUT", "standinginstructions/15?command=delete", """{"resourceId":15}""");
        var api = await ledger.SignedInAsync();

        // Reads the instruction together with its template options.
        var i = await StandingInstructionsApi.InstructionAsync(api, 15);
        // An edit form holding only what is to be sent.
        var edit = new InstructionForm
        {
            Priority = 1, Status = 2, ValidFrom = i.ValidFrom, ValidTill = i.ValidTill, RecurrenceType = i.RecurrenceType,
            Amount = 60000,
        };
        // An update checks only what it sends.
        Assert.Empty(StandingInstructionsApi.Validate(edit, create: false));
        // The update is a PUT with command=update.
        await StandingInstructionsApi.UpdateInstructionAsync(api, i.Id, edit);
        // Deleting is also a PUT, with command=delete and an empty body.
        await StandingInstructionsApi.DeleteInstructionAsync(api, i.Id);

        Assert.Equal((15L, "Boda repayment", 7L, 1L, "Jane Akello", "Account Transfer", 2L, 1L, "Wallet 000000055"),
            (i.Id, i.Name, i.FromClientId, i.FromOfficeId, i.FromClient, i.TransferType, i.Priority, i.Status, i.FromAccount));
        // OwnAccount is true here, where the from and to client are both 7; the amount is a
        // decimal.
        Assert.Equal(("Head Office", "Loan Account", "Boda Loan 000000031", true, 50000m),
            (i.ToOffice, i.ToAccountType, i.ToAccount, i.OwnAccount, i.Amount));
        // recurrenceOnMonthDay [6,5] becomes 5 June of the current year.
        Assert.Equal((new DateTime(2024, 6, 5), new DateTime(2025, 6, 5), new DateTime(DateTime.Today.Year, 6, 5)),
            (i.ValidFrom, i.ValidTill, i.RecurrenceOnMonthDay));
        // Statuses from the record's own options are shown in title case.
        Assert.Equal([new Option(1, "Active"), new Option(2, "Disabled")], i.Options.Statuses);
        // The update body holds only the fields the edit form set, with the dates as yyyy-MM-dd.
        AssertBody("""
            {"dateFormat":"yyyy-MM-dd","locale":"en","monthDayFormat":"dd MMMM","amount":60000,"priority":1,"recurrenceType":1,
             "status":2,"validFrom":"2024-06-05","validTill":"2025-06-05"}
            """, ledger.Request("PUT", "standinginstructions/15?command=update"));
        AssertBody("{}", ledger.Request("PUT", "standinginstructions/15?command=delete"));
        // An empty form whose Valid Till is before Valid From fails priority, status, date order
        // and recurrence type.
        Assert.Equal(["Priority is required.", "Status is required.", "Valid Till cannot be before Valid From.",
                "Recurrence Type is required."],
            StandingInstructionsApi.Validate(new InstructionForm { ValidFrom = new DateTime(2024, 6, 5), ValidTill = new DateTime(2024, 6, 4) },
                create: false));
    }

    // Forms & policies: print, view, attach, replace or delete a signed copy
    [Fact]
    public async Task TheClientsFormsPrintPrefilledAndTheirSignedCopiesAreAttachedReplacedViewedAndDeleted()
    {
        var ledger = new FakeLedger()
            .On("GET", "formtemplates", Templates)
            .On("GET", "clients/7/documents", """
                [{"id":21,"name":"Scan","description":"Signed copy of the CRB Consent (crb_consent)","fileName":"consent.pdf","type":"application/pdf"},
                 {"id":22,"name":"Land title","fileName":"title.pdf"}]
                """)
            .On("GET", "formtemplates/3/render?prefill=true&clientId=7", "%PDF-1.4 consent")
            .On("POST", "clients/7/documents", """{"resourceId":23}""")
            .On("PUT", "clients/7/documents/21", """{"resourceId":21}""")
            .On("GET", "clients/7/documents/21/attachment", "%PDF-1.4 signed")
            .On("DELETE", "clients/7/documents/21", """{"resourceId":21}""");
        var api = await ledger.SignedInAsync();
        // The form record for client 7.
        var record = new FormRecord(7);

        // The Forms page of a client keeps the active forms of its client steps.
        var forms = (await FormTemplatesApi.FormTemplatesAsync(api))
            .Where(f => f.Active && (f.Steps?.Any(s => s.StartsWith("client.", StringComparison.Ordinal)) ?? false)).ToList();
        // Document 21 is matched through the "(crb_consent)" in its description; document 22
        // matches no form.
        var copies = await FormTemplatesApi.SignedCopiesAsync(api, record, forms);
        // Printing renders the template with prefill=true for client 7.
        var printed = await FormTemplatesApi.RenderFormAsync(api, forms[0].Id, true, record);
        // Passes the names of the copies already on file.
        var checks = FormTemplatesApi.SignedChecks(Pdf, forms[0], copies.Values.SelectMany(l => l).Select(c => c.Name).ToList());
        // Attaching posts the form name with "(Signed)" and a description naming the formType.
        await FormTemplatesApi.AttachSignedFormAsync(api, forms[0], record, Pdf, "consent2.pdf");
        // Replacing is a PUT on the existing document's id.
        await FormTemplatesApi.ReplaceSignedFormAsync(api, forms[0], record, copies["crb_consent"][0].Id, Pdf, "consent3.pdf");
        var signed = await FormTemplatesApi.DownloadSignedFormAsync(api, record, 21);
        await FormTemplatesApi.DeleteSignedFormAsync(api, record, 21);

        Assert.Equal(["CRB Consent", "USSD Terms"], forms.Select(f => f.Name));
        Assert.Equal(["crb_consent"], copies.Keys);
        Assert.Equal(new SignedFormCopy(21, "Scan", "Signed copy of the CRB Consent (crb_consent)", "consent.pdf", "application/pdf"),
            copies["crb_consent"].Single());
        Assert.Equal("%PDF-1.4 consent"u8.ToArray(), printed);
        // The small PDF reports its type, a size of 1 KB and one page.
        Assert.Equal(["File type: PDF.", "Size: 1 KB.", "The PDF opens: 1 page."], checks.Select(c => c.Message));
        // Checks that report no blocking problem allow saving.
        Assert.True(FormTemplatesApi.CanSave(checks));
        var attached = ledger.Request("POST", "clients/7/documents").Body;
        Assert.Contains("\r\n\r\nCRB Consent (Signed)\r\n", attached);
        Assert.Contains("\r\n\r\nSigned copy of the CRB Consent (crb_consent)\r\n", attached);
        Assert.Contains("filename=consent3.pdf", ledger.Request("PUT", "clients/7/documents/21").Body);
        Assert.Equal("%PDF-1.4 signed"u8.ToArray(), signed);
        Assert.Equal("DELETE clients/7/documents/21", Calls(ledger).Last());
    }

    [Fact]
    public void ASignedCopyIsCheckedBeforeSavingAndFiledOnTheLoanThenSavingsThenClient()
    {
        var form = new FormTemplate(3, "crb_consent", "CRB Consent", "", "client", "", "", true, false, ["client.crbcheck"]);
        // An empty file gives one check that fails and blocks.
        Assert.Equal([(false, true, "The file is empty.")],
            FormTemplatesApi.SignedChecks([], form, []).Select(c => (c.Ok, c.Blocks, c.Message)));
        // Plain text bytes are blocked.
        var text = FormTemplatesApi.SignedChecks("hello"u8.ToArray(), form, []);
        Assert.False(FormTemplatesApi.CanSave(text));
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0];
        // These bytes, with no picture size given, are blocked too.
        Assert.False(FormTemplatesApi.CanSave(FormTemplatesApi.SignedChecks(jpeg, form, [])));
        // A small picture and a second copy only warn.
        var small = FormTemplatesApi.SignedChecks(jpeg, form, ["CRB Consent (Signed)"], (800, 600));
        Assert.True(FormTemplatesApi.CanSave(small));
        // Both warnings fail without blocking.
        Assert.Equal(2, small.Count(c => !c.Ok && !c.Blocks));

        // A loan on the record takes precedence over savings.
        Assert.Equal("loans/31", FormTemplatesApi.SignedTarget(new FormRecord(7, 31, 55))?.Prefix);
        // Without a loan the copy is filed on the savings account.
        Assert.Equal("savings/55", FormTemplatesApi.SignedTarget(new FormRecord(7, null, 55))?.Prefix);
        // A record with only the fourth value has no target, and gives null.
        Assert.Null(FormTemplatesApi.SignedTarget(new FormRecord(null, null, null, 66)));
        // The trimmed name "CRB Consent (Signed)" matches the form's name, giving its formType.
        Assert.Equal("crb_consent", FormTemplatesApi.SignedFormTypeOf(" CRB Consent (Signed) ", "", [form]));
        // A formType that no given form has gives null.
        Assert.Null(FormTemplatesApi.SignedFormTypeOf("Scan", "Signed copy (loan_contract)", [form]));
    }

    // Report suspicious activity (AML STR)
    [Fact]
    public async Task ASuspiciousActivityReportNamesTheChosenTransactionAndTheReason()
    {
        var ledger = new FakeLedger()
            .On("GET", "sacco/aml/clients/7/transactions", """
                [{"source":"S","id":301,"date":[2024,6,4],"description":"Deposit","amount":1500000,"accountNo":"000000055"},
                 {"source":"L","id":402,"date":"2024-06-03","description":"Repayment","amount":250000,"accountNo":"000000031"}]
                """)
            .On("POST", "sacco/aml/suspicious-reports", """{"resourceId":5}""");
        var api = await ledger.SignedInAsync();

        // Each transaction is labelled with date, description, UGX amount and account number; a
        // date array and an ISO string both read.
        var transactions = await AmlApi.AmlTransactionsAsync(api, 7);
        // ValidateReport takes the reason and then the action taken.
        Assert.Empty(AmlApi.ValidateReport("Cash deposits just under the limit", ""));
        // Both texts are trimmed in the body.
        await AmlApi.ReportSuspiciousAsync(api, AmlApi.ReportBody(7, transactions[0], " Cash deposits just under the limit ", " Watched "));

        Assert.Equal([
            new AmlTransaction("S", 301, "4 Jun 2024: Deposit UGX 1,500,000 (000000055)"),
            new AmlTransaction("L", 402, "3 Jun 2024: Repayment UGX 250,000 (000000031)"),
        ], transactions);
        // Source S fills savingsTransactionId, and the loan id is sent as null.
        AssertBody("""
            {"clientId":7,"savingsTransactionId":301,"loanTransactionId":null,"reason":"Cash deposits just under the limit",
             "actionTaken":"Watched"}
            """, ledger.Request("POST", "sacco/aml/suspicious-reports"));
    }

    [Fact]
    public void AReportNeedsAReasonWithinItsLengthAndMayNameNoTransaction()
    {
        // A blank reason and a 1001-character action each fail.
        Assert.Equal(["Say why the activity is suspicious.", "Action Taken is at most 1,000 characters."],
            AmlApi.ValidateReport("  ", new string('a', 1001)));
        // A 4001-character reason fails.
        Assert.Equal(["The reason is at most 4,000 characters."], AmlApi.ValidateReport(new string('a', 4001), ""));
        // With no transaction both ids are null.
        var whole = AmlApi.ReportBody(7, null, "Reason", "");
        Assert.Equal((null, null), (whole["savingsTransactionId"], whole["loanTransactionId"]));
        // Source L fills loanTransactionId.
        var loan = AmlApi.ReportBody(7, new AmlTransaction("L", 402, ""), "Reason", "");
        Assert.Equal((null, (object?)402L), (loan["savingsTransactionId"], loan["loanTransactionId"]));
    }

    // Open a client account card
    [Fact]
    public async Task TheGeneralTabsAccountCardsCarryTheKindAndIdTheAccountPageOpensBy()
    {
        var ledger = new FakeLedger().On("GET", "clients/7/accounts", """
            {"loanAccounts":[{"id":31,"accountNo":"000000031","productName":"Boda Loan","status":{"id":300,"value":"Active"},"loanBalance":1250000.4}],
             "savingsAccounts":[
               {"id":55,"accountNo":"000000055","productName":"Wallet","status":{"value":"Active"},"accountBalance":50000,
                "depositType":{"id":100,"code":"depositAccountType.savingsDeposit"}},
               {"id":44,"accountNo":"000000044","productName":"Fixed 12 Months","status":{"value":"Submitted and pending approval"},
                "depositType":{"code":"depositAccountType.fixedDeposit"}},
               {"id":46,"accountNo":"000000046","productName":"Monthly Saver","status":{"value":"Active"},"accountBalance":100000,
                "depositType":{"code":"depositAccountType.recurringDeposit"}}],
             "shareAccounts":[{"id":66,"accountNo":"000000066","productName":"Ordinary Shares","status":{"value":"Approved"},"totalApprovedShares":10}]}
            """);
        var api = await ledger.SignedInAsync();

        // One card per account, with the loans first, then savings and deposits, then shares.
        var cards = await ClientOps.AccountsAsync(api, 7);

        // Kind follows the list and, for savings, the depositType code.
        Assert.Equal([("Loan", 31L), ("Savings", 55L), ("FixedDeposit", 44L), ("RecurringDeposit", 46L), ("Shares", 66L)],
            cards.Select(c => (c.Kind, c.Id)));
        // The balance 1250000.4 shows as "UGX 1,250,000".
        AssertCard(cards[0], "Loan: Boda Loan", ["Active"], 31, "Account Number: 000000031", "Balance: UGX 1,250,000");
        AssertCard(cards[1], "Savings: Wallet", ["Active"], 55, "Account Number: 000000055", "Balance: UGX 50,000");
        // With no accountBalance the card shows no balance.
        AssertCard(cards[2], "Fixed Deposit: Fixed 12 Months", ["Submitted and pending approval"], 44, "Account Number: 000000044");
        Assert.Equal(["Recurring Deposit: Monthly Saver", "Shares: Ordinary Shares"], cards.Skip(3).Select(c => c.Title));
        // A share count is no money.
        AssertCard(cards[4], "Shares: Ordinary Shares", ["Approved"], 66, "Account Number: 000000066", "Approved Shares: 10");
        // A client with no accounts answers without the lists.
        ledger.On("GET", "clients/7/accounts", """{"clientId":7}""");
        // Without the lists the result is empty.
        Assert.Empty(await ClientOps.AccountsAsync(api, 7));
    }
}
