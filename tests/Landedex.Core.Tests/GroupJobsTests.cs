/*
 * Drives the Core calls behind the group, share, till, collection-sheet and task-list pages, in
 * each page's order, against a FakeLedger primed with the JSON each step expects. It then checks
 * both what the Core returned and the requests it sent. Each async test primes its ledger and
 * signs in through SignedInAsync; Calls and Request leave that sign-in out. Paths and queries are
 * matched as whole strings after unescaping, so key order matters but spaces in report names can
 * be written plainly. Bodies go through AssertBody, which ignores key order. The later tests cover
 * validation messages, empty answers and how the ledger's refusals surface.
 */
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// Shares and groups, My Till, the collection sheet and the task lists: the Core calls each page
/// makes, in the page's order, against a fake ledger.
/// </summary>
public class GroupJobsTests
{
    /// <summary>
    /// Builds the label/value pair that card Fields and the till Summary hold, so expected rows can
    /// be written as F(label, value) and compared to them directly.
    /// </summary>
    static KeyValuePair<string, string> F(string label, string value) => KeyValuePair.Create(label, value);

    /// <summary>
    /// Today in the ledger's yyyy-MM-dd form under the invariant culture, so the task-list tests
    /// can predict the date that activate, approve, disburse and reject send without being told
    /// one.
    /// </summary>
    static string Today => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // Search groups / centres / share accounts / share transactions, with export
    [Fact]
    public async Task GroupSearchRunsTheReportWithItsCountAndExportsTheSameFilters()
    {
        // The group search spec supplies the row id column, the page a row opens and the shown
        // columns used below; the search, the count and the export all take this same spec.
        var spec = ReportSearch.Groups;
        // The query the Core is expected to write from the values below: keys in one fixed order,
        // text trimmed, and blank or space-only boxes sent as empty values rather than dropped.
        // FakeLedger compares the whole query as a string, so this order must match the Core's
        // exactly.
        const string filters = "R_officeId=5&R_status=300&R_name=Kiwa Women&R_accountNo=&R_externalId=&R_fromDate=&R_toDate=";
        // Three reports share the filter string and differ only in paging: the page asks
        // maxResults=50 with offset 50, the count report asks offset 0 with a 5000-row cap, and
        // the PDF export puts exportPDF=true in front of the filters and takes the same cap as the
        // count.
        var ledger = new FakeLedger()
            .On("GET", $"runreports/Groups Search?{filters}&R_maxResults=50&R_offsetRows=50", """
                {"columnHeaders":[{"columnName":"group_id"},{"columnName":"group_no"},{"columnName":"name"},
                                  {"columnName":"status"},{"columnName":"submitted_date"}],
                 "data":[{"row":[9,"000000009","Kiwa Women","Active","2025-01-10"]}]}
                """)
            .On("GET", $"runreports/Groups Search Count?{filters}&R_maxResults=5000&R_offsetRows=0",
                """{"columnHeaders":[{"columnName":"total_count"}],"data":[{"row":[51]}]}""")
            .On("GET", $"runreports/Groups Search?exportPDF=true&{filters}&R_maxResults=5000&R_offsetRows=0", "%PDF-1.7");
        // Sign-in adds a POST authentication to Sent; Calls skips it, so the count check below
        // sees only the report calls.
        var api = await ledger.SignedInAsync();
        // What the page's filter readers give: padded text, blank boxes as "" or spaces.
        var values = new Dictionary<string, string>
        {
            ["R_officeId"] = "5", ["R_status"] = "300", ["R_name"] = "  Kiwa Women ", ["R_accountNo"] = " ",
            ["R_externalId"] = "", ["R_fromDate"] = "", ["R_toDate"] = "",
        };

        // Page index 1 with 50 rows is the second page: 1 × 50 gives the R_offsetRows=50 primed
        // above. Total is then taken from the count report, not from the single row the page
        // returned.
        var result = await api.RunSearchAsync(spec, values, 1, 50);
        // The true flag selects the PDF export path, and the answer body is handed back as raw
        // bytes.
        var pdf = await api.ExportSearchAsync(spec, values, true);

        // 51 is the count report's one cell, though the page itself held only one row; the total
        // is not the length of Rows.
        Assert.Equal(51, result.Total);
        var row = Assert.Single(result.Rows);
        // The row id is read from the column the spec names, here group_id, giving 9.
        Assert.Equal(9, ReportSearch.RowId(row, spec.RowId));
        Assert.Equal("group", spec.Open);
        // Six cells come from five report columns: shown columns the report did not send read as
        // "", the id column is not shown, and the ISO submitted date is rewritten as day, short
        // month name and year.
        Assert.Equal(["000000009", "Kiwa Women", "", "Active", "", "10 Jan 2025"],
            spec.Columns.Select(c => ReportSearch.Cell(row, c)));
        // The export hands the answer back unchanged, compared here as the UTF-8 bytes of the
        // primed text.
        Assert.Equal("%PDF-1.7"u8.ToArray(), pdf);
        // Exactly three calls besides sign-in (page, count and export), so no report was asked
        // twice.
        Assert.Equal(3, ledger.Calls.Count());
    }

    // Create a group or centre (with members)
    [Fact]
    public async Task CreatingAGroupLoadsOfficesStaffAndCustomersThenPostsTheGroup()
    {
        // Primes the create page's calls in order: the office list, staff for the chosen office, a
        // client search with its count, then the POST that creates the group.
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":1,"name":"Head Office"},{"id":5,"name":"Kampala"}]""")
            .On("GET", "groups/template?officeId=5&staffInSelectedOfficeOnly=true",
                """{"staffOptions":[{"id":7,"displayName":"Okot, Peter"}]}""")
            .On("GET", "runreports/Clients Search?R_officeId=5&R_status=300&R_search=Nak&R_fromDate=&R_toDate=&R_maxResults=50&R_offsetRows=0", """
                {"columnHeaders":[{"columnName":"client_id"},{"columnName":"customer_no"},{"columnName":"client_name"}],
                 "data":[{"row":[21,"000000021","Nakato Sarah"]}]}
                """)
            .On("GET", "runreports/Clients Search Count?R_officeId=5&R_status=300&R_search=Nak&R_fromDate=&R_toDate=&R_maxResults=5000&R_offsetRows=0",
                """{"columnHeaders":[{"columnName":"total_count"}],"data":[{"row":["1"]}]}""")
            .On("POST", "groups", """{"officeId":5,"groupId":9,"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        // offices[1] is the second office, id 5, which is the officeId the staff template is
        // primed for.
        var offices = await ClientsApi.OfficesAsync(api);
        // The Group kind sends the staff request to groups/template with
        // staffInSelectedOfficeOnly=true; the Centre kind uses centers/template, as the centre
        // test shows.
        var staff = await GroupOps.GroupStaffAsync(api, offices[1].Id, GroupKind.Group);
        // The padded search text is sent trimmed as R_search=Nak, and page 0 of 50 gives offset 0.
        // The count answer here holds its total as the string "1", which is read as well as a
        // numeric one.
        var found = await ClientsApi.SearchAsync(api, new ClientFilters(5, 300, " Nak "), 0, 50);
        // The padded name is deliberate: the expected POST body carries it trimmed. Activating on
        // the submitted day passes, because the activation date is neither before the submission
        // nor after the validation day.
        var draft = new NewGroup
        {
            Name = " Kiwa Women ", OfficeId = 5, StaffId = staff[0].Id, SubmittedOn = new DateTime(2025, 1, 10),
            Active = true, ActivationDate = new DateTime(2025, 1, 10),
        };
        // Members are the client ids from the search rows, here one id, 21, which the body sends
        // under clientMembers.
        draft.Members.AddRange(found.Rows.Select(r => r.ClientId));
        // Validated against the submitted day itself, so none of the future-date rules fire.
        Assert.Empty(GroupOps.Validate(draft, new DateTime(2025, 1, 10)));
        // The new id comes from the POST answer, which carries 9 under both groupId and
        // resourceId.
        var id = await GroupOps.CreateGroupAsync(api, draft, GroupKind.Group);

        Assert.Equal(9, id);
        // Options compare by value, so a freshly built Option(7, ...) matches the one read from
        // staffOptions.
        Assert.Equal([new Option(7, "Okot, Peter")], staff);
        // The search row exposes the client_name and customer_no report columns as Name and
        // CustomerNo.
        Assert.Equal(("Nakato Sarah", "000000021"), (found.Rows[0].Name, found.Rows[0].CustomerNo));
        // The body sends the trimmed name, yyyy-MM-dd dates beside dateFormat and locale, and
        // member ids under clientMembers. staffId and activationDate are present only because a
        // staff member was chosen and the group is active; the centre test shows both left out.
        AssertBody("""
            {"name":"Kiwa Women","officeId":5,"submittedOnDate":"2025-01-10","active":true,"dateFormat":"yyyy-MM-dd",
             "locale":"en","clientMembers":[21],"staffId":7,"activationDate":"2025-01-10"}
            """, ledger.Request("POST", "groups"));
    }

    // View a group or centre
    [Fact]
    public async Task AGroupReadsItsHeaderAndItsClientMembers()
    {
        // The second member has no accountNo, status or mobileNo, so its card should carry no
        // badges and no fields rather than blank entries. activationDate arrives as a year, month,
        // day array.
        var ledger = new FakeLedger().On("GET", "groups/9?associations=clientMembers", """
            {"id":9,"accountNo":"000000009","name":"Kiwa Women","status":{"id":300,"value":"Active"},"active":true,
             "activationDate":[2025,1,10],"officeId":5,"officeName":"Kampala","staffId":7,"staffName":"Okot, Peter",
             "clientMembers":[{"id":21,"accountNo":"000000021","displayName":"Nakato Sarah",
                               "status":{"value":"Active"},"mobileNo":"256771234567"},
                              {"id":22,"displayName":"Auma Grace"}]}
            """);
        var api = await ledger.SignedInAsync();

        // The Group kind reads groups/9 with associations=clientMembers; a centre reads centers
        // with groupMembers instead.
        var g = await GroupsAndShares.GroupAsync(api, 9, GroupKind.Group);

        // Status is taken from status.value and officeName becomes Office; the date array is shown
        // as day, short month name and year.
        Assert.Equal(("Kiwa Women", "Active", "000000009", "Kampala", "10 Jan 2025"),
            (g.Name, g.Status, g.AccountNo, g.Office, g.ActivationDate));
        // OfficeId and StaffId are read as longs beside the display names, so edit pages can
        // preselect them.
        Assert.Equal((5L, 7L, "Okot, Peter", true), (g.OfficeId, g.StaffId, g.Staff, g.Active));
        Assert.Equal([21L, 22L], g.Members.Select(m => m.Id));
        Assert.Equal("Nakato Sarah", g.Members[0].Title);
        Assert.Equal(["Active"], g.Members[0].Badges);
        // Member cards show the account number as Client Number, and the mobile number gains a
        // leading plus and a space after its first three digits.
        Assert.Equal([F("Client Number", "000000021"), F("Mobile Number", "+256 771234567")], g.Members[0].Fields);
        // With no status on the second member its badge list is empty, not a blank badge.
        Assert.Empty(g.Members[1].Badges);
        Assert.Empty(g.Members[1].Fields);
    }

    // Add or remove members
    [Fact]
    public async Task MembersAreAssociatedAndDisassociatedByKind()
    {
        // The command depends on kind and direction: groups take clients through associateClients
        // or disassociateClients, centres take groups through associateGroups.
        var ledger = new FakeLedger()
            .On("POST", "groups/9?command=associateClients", """{"resourceId":9}""")
            .On("POST", "groups/9?command=disassociateClients", """{"resourceId":9}""")
            .On("POST", "centers/4?command=associateGroups", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // The arguments are kind, parent id, member id and an add flag: true associates and false
        // disassociates.
        await GroupOps.MembersAsync(api, GroupKind.Group, 9, 21, true);
        await GroupOps.MembersAsync(api, GroupKind.Group, 9, 22, false);
        await GroupOps.MembersAsync(api, GroupKind.Centre, 4, 9, true);

        // Each call sends the one member id as a one-element array, keyed clientMembers for a
        // group.
        AssertBody("""{"clientMembers":[21]}""", ledger.Request("POST", "groups/9?command=associateClients"));
        AssertBody("""{"clientMembers":[22]}""", ledger.Request("POST", "groups/9?command=disassociateClients"));
        // A centre's members are groups, so the key becomes groupMembers and the path centers/4.
        AssertBody("""{"groupMembers":[9]}""", ledger.Request("POST", "centers/4?command=associateGroups"));
    }

    // Activate, assign/unassign staff, close, delete a group
    [Fact]
    public async Task AGroupIsActivatedStaffedClosedAndDeletedThroughItsCommands()
    {
        // Primes every call of a group's lifecycle. The DELETE answers with an empty body, and the
        // delete still completes without reading JSON from it.
        var ledger = new FakeLedger()
            .On("POST", "groups/9?command=activate", """{"resourceId":9}""")
            .On("GET", "groups/template?officeId=5&staffInSelectedOfficeOnly=true",
                """{"staffOptions":[{"id":7,"displayName":"Okot, Peter"}]}""")
            .On("POST", "groups/9?command=assignStaff", """{"resourceId":9}""")
            .On("POST", "groups/9?command=unassignStaff", """{"resourceId":9}""")
            .On("GET", "groups/template?command=close", """{"closureReasons":[{"id":14,"name":"Dissolved"}]}""")
            .On("POST", "groups/9?command=close", """{"resourceId":9}""")
            .On("DELETE", "groups/9", "");
        var api = await ledger.SignedInAsync();
        var g = GroupKind.Group;

        // The activation date is passed already in yyyy-MM-dd and sent as given, beside dateFormat
        // and locale.
        await GroupOps.ActivateGroupAsync(api, g, 9, "2025-01-12");
        var staff = await GroupOps.GroupStaffAsync(api, 5, g);
        // staff[0].Id is 7, read from the template's staffOptions for office 5.
        await GroupOps.AssignGroupStaffAsync(api, g, 9, staff[0].Id);
        // Unassigning takes the staff id directly, and its body is the same single staffId as the
        // assign.
        await GroupOps.UnassignGroupStaffAsync(api, g, 9, 7);
        // Closure reasons come from groups/template?command=close and are turned from
        // closureReasons into options.
        var reasons = await GroupOps.ClosureReasonsAsync(api, g);
        // The chosen reason's id, 14, goes out as closureReasonId beside the yyyy-MM-dd closure
        // date.
        await GroupOps.CloseGroupAsync(api, g, 9, "2025-06-30", reasons[0].Id);
        await GroupOps.DeleteGroupAsync(api, g, 9);

        Assert.Equal([new Option(14, "Dissolved")], reasons);
        AssertBody("""{"activationDate":"2025-01-12","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "groups/9?command=activate"));
        AssertBody("""{"staffId":7}""", ledger.Request("POST", "groups/9?command=assignStaff"));
        AssertBody("""{"staffId":7}""", ledger.Request("POST", "groups/9?command=unassignStaff"));
        AssertBody("""{"closureDate":"2025-06-30","closureReasonId":14,"dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "groups/9?command=close"));
        // Calls keeps sending order, so checking the last entry proves the delete came after the
        // close.
        Assert.Equal("DELETE groups/9", Calls(ledger).Last());
    }

    // Edit a group or centre
    [Fact]
    public async Task EditingACentreReadsItsRecordWithStaffOptionsAndPutsTheForm()
    {
        // CentreEdit is a form spec: its field list, update permission and paths drive the generic
        // LoadFormAsync, Validate, Choices and SaveFormAsync calls below.
        var spec = GroupForms.CentreEdit;
        var ledger = new FakeLedger()
            .On("GET", "centers/4?template=true", """
                {"id":4,"name":"Mengo Centre","externalId":"C-4","staffId":7,
                 "staffOptions":[{"id":7,"displayName":"Okot, Peter"},{"id":8,"displayName":"Auma, Grace"}]}
                """)
            .On("PUT", "centers/4", """{"resourceId":4}""");
        var api = await ledger.SignedInAsync();

        // Loading reads centers/4?template=true once and returns both the template, for option
        // lists, and a values dictionary keyed by field key, with staffId held as a long.
        var (template, v) = await api.LoadFormAsync(spec, 4);
        Assert.Equal(("Mengo Centre", "C-4", 7L), (v["name"], v["externalId"], v["staffId"]));
        // Choices reads the staff field's options out of the template already loaded, so no
        // further request is made.
        Assert.Equal([new Option(7, "Okot, Peter"), new Option(8, "Auma, Grace")],
            ProductForms.Choices(template, spec.Fields.Single(f => f.Key == "staffId")));
        // The padded name travels trimmed, the space-only externalId is left out of the PUT
        // entirely rather than sent empty, and staffId 8 replaces 7.
        v["name"] = " Mengo Centre B "; v["externalId"] = " "; v["staffId"] = 8L;
        Assert.Empty(ProductForms.Validate(spec, v));
        // Saving PUTs centers/4 and returns the answer's resourceId, 4.
        Assert.Equal(4, await api.SaveFormAsync(spec, v, 4));

        Assert.Equal("UPDATE_CENTER", spec.UpdatePermission);
        // Only the load and the save reached the ledger; validation and choices made no calls.
        Assert.Equal(["GET centers/4?template=true", "PUT centers/4"], Calls(ledger));
        AssertBody("""{"name":"Mengo Centre B","staffId":8}""", ledger.Request("PUT", "centers/4"));
    }

    // Group notes
    [Fact]
    public async Task GroupNotesAreListedAddedEditedAndDeletedUnderTheGroup()
    {
        // Note calls hang off an entity prefix joined with /notes, and an edit or delete adds the
        // note's id after it.
        var ledger = new FakeLedger()
            .On("GET", "groups/9/notes", """
                [{"id":3,"note":"Meets on Fridays","createdByUsername":"ann","createdOn":"2025-02-07T09:30:00"}]
                """)
            .On("POST", "groups/9/notes", """{"resourceId":4}""")
            .On("PUT", "groups/9/notes/3", """{"resourceId":3}""")
            .On("DELETE", "groups/9/notes/3", """{"resourceId":3}""");
        var api = await ledger.SignedInAsync();

        // The prefix "groups/9" is passed as a string, so the same calls serve any entity whose
        // notes sit under its own path.
        var notes = await EntityRecordsApi.NotesOfAsync(api, "groups/9");
        // Note text is trimmed before it is posted.
        await EntityRecordsApi.AddNoteOnAsync(api, "groups/9", "  Moved to Mondays ");
        // The edit path uses the listed note's id, so notes[0].Id = 3 gives groups/9/notes/3.
        await EntityRecordsApi.EditNoteOnAsync(api, "groups/9", notes[0].Id, "Meets on Thursdays");
        await EntityRecordsApi.DeleteNoteOnAsync(api, "groups/9", notes[0].Id);

        var note = Assert.Single(notes);
        // A note card's title is the note text itself.
        Assert.Equal(("Meets on Fridays", 3L), (note.Title, note.Id));
        // Created On keeps only the date part of the timestamp, shown as day, short month name and
        // year.
        Assert.Equal([F("Created By", "ann"), F("Created On", "7 Feb 2025")], note.Fields);
        AssertBody("""{"note":"Moved to Mondays"}""", ledger.Request("POST", "groups/9/notes"));
        AssertBody("""{"note":"Meets on Thursdays"}""", ledger.Request("PUT", "groups/9/notes/3"));
        // The delete was the last call, after the add and the edit.
        Assert.Equal("DELETE groups/9/notes/3", Calls(ledger).Last());
    }

    // Group accounts (own, GSIM, GLIM)
    [Fact]
    public async Task GroupAccountsJoinTheGroupsOwnGsimAndGlimAccounts()
    {
        // The group's own accounts come in one answer split into loanAccounts and savingsAccounts;
        // GSIM and GLIM children come from two separate paths.
        var ledger = new FakeLedger()
            .On("GET", "groups/9/accounts", """
                {"loanAccounts":[{"id":40,"accountNo":"000000040","productName":"Group Loan","status":{"value":"Active"},"loanBalance":1200000}],
                 "savingsAccounts":[{"id":50,"accountNo":"000000050","productName":"Group Savings","status":{"value":"Active"},"accountBalance":350000.4}]}
                """)
            .On("GET", "groups/9/gsimaccounts", """
                [{"gsimId":1,"accountNumber":"GS-1","childGSIMAccounts":[
                  {"id":51,"accountNo":"000000051","clientName":"Nakato Sarah","productName":"Member Savings",
                   "status":{"value":"Active"},"accountBalance":20000}]}]
                """)
            .On("GET", "groups/9/glimaccounts", """
                [{"glimId":2,"accountNumber":"GL-2","childGLIMAccounts":[
                  {"id":41,"accountNo":"000000041","displayName":"Auma Grace","productName":"Boda Loan",
                   "status":{"value":"Submitted and pending approval"},"principal":500000}]}]
                """);
        var api = await ledger.SignedInAsync();

        // The own accounts are read through GroupGovernanceApi, and the GSIM and GLIM ones through
        // GroupAccountsApi.
        var owned = await GroupGovernanceApi.GroupAccountsAsync(api, 9);
        var gsim = await GroupAccountsApi.GsimAccountsAsync(api, 9);
        var glim = await GroupAccountsApi.GlimAccountsAsync(api, 9);

        // Three reads, one per source, in the order asked.
        Assert.Equal(["GET groups/9/accounts", "GET groups/9/gsimaccounts", "GET groups/9/glimaccounts"], Calls(ledger));
        // Own account titles are product name then account number, loans listed before savings.
        Assert.Equal(["Group Loan 000000040", "Group Savings 000000050"], owned.Select(c => c.Title));
        // Badges are the status value then the kind of account.
        Assert.Equal(["Active", "Loan"], owned[0].Badges);
        // The savings balance 350000.4 is rounded to a whole number and grouped with commas,
        // 350,000, under a UGX label.
        Assert.Equal([F("Balance (UGX)", "350,000")], owned[1].Fields);
        // Card ids are the account ids, so a card can open its account.
        Assert.Equal([40L, 50L], owned.Select(c => c.Id));
        var saving = Assert.Single(gsim);
        // A GSIM child card is titled with its member's name and keeps the child account's id.
        Assert.Equal(("Nakato Sarah", 51L), (saving.Title, saving.Id));
        // The GSIM badge comes before the status, the reverse of the own accounts' order.
        Assert.Equal(["GSIM", "Active"], saving.Badges);
        // The parent GSIM account number is shown as the last field, after the child's own number,
        // product and balance.
        Assert.Equal([F("Account", "000000051"), F("Product", "Member Savings"), F("Balance (UGX)", "20,000"),
            F("GSIM Account", "GS-1")], saving.Fields);
        var loan = Assert.Single(glim);
        Assert.Equal(("Auma Grace", 41L), (loan.Title, loan.Id));
        Assert.Contains("GLIM", loan.Badges);
        // A GLIM child shows its principal rather than a balance, formatted the same way as
        // balances.
        Assert.Contains(F("Principal (UGX)", "500,000"), loan.Fields);
    }

    // Group governance and committee roles
    [Fact]
    public async Task GovernanceIsReadAndAmendedAndCommitteeRolesAssignedAndUnassigned()
    {
        // registrationDate arrives as a date array and renewalDate as an ISO string; both forms
        // must parse.
        var ledger = new FakeLedger()
            .On("GET", "groups/9/governance", """
                {"groupType":"LENDING_GROUP","legalCapacity":"REGISTERED","registeringAuthority":"Kampala City",
                 "registrationReference":"CBO/221","registrationDate":[2023,4,2],"renewalDate":"2026-04-01"}
                """)
            .On("PUT", "groups/9/governance", """{"resourceId":9}""")
            .On("GET", "groups/9?associations=all&template=true", """
                {"id":9,"groupRoles":[{"id":2,"clientId":21,"clientName":"Nakato Sarah","role":{"id":31,"name":"Chairperson"}}],
                 "activeClientMembers":[{"id":21,"displayName":"Nakato Sarah"},{"id":22,"displayName":"Auma Grace"}],
                 "availableRoles":[{"id":31,"name":"Chairperson"},{"id":32,"name":"Treasurer"}]}
                """)
            .On("POST", "groups/9?command=assignRole", """{"resourceId":9}""")
            .On("POST", "groups/9?command=unassignRole&roleId=2", """{"resourceId":9}""");
        var api = await ledger.SignedInAsync();

        var g = await GroupGovernanceApi.GovernanceAsync(api, 9);
        Assert.Equal(("LENDING_GROUP", "REGISTERED", "Kampala City", "CBO/221"),
            (g.GroupType, g.LegalCapacity, g.RegisteringAuthority, g.RegistrationReference));
        // Both date forms end up as plain DateTime values.
        Assert.Equal((new DateTime(2023, 4, 2), new DateTime(2026, 4, 1)), (g.RegistrationDate, g.RenewalDate));
        // Label maps a stored code to its display text through the GroupTypes table; an unknown
        // code comes back unchanged, as the later governance test shows.
        Assert.Equal("Borrowing Group", GroupGovernanceApi.Label(GroupGovernanceApi.GroupTypes, g.GroupType));
        // Governance is a record, so `with` copies it. The padded references are sent trimmed, and
        // the resolution reference, never given, goes out as "".
        var next = g with { RegistrationReference = " CBO/222 ", ConstitutionReference = "CON-1 " };
        Assert.Empty(GroupGovernanceApi.Validate(next));
        // The PUT sends the whole record back with yyyy-MM-dd dates and locale, not just the two
        // changed fields.
        await GroupGovernanceApi.UpdateGovernanceAsync(api, 9, next);

        // One GET of groups/9 with associations=all&template=true yields the roster of held roles,
        // the active members and the roles on offer.
        var (roster, members, roles) = await GroupGovernanceApi.CommitteeAsync(api, 9);
        // A roster entry keeps its own id (2) apart from the client id (21) and carries the role's
        // name.
        Assert.Equal([new GroupRole(2, 21, "Nakato Sarah", "Chairperson")], roster);
        Assert.Equal([new Option(21, "Nakato Sarah"), new Option(22, "Auma Grace")], members);
        Assert.Equal([new Option(31, "Chairperson"), new Option(32, "Treasurer")], roles);
        // Assigning gives the second member, 22, the second role, 32; the body keys are clientId
        // and role.
        await GroupGovernanceApi.AssignRoleAsync(api, 9, members[1].Id, roles[1].Id);
        // Unassigning uses the roster entry's id, 2, not the client's or the role's, and puts it
        // in the query as roleId.
        await GroupGovernanceApi.UnassignRoleAsync(api, 9, roster[0].Id);

        AssertBody("""
            {"groupType":"LENDING_GROUP","legalCapacity":"REGISTERED","registeringAuthority":"Kampala City",
             "registrationReference":"CBO/222","registrationDate":"2023-04-02","renewalDate":"2026-04-01",
             "constitutionReference":"CON-1","resolutionReference":"","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("PUT", "groups/9/governance"));
        AssertBody("""{"clientId":22,"role":32}""", ledger.Request("POST", "groups/9?command=assignRole"));
        // The unassign carries all its data in the query, so its body is an empty object.
        AssertBody("{}", ledger.Request("POST", "groups/9?command=unassignRole&roleId=2"));
    }

    // GLIM (group loan) application
    [Fact]
    public async Task AGlimApplicationPostsOneLoanPerChosenMemberInOneBatch()
    {
        // Only the first member's loan template (clientId 21) is primed, yet its terms appear in
        // the second member's loan below. The batch answer gives one part per request, each with
        // its status and a JSON string body.
        var ledger = new FakeLedger()
            .On("GET", "loans/template?groupId=9&templateType=jlgbulk", """{"productOptions":[{"id":3,"name":"Group Loan"}]}""")
            .On("GET", "groups/9?associations=activeClientMembers", """
                {"id":9,"activeClientMembers":[{"id":21,"displayName":"Nakato Sarah"},{"id":22,"displayName":"Auma Grace"}]}
                """)
            .On("GET", "loans/template?templateType=individual&clientId=21&productId=3", """
                {"numberOfRepayments":6,"repaymentEvery":1,"interestRatePerPeriod":2.5,
                 "transactionProcessingStrategyCode":"mifos-standard-strategy","termFrequency":6,
                 "termPeriodFrequencyType":{"id":2,"value":"Months"},"repaymentFrequencyType":{"id":2,"value":"Months"},
                 "interestType":{"id":1,"value":"Flat"}}
                """)
            .On("POST", "batches?enclosingTransaction=true", """
                [{"requestId":0,"statusCode":200,"body":"{\"loanId\":41}"},{"requestId":1,"statusCode":200,"body":"{\"loanId\":42}"}]
                """);
        var api = await ledger.SignedInAsync();

        // Group loan products come from the loan template with templateType=jlgbulk for the group.
        var products = await GroupAccountsApi.GroupLoanProductsAsync(api, 9);
        // Active members come from groups/9 with associations=activeClientMembers, each starting
        // with no principal.
        var members = await GroupAccountsApi.ActiveMembersAsync(api, 9);
        // Each chosen member gets a principal by copying with `with`, leaving the read list as it
        // was.
        var chosen = new List<GroupMemberShare> { members[0] with { Principal = 500000 }, members[1] with { Principal = 300000 } };
        // The true flag marks a loan application, which needs a principal for every chosen member.
        Assert.Empty(GroupAccountsApi.Validate(products[0].Id, chosen, true));
        await GroupAccountsApi.CreateGlimAsync(api, 9, products[0].Id, chosen, new DateTime(2025, 3, 3), new DateTime(2025, 3, 10));

        // Members read from the ledger compare equal to shares built from only an id and a name,
        // so Principal starts at its default.
        Assert.Equal([new GroupMemberShare(21, "Nakato Sarah"), new GroupMemberShare(22, "Auma Grace")], members);
        // The whole application goes out as one batch with enclosingTransaction=true, parsed here
        // to inspect its parts.
        var batch = JsonNode.Parse(ledger.Request("POST", "batches?enclosingTransaction=true").Body)!.AsArray();
        Assert.Equal(2, batch.Count);
        // The (string?) casts succeed only on JSON strings, so this also checks that request ids
        // are sent as "0" and "1" rather than numbers.
        Assert.Equal(["0", "1"], batch.Select(r => (string?)r!["requestId"]));
        // Every part posts to loans.
        Assert.All(batch, r => Assert.Equal(("POST", "loans"), ((string?)r!["method"], (string?)r["relativeUrl"])));
        // Member 22's loan: principal 300000 and totalLoan 800000 (500000 + 300000 over both
        // members), loanType glim and groupId 9. The template's termFrequency becomes
        // loanTermFrequency, and its frequency and interest types travel as their ids, 2 and 1.
        // Each part's body is itself a JSON string, hence the second parse.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""
            {"clientId":22,"productId":3,"loanType":"glim","principal":300000,"submittedOnDate":"2025-03-03",
             "expectedDisbursementDate":"2025-03-10","dateFormat":"yyyy-MM-dd","locale":"en",
             "numberOfRepayments":6,"repaymentEvery":1,"interestRatePerPeriod":2.5,
             "transactionProcessingStrategyCode":"mifos-standard-strategy","loanTermFrequencyType":2,
             "repaymentFrequencyType":2,"interestType":1,"loanTermFrequency":6,"groupId":9,"totalLoan":800000,
             "isParentAccount":true,"amortizationType":1,"syncDisbursementWithMeeting":false}
            """), JsonNode.Parse((string)batch[1]!["body"]!)), (string?)batch[1]!["body"]);
    }

    // GSIM (group savings) application
    [Fact]
    public async Task AGsimApplicationPostsEveryChosenMemberWithTheFirstAsParent()
    {
        var ledger = new FakeLedger()
            .On("GET", "savingsaccounts/template?groupId=9", """{"productOptions":[{"id":2,"name":"Member Savings"}]}""")
            .On("GET", "groups/9?associations=activeClientMembers", """
                {"activeClientMembers":[{"id":21,"displayName":"Nakato Sarah"},{"id":22,"displayName":"Auma Grace"}]}
                """)
            .On("POST", "savingsaccounts/gsim", """{"resourceId":60}""");
        var api = await ledger.SignedInAsync();

        // Savings products come from savingsaccounts/template for the group.
        var products = await GroupAccountsApi.GroupSavingsProductsAsync(api, 9);
        var members = await GroupAccountsApi.ActiveMembersAsync(api, 9);
        // The false flag marks a savings application, so members need no principal.
        Assert.Empty(GroupAccountsApi.Validate(products[0].Id, members, false));
        // All members go in one POST to savingsaccounts/gsim, not in a batch.
        await GroupAccountsApi.CreateGsimAsync(api, 9, products[0].Id, members, new DateTime(2025, 3, 3));

        Assert.Equal([new Option(2, "Member Savings")], products);
        // Every member gets the same product, group and date, with an empty charges list; only the
        // first is flagged isParentAccount.
        AssertBody("""
            {"clientArray":[
              {"clientId":21,"productId":2,"groupId":9,"isGSIM":true,"isParentAccount":true,"submittedOnDate":"2025-03-03",
               "dateFormat":"yyyy-MM-dd","monthDayFormat":"dd MMMM","locale":"en","charges":[]},
              {"clientId":22,"productId":2,"groupId":9,"isGSIM":true,"isParentAccount":false,"submittedOnDate":"2025-03-03",
               "dateFormat":"yyyy-MM-dd","monthDayFormat":"dd MMMM","locale":"en","charges":[]}]}
            """, ledger.Request("POST", "savingsaccounts/gsim"));
    }

    // View a share account and act on it
    [Fact]
    public async Task AnActiveShareAccountOffersItsActionsAndBuysMoreSharesAtTheMarketPrice()
    {
        // Status id 300 marks the account Active. The summary supplies the approved and pending
        // share counts, and purchasedShares becomes the transaction list.
        var ledger = new FakeLedger()
            .On("GET", "accounts/share/12", """
                {"id":12,"accountNo":"000000012","clientId":21,"clientName":"Nakato Sarah","productName":"Member Shares",
                 "status":{"id":300,"value":"Active","active":true},"currentMarketPrice":10000,
                 "summary":{"totalApprovedShares":25,"totalPendingForApprovalShares":5},
                 "purchasedShares":[{"id":70,"type":{"value":"Purchase"},"purchasedDate":[2025,1,20],
                                     "status":{"id":300,"value":"Approved"},"numberOfShares":25,"purchasedPrice":10000,"amount":250000}]}
                """)
            .On("GET", "paymenttypes", """
                [{"id":1,"name":"Bank"},{"id":2,"name":"Cash","isCashPayment":true},{"id":9,"name":"System","isSystemDefined":true}]
                """)
            .On("POST", "accounts/share/12?command=applyadditionalshares", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();

        var s = await GroupsAndShares.ShareAccountAsync(api, 12);
        // Approved and Pending are display strings taken from the summary counts.
        Assert.Equal(("Member Shares", "Active", "000000012", "Nakato Sarah", "25", "5"),
            (s.Product, s.Status, s.AccountNo, s.Customer, s.Approved, s.Pending));
        // Stage follows the status, UnitPrice is currentMarketPrice as a decimal, and ClientId is
        // kept for follow-on pages.
        Assert.Equal((ShareStage.Active, 10000m, 21L), (s.Stage, s.UnitPrice, s.ClientId));
        var line = Assert.Single(s.Transactions);
        // A transaction title joins its type and its date array, and its id is the purchase
        // entry's id.
        Assert.Equal(("Purchase, 20 Jan 2025", 70L), (line.Title, line.Id));
        // Price and amount get the UGX label and comma grouping; the share count stays plain.
        Assert.Equal([F("Shares", "25"), F("Price (UGX)", "10,000"), F("Amount (UGX)", "250,000")], line.Fields);
        // An Active account offers three actions, in the order the page lists them.
        var actions = SharesApi.ActionsFor(s.Stage);
        Assert.Equal(["Apply Additional Shares", "Redeem Shares", "Close"], actions.Select(a => a.Label));

        var types = await ClientCharges.PaymentTypesAsync(api);
        // Cash payments come first, then the rest; the system-defined type is left out, so Cash
        // (2) leads Bank (1) and 9 is dropped.
        Assert.Equal([new Option(2, "Cash"), new Option(1, "Bank")], types);
        // The note is passed but the expected body has no note key, so applying for additional
        // shares sends none. The unit price is the market price read above.
        await SharesApi.RunShareActionAsync(api, 12, actions[0], "2025-02-01", 4, s.UnitPrice, types[0].Id, "not asked");

        // The body carries the requested date with dateFormat and locale, 4 shares at 10000 each,
        // and the chosen payment type.
        AssertBody("""
            {"requestedDate":"2025-02-01","dateFormat":"yyyy-MM-dd","locale":"en","requestedShares":4,
             "unitPrice":10000,"paymentTypeId":2}
            """, ledger.Request("POST", "accounts/share/12?command=applyadditionalshares"));
    }

    // Modify a share application
    [Fact]
    public async Task ModifyingAShareApplicationRestoresItAndPutsTheChangedCount()
    {
        // The application holds a pending purchase (status 100, 10 shares) and an approved one
        // (status 300, 4 shares); the edit should restore the pending 10, not 4 or the total 14.
        var ledger = new FakeLedger()
            .On("GET", "products/share", """{"totalFilteredRecords":1,"pageItems":[{"id":2,"name":"Member Shares"}]}""")
            .On("GET", "paymenttypes", """[{"id":2,"name":"Cash","isCashPayment":true}]""")
            .On("GET", "accounts/share/12?template=true", """
                {"id":12,"clientId":21,"productId":2,"savingsAccountId":50,"timeline":{"submittedOnDate":[2025,1,20]},
                 "purchasedShares":[{"numberOfShares":10,"status":{"id":100}},{"numberOfShares":4,"status":{"id":300}}]}
                """)
            .On("GET", "accounts/share/template?clientId=21&productId=2", """
                {"clientSavingsAccounts":[{"id":50,"productName":"Ordinary Savings","accountNo":"000000050"}],
                 "currentMarketPrice":10000,"defaultShares":5}
                """)
            .On("PUT", "accounts/share/12", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();

        // Share products are read from pageItems of a paged answer.
        var products = await SharesApi.ShareProductsAsync(api);
        // The page loads payment types too, though an edit sends none.
        await ClientCharges.PaymentTypesAsync(api);
        // The application is read from accounts/share/12?template=true.
        var edit = await SharesApi.ShareApplicationAsync(api, 12);
        // The share template for the client and product gives the client's savings accounts, the
        // unit price and a default share count.
        var (accounts, unit, held) = await SharesApi.ShareTemplateAsync(api, edit.ClientId, products[0].Id);

        // Shares is 10 from the pending purchase, and SubmittedOn comes from the timeline's date
        // array.
        Assert.Equal((21L, 2L, 50L, 10, new DateTime(2025, 1, 20)),
            (edit.ClientId, edit.ProductId, edit.SavingsAccountId, edit.Shares, edit.SubmittedOn));
        // Savings account options are labelled product name then account number.
        Assert.Equal([new Option(50, "Ordinary Savings 000000050")], accounts);
        Assert.Equal((10000m, 5), (unit, held));
        // The count is raised from 10 to 12 before saving.
        edit.Shares = 12;
        // Editing does not ask for a payment type.
        Assert.Empty(SharesApi.Validate(edit, new DateTime(2025, 2, 1), create: false));
        // The PUT resends the whole application: submittedDate and applicationDate are both the
        // original submitted day, charges is empty, and the unit price passed in goes out as
        // unitPrice.
        await SharesApi.UpdateShareApplicationAsync(api, 12, edit, unit);

        AssertBody("""
            {"clientId":21,"productId":2,"submittedDate":"2025-01-20","applicationDate":"2025-01-20","requestedShares":12,
             "savingsAccountId":50,"locale":"en","dateFormat":"yyyy-MM-dd","charges":[],"unitPrice":10000}
            """, ledger.Request("PUT", "accounts/share/12"));
    }

    // Share mobile money and forms
    [Fact]
    public async Task AShareAccountsMobileMoneyIsListedAndAStuckPaymentResolved()
    {
        // The ledger gives statuses both as a code and as a label; the code NEEDS_ATTENTION drives
        // the flags checked below.
        var ledger = new FakeLedger()
            .On("GET", "accounts/share/12/mobile-money", """
                [{"id":88,"createdDate":[2025,2,3],"externalId":"MM-88","purposeLabel":"Share Purchase","msisdn":"256771234567",
                  "amount":40000,"status":"NEEDS_ATTENTION","statusLabel":"Needs Attention","requestedByName":"Ann Okello"}]
                """)
            .On("POST", "mobile-money-payments/88?command=resolve", """{"resourceId":88}""");
        var api = await ledger.SignedInAsync();

        // Payments are read from the account path prefix joined with the id and mobile-money, so
        // other account kinds reuse the call.
        var payments = await MobileMoneyApi.MobileMoneyAsync(api, "accounts/share", 12);
        var p = Assert.Single(payments);
        // The amount 40000 is shown as 40,000, and the created date array as day, short month name
        // and year.
        Assert.Equal(("Share Purchase", "40,000", "3 Feb 2025", "MM-88"), (p.Purpose, p.Amount, p.Created, p.ExternalId));
        // NEEDS_ATTENTION sets NeedsAttention and not InFlight.
        Assert.True(p.NeedsAttention);
        Assert.False(p.InFlight);
        // A resolution code, a transaction id and a note pass validation; the padding on the note
        // is not an error.
        Assert.Empty(MobileMoneyApi.ValidateResolve("POSTED", 901, " Posted at the branch "));
        // The payment's id addresses the resolve command, and the note is sent trimmed.
        await MobileMoneyApi.ResolveAsync(api, p.Id, "POSTED", 901, " Posted at the branch ");

        AssertBody("""{"resolution":"POSTED","transactionId":901,"note":"Posted at the branch"}""",
            ledger.Request("POST", "mobile-money-payments/88?command=resolve"));
        // A share account's signed forms are kept with its customer's documents.
        Assert.Equal("clients/21", FormTemplatesApi.SignedTarget(new FormRecord(21, null, null, 12))?.Prefix);
    }

    // Teller's own till: cash position and today's movements
    [Fact]
    public async Task MyTillShowsTheCashiersTotalsAndTodaysMovements()
    {
        // The cashier's dates come in both forms, array and string. The second transaction has
        // type id 999 and neither amount nor note.
        var ledger = new FakeLedger().On("GET", "tellers/my-till?limit=20", """
            {"cashier":{"tellerName":"Counter 1","officeName":"Kampala","staffName":"Okot Peter",
                        "startDate":[2025,2,1],"endDate":"2025-02-28"},
             "summary":{"sumCashAllocation":500000,"sumInwardCash":1234567.5,"sumOutwardCash":200000,"netCash":1534567.5,
                        "cashierTransactions":{"totalFilteredRecords":2,"pageItems":[
                          {"id":5,"txnType":{"id":101,"value":"Allocate Cash"},"txnAmount":500000,"txnDate":[2025,2,3],"txnNote":"Float"},
                          {"id":6,"txnType":{"id":999,"value":"Adjustment"},"txnDate":[2025,2,3]}]}}}
            """);
        var api = await ledger.SignedInAsync();

        // The till is read with a 20-movement limit in its query.
        var till = await PersonalApi.MyTillAsync(api);

        // A present cashier gives a till; the empty-sheet test shows a null cashier giving null.
        Assert.NotNull(till);
        // Period joins the start and end dates with "to", each as day, short month name and year.
        Assert.Equal(("Counter 1", "Kampala", "Okot Peter", "1 Feb 2025 to 28 Feb 2025"),
            (till.Teller, till.Office, till.Staff, till.Period));
        // Sums are rounded to whole UGX: 1234567.5 becomes 1,234,568 and the net 1534567.5 becomes
        // 1,534,568. Settled shows 0 because the answer carries no settled sum.
        Assert.Equal([
            F("Float Allocated (UGX)", "500,000"), F("Cash In (UGX)", "1,234,568"), F("Cash Out (UGX)", "200,000"),
            F("Settled (UGX)", "0"), F("Cash To Hold (UGX)", "1,534,568"),
        ], till.Summary);
        // Type id 101 is shown as Allocation rather than its given value, while the unknown id 999
        // falls back to its value; each title adds the date.
        Assert.Equal(["Allocation, 3 Feb 2025", "Adjustment, 3 Feb 2025"], till.Transactions.Select(t => t.Title));
        Assert.Equal([F("Amount (UGX)", "500,000"), F("Note", "Float")], till.Transactions[0].Fields);
        // A movement with neither amount nor note has no fields at all.
        Assert.Empty(till.Transactions[1].Fields);
    }

    // Generate a collection sheet (office, field officer, date)
    [Fact]
    public async Task ACollectionSheetListsEachCustomersLoanThenSavingsDues()
    {
        // One customer has a loan and two deposits while the other has nothing due; the sheet is
        // generated by a POST command rather than a GET.
        var ledger = new FakeLedger()
            .On("GET", "offices", """[{"id":5,"name":"Kampala"}]""")
            .On("GET", "groups/template?officeId=5&staffInSelectedOfficeOnly=true", """{"staffOptions":[{"id":7,"displayName":"Okot, Peter"}]}""")
            .On("GET", "paymenttypes", """[{"id":2,"name":"Cash","isCashPayment":true}]""")
            .On("POST", "collectionsheet?command=generateCollectionSheet", """
                {"dueDate":[2025,3,3],"clients":[
                  {"clientId":21,"clientName":"Nakato Sarah",
                   "loans":[{"loanId":40,"accountId":"000000040","productShortName":"BODA",
                             "principalDue":100000,"interestDue":20000,"feeDue":5000,"penaltyDue":0}],
                   "savings":[{"savingsId":50,"accountId":"000000050","productName":"Ordinary","dueAmount":10000,"depositAccountType":"Saving Deposit"},
                              {"savingsId":52,"accountId":"000000052","productName":"Goal","dueAmount":15000,"depositAccountType":"Recurring Deposit"}]},
                  {"clientId":22,"clientName":"Auma Grace","loans":[],"savings":[]}]}
                """);
        var api = await ledger.SignedInAsync();

        // The page loads offices, that office's staff and payment types first; the sheet itself
        // needs only the office, date and officer.
        var offices = await ClientsApi.OfficesAsync(api);
        var staff = await GroupOps.GroupStaffAsync(api, offices[0].Id, GroupKind.Group);
        await ClientCharges.PaymentTypesAsync(api);
        // The officer's id, 7, narrows the sheet, which is why staffId appears in the expected
        // body.
        var lines = await CollectionsApi.CollectionSheetAsync(api, 5, new DateTime(2025, 3, 3), staff[0].Id);

        AssertBody("""{"officeId":5,"transactionDate":"2025-03-03","dateFormat":"yyyy-MM-dd","locale":"en","staffId":7}""",
            ledger.Request("POST", "collectionsheet?command=generateCollectionSheet"));
        // A loan line's Due is principal + interest + fee + penalty, 100000 + 20000 + 5000 + 0 =
        // 125000. Savings lines take dueAmount, with deposit type 100 for a saving deposit and 300
        // for a recurring one. Loans come before savings, and the customer with no dues gives no
        // line.
        Assert.Equal([
            (21L, "Nakato Sarah", true, 40L, "BODA 000000040", 125000m, 100),
            (21L, "Nakato Sarah", false, 50L, "Ordinary 000000050", 10000m, 100),
            (21L, "Nakato Sarah", false, 52L, "Goal 000000052", 15000m, 300),
        ], lines.Select(l => (l.ClientId, l.Client, l.IsLoan, l.AccountId, l.Account, l.Due, l.DepositAccountType)));
        // Every line starts ticked, with Collect preset to its Due.
        Assert.All(lines, l => Assert.True(l.Include && l.Collect == l.Due));
    }

    // Post collections
    [Fact]
    public async Task PostingTheSheetSendsTickedLinesAsRepaymentsAndSavingsDues()
    {
        // The save answer is only checked for success; the test looks at what was posted.
        var ledger = new FakeLedger().On("POST", "collectionsheet?command=saveCollectionSheet", """{"resourceId":1}""");
        var api = await ledger.SignedInAsync();
        // Only loan 40 and savings 52 should travel: 41 is unticked and 50 collects 0. Loan 40
        // sends its Collect, 100000, not its Due, and Include is left at its ticked default.
        var lines = new List<CollectionLine>
        {
            new() { IsLoan = true, AccountId = 40, Due = 125000, Collect = 100000 },
            new() { IsLoan = true, AccountId = 41, Due = 50000, Collect = 50000, Include = false },
            new() { IsLoan = false, AccountId = 50, Due = 10000, Collect = 0 },
            new() { IsLoan = false, AccountId = 52, Due = 15000, Collect = 15000, DepositAccountType = 300 },
        };

        // The payment type, 2, is stamped on every sent entry, and the date goes out as both
        // transactionDate and actualDisbursementDate.
        await CollectionsApi.SaveCollectionSheetAsync(api, lines, new DateTime(2025, 3, 3), 2);

        // The repayments and savings dues stand beside the dates, as the ledger reads them.
        AssertBody("""
            {"dateFormat":"yyyy-MM-dd","locale":"en","transactionDate":"2025-03-03","actualDisbursementDate":"2025-03-03",
             "bulkRepaymentTransactions":[{"loanId":40,"transactionAmount":100000,"paymentTypeId":2}],
             "bulkSavingsDueTransactions":[{"savingsId":52,"transactionAmount":15000,"depositAccountType":300,"paymentTypeId":2}]}
            """, ledger.Request("POST", "collectionsheet?command=saveCollectionSheet"));
    }

    // Checker inbox: approve or reject maker-checker items
    [Fact]
    public async Task TheCheckerInboxListsPendingItemsAndApprovesOrRejectsThem()
    {
        // A task list spec pairs Load with a first action, Run, and an optional second, RunSecond,
        // each with its label and permission.
        var spec = TasksApi.CheckerInbox;
        var ledger = new FakeLedger()
            .On("GET", "makercheckers", """
                [{"id":31,"actionName":"CREATE","entityName":"CLIENT","maker":"bob","madeOnDate":1735725600000,
                  "officeName":"Head Office","resourceId":12}]
                """)
            .On("POST", "makercheckers/31?command=approve", """{"auditId":31}""")
            .On("POST", "makercheckers/31?command=reject", """{"auditId":31}""");
        var api = await ledger.SignedInAsync();

        // Load reads makercheckers and makes one card per pending item.
        var card = Assert.Single(await spec.Load(api));
        // Approve and reject both post to the item's id with a command and an empty body.
        await spec.Run(api, card.Id);
        await spec.RunSecond!(api, card.Id);

        // The title joins the action and entity names; the card id is the audit id.
        Assert.Equal(("CREATE CLIENT", 31L), (card.Title, card.Id));
        // Four fields in fixed order; Made On comes from a millisecond timestamp.
        Assert.Equal(["Made By", "Made On", "Office", "Resource"], card.Fields.Select(f => f.Key));
        // The resource id is shown as text.
        Assert.Equal(("Head Office", "12"), (card.Fields[2].Value, card.Fields[3].Value));
        Assert.Equal(("Approve", "CHECKER_SUPER_USER", "Reject", "CHECKER_SUPER_USER"),
            (spec.Action, spec.Permission, spec.Second, spec.SecondPermission));
        AssertBody("{}", ledger.Request("POST", "makercheckers/31?command=approve"));
        AssertBody("{}", ledger.Request("POST", "makercheckers/31?command=reject"));
    }

    // Client approval (activate pending clients)
    [Fact]
    public async Task PendingCustomersAreListedAndActivatedAsOfToday()
    {
        // Load asks for up to 1000 PENDING clients, and Run activates one as of today.
        var spec = TasksApi.ClientApproval;
        var ledger = new FakeLedger()
            .On("GET", "clients?limit=1000&status=PENDING", """
                {"totalFilteredRecords":1,"pageItems":[{"id":21,"accountNo":"000000021","displayName":"Nakato Sarah",
                  "officeName":"Kampala","timeline":{"submittedOnDate":[2025,1,3]}}]}
                """)
            .On("POST", "clients/21?command=activate", """{"clientId":21,"resourceId":21}""");
        var api = await ledger.SignedInAsync();

        var card = Assert.Single(await spec.Load(api));
        await spec.Run(api, card.Id);

        // The client card is titled with the display name.
        Assert.Equal(("Nakato Sarah", 21L), (card.Title, card.Id));
        Assert.Equal([F("Customer Number", "000000021"), F("Office", "Kampala"), F("Submitted On", "3 Jan 2025")], card.Fields);
        // Second is null, so this list offers no second action.
        Assert.Equal(("Activate", "ACTIVATE_CLIENT", null), (spec.Action, spec.Permission, spec.Second));
        AssertBody($$"""{"activationDate":"{{Today}}","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "clients/21?command=activate"));
    }

    // Loan approval queue
    [Fact]
    public async Task LoansAwaitingApprovalAreListedAndApprovedAsOfToday()
    {
        // Pending loans are status 100; approving sends today's date as approvedOnDate.
        var spec = TasksApi.LoanApproval;
        var ledger = new FakeLedger()
            .On("GET", "loans?limit=1000&status=100", """
                {"totalFilteredRecords":1,"pageItems":[{"id":40,"accountNo":"000000040","clientName":"Nakato Sarah",
                  "loanProductName":"Boda Loan","principal":1500000,"timeline":{"submittedOnDate":[2025,1,6]}}]}
                """)
            .On("POST", "loans/40?command=approve", """{"loanId":40,"resourceId":40}""");
        var api = await ledger.SignedInAsync();

        var card = Assert.Single(await spec.Load(api));
        await spec.Run(api, card.Id);

        // The loan card is titled client name then product name.
        Assert.Equal(("Nakato Sarah, Boda Loan", 40L), (card.Title, card.Id));
        // The principal is formatted in UGX, and the submitted date comes from the timeline array.
        Assert.Equal([F("Loan Number", "000000040"), F("Principal (UGX)", "1,500,000"), F("Submitted On", "6 Jan 2025")], card.Fields);
        Assert.Equal(("Approve", "APPROVE_LOAN"), (spec.Action, spec.Permission));
        AssertBody($$"""{"approvedOnDate":"{{Today}}","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "loans/40?command=approve"));
    }

    // Loan disbursal queue
    [Fact]
    public async Task ApprovedLoansAreListedAndDisbursedAsOfToday()
    {
        // Approved loans are status 200, and a card is built even from an item with only an id and
        // names.
        var spec = TasksApi.LoanDisbursal;
        var ledger = new FakeLedger()
            .On("GET", "loans?limit=1000&status=200", """{"pageItems":[{"id":41,"clientName":"Auma Grace","loanProductName":"Boda Loan"}]}""")
            .On("POST", "loans/41?command=disburse", """{"loanId":41}""");
        var api = await ledger.SignedInAsync();

        var card = Assert.Single(await spec.Load(api));
        await spec.Run(api, card.Id);

        Assert.Equal(("Disburse", "DISBURSE_LOAN"), (spec.Action, spec.Permission));
        // Disbursing sends today as actualDisbursementDate.
        AssertBody($$"""{"actualDisbursementDate":"{{Today}}","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "loans/41?command=disburse"));
    }

    // Reschedule requests: approve or reject
    [Fact]
    public async Task PendingReschedulesAreListedAndApprovedOrRejected()
    {
        // Pending reschedules come as a plain array; approve and reject send today under different
        // keys.
        var spec = TasksApi.Reschedules;
        var ledger = new FakeLedger()
            .On("GET", "rescheduleloans?command=pending", """
                [{"id":6,"clientName":"Nakato Sarah","loanAccountNumber":"000000040",
                  "rescheduleReasonCodeValue":{"id":1,"name":"Harvest delay"},"rescheduleFromDate":[2025,2,1]}]
                """)
            .On("POST", "rescheduleloans/6?command=approve", """{"resourceId":6}""")
            .On("POST", "rescheduleloans/6?command=reject", """{"resourceId":6}""");
        var api = await ledger.SignedInAsync();

        var card = Assert.Single(await spec.Load(api));
        await spec.Run(api, card.Id);
        await spec.RunSecond!(api, card.Id);

        // The title joins client name and loan account number; the reason is read from the reason
        // code's name.
        Assert.Equal(("Nakato Sarah, 000000040", 6L), (card.Title, card.Id));
        Assert.Equal([F("Reason", "Harvest delay"), F("Reschedule From", "1 Feb 2025")], card.Fields);
        Assert.Equal(("APPROVE_RESCHEDULELOAN", "REJECT_RESCHEDULELOAN"), (spec.Permission, spec.SecondPermission));
        AssertBody($$"""{"approvedOnDate":"{{Today}}","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "rescheduleloans/6?command=approve"));
        AssertBody($$"""{"rejectedOnDate":"{{Today}}","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "rescheduleloans/6?command=reject"));
    }

    // ---- Rules, branches and error paths the jobs rest on ----

    [Fact]
    public async Task ACentreTakesOnlyFreeGroupsOfItsOfficeAsGroupMembers()
    {
        // Free groups are asked with orphansOnly=true and a 200 limit for the office. The centre
        // template has no staff, and the created centre is read back with its groupMembers.
        var ledger = new FakeLedger()
            .On("GET", "groups?officeId=5&orphansOnly=true&limit=200", """{"totalFilteredRecords":1,"pageItems":[{"id":9,"name":"Kiwa Women"}]}""")
            .On("GET", "centers/template?officeId=5&staffInSelectedOfficeOnly=true", """{"staffOptions":[]}""")
            .On("POST", "centers", """{"resourceId":4}""")
            .On("GET", "centers/4?associations=groupMembers", """
                {"id":4,"name":"Mengo Centre","status":{"value":"Pending"},"groupMembers":[{"id":9,"name":"Kiwa Women","accountNo":"000000009"}]}
                """);
        var api = await ledger.SignedInAsync();

        var free = await GroupOps.FreeGroupsAsync(api, 5);
        // The Centre kind asks centers/template, and empty staffOptions gives an empty list.
        Assert.Empty(await GroupOps.GroupStaffAsync(api, 5, GroupKind.Centre));
        // No staff and Active left false, so the body below carries neither staffId nor
        // activationDate.
        var draft = new NewGroup { Name = "Mengo Centre", OfficeId = 5, SubmittedOn = new DateTime(2025, 1, 10) };
        draft.Members.AddRange(free.Select(g => g.Id));
        // The Centre kind posts to centers and sends members under groupMembers.
        var id = await GroupOps.CreateGroupAsync(api, draft, GroupKind.Centre);
        // Reading a centre asks for groupMembers instead of clientMembers.
        var centre = await GroupsAndShares.GroupAsync(api, id, GroupKind.Centre);

        Assert.Equal([new Option(9, "Kiwa Women")], free);
        // No staff and not active: neither staffId nor activationDate travels.
        AssertBody("""
            {"name":"Mengo Centre","officeId":5,"submittedOnDate":"2025-01-10","active":false,"dateFormat":"yyyy-MM-dd",
             "locale":"en","groupMembers":[9]}
            """, ledger.Request("POST", "centers"));
        // A centre with no staffId reads StaffId as null, and Pending status leaves Active false.
        Assert.Equal(("Mengo Centre", "Pending", false, (long?)null), (centre.Name, centre.Status, centre.Active, centre.StaffId));
        // Group members show their account number as Group Number instead of Client Number.
        Assert.Equal([F("Group Number", "000000009")], Assert.Single(centre.Members).Fields);
    }

    [Fact]
    public void GroupValidateNeedsANameOfficeAndDatesNotInTheFuture()
    {
        // today carries a time of day, so the rules compare dates: a SubmittedOn equal to
        // today.Date passes.
        var today = new DateTime(2025, 3, 3, 15, 0, 0);
        // A space-only name counts as blank, and with no office the messages come name first, then
        // office.
        Assert.Equal(["Name is required.", "Office is required."],
            GroupOps.Validate(new NewGroup { Name = " ", SubmittedOn = today.Date }, today));
        var g = new NewGroup
        {
            Name = "7 Stars", OfficeId = 5, SubmittedOn = new DateTime(2025, 3, 4),
            Active = true, ActivationDate = new DateTime(2025, 3, 2),
        };
        // Three rules fail at once, reported in order: a name starting with a digit, a submission
        // one day after today, and an activation one day before the submission.
        Assert.Equal([
            "Name must start with a letter.",
            "Submitted On cannot be in the future.",
            "Activation Date cannot be before Submitted On.",
        ], GroupOps.Validate(g, today));
        // With the name and submission fixed, an activation two days after today fails only the
        // future-date rule.
        g.Name = "Stars"; g.SubmittedOn = today.Date; g.ActivationDate = new DateTime(2025, 3, 5);
        Assert.Equal(["Activation Date cannot be in the future."], GroupOps.Validate(g, today));
        // An inactive group's activation date is not checked.
        g.Active = false;
        // Once inactive, the same future activation date passes.
        Assert.Empty(GroupOps.Validate(g, today));
    }

    [Fact]
    public async Task ARefusedCommandSurfacesTheLedgersOwnMessage()
    {
        // A 403 whose top-level message is generic and whose errors list holds the specific
        // reason.
        var ledger = new FakeLedger().On("POST", "groups/9?command=close", """
            {"developerMessage":"x","defaultUserMessage":"Validation errors exist.",
             "errors":[{"defaultUserMessage":"Group cannot be closed because of non-closed loans."}]}
            """, HttpStatusCode.Forbidden);
        var api = await ledger.SignedInAsync();

        // A refused command raises ApiException rather than returning a result.
        var error = await Assert.ThrowsAsync<ApiException>(() => GroupOps.CloseGroupAsync(api, GroupKind.Group, 9, "2025-06-30", 14));

        // The HTTP status is kept on the exception.
        Assert.Equal(403, error.Status);
        // The message is the first error's defaultUserMessage, not the top-level one or
        // developerMessage.
        Assert.Equal("Group cannot be closed because of non-closed loans.", error.Message);
    }

    [Fact]
    public async Task GovernanceDefaultsWhenNoneIsRecordedAndRequiresRegistrationOnlyWhenRegistered()
    {
        // An empty governance object stands for none recorded.
        var api = await new FakeLedger().On("GET", "groups/9/governance", "{}").SignedInAsync();

        // Reading still succeeds and fills in defaults.
        var g = await GroupGovernanceApi.GovernanceAsync(api, 9);

        // Defaults are VSLA and UNREGISTERED, and Registered is false for UNREGISTERED.
        Assert.Equal(("VSLA", "UNREGISTERED", false), (g.GroupType, g.LegalCapacity, g.Registered));
        // No registration date is invented for an unrecorded record.
        Assert.Null(g.RegistrationDate);
        // An unregistered group needs no registration details.
        Assert.Empty(GroupGovernanceApi.Validate(g));
        // A code missing from the table comes back as its own label.
        Assert.Equal("ODD", GroupGovernanceApi.Label(GroupGovernanceApi.LegalCapacities, "ODD"));
        // INCORPORATED counts as registered, so the blank authority and missing certificate number
        // now fail, and a 256-character reference is one over the 255 limit.
        var registered = g with { LegalCapacity = "INCORPORATED", RegisteringAuthority = "  ", ResolutionReference = new string('r', 256) };
        Assert.Equal([
            "Enter the registering authority.",
            "Enter the registration certificate number.",
            "References are at most 255 characters.",
        ], GroupGovernanceApi.Validate(registered));
    }

    [Fact]
    public async Task AGroupApplicationNeedsAProductMembersAndForALoanEveryPrincipal()
    {
        // A null product and no members give two messages, product first.
        Assert.Equal(["Product is required.", "Choose at least one member."], GroupAccountsApi.Validate(null, [], true));
        // The second member has no principal.
        var members = new[] { new GroupMemberShare(21, "Nakato Sarah", 500000), new GroupMemberShare(22, "Auma Grace") };
        // For a loan, one missing principal gives one message for all, not one per member.
        Assert.Equal(["Enter the principal for every chosen member."], GroupAccountsApi.Validate(3, members, true));
        // The same members pass for savings, where principals are not asked.
        Assert.Empty(GroupAccountsApi.Validate(3, members, false));

        // A group answered without active members has none to choose.
        var api = await new FakeLedger().On("GET", "groups/9?associations=activeClientMembers", """{"id":9}""").SignedInAsync();
        // A group answer without activeClientMembers gives an empty list rather than an error.
        Assert.Empty(await GroupAccountsApi.ActiveMembersAsync(api, 9));
    }

    [Fact]
    public async Task AGlimBatchWithAFailedLoanRaisesThatLoansMessage()
    {
        // An empty loan template still lets the batch be built. The second part fails with its own
        // status and an error list inside its string body.
        var ledger = new FakeLedger()
            .On("GET", "loans/template?templateType=individual&clientId=21&productId=3", "{}")
            .On("POST", "batches?enclosingTransaction=true", """
                [{"requestId":0,"statusCode":200,"body":"{}"},
                 {"requestId":1,"statusCode":403,"body":"{\"errors\":[{\"defaultUserMessage\":\"Principal exceeds the product maximum.\"}]}"}]
                """);
        var api = await ledger.SignedInAsync();

        // The batch as a whole answered 200, yet the failed part still raises.
        var error = await Assert.ThrowsAsync<ApiException>(() => GroupAccountsApi.CreateGlimAsync(api, 9, 3,
            [new GroupMemberShare(21, "Nakato Sarah", 500000), new GroupMemberShare(22, "Auma Grace", 90000000)],
            new DateTime(2025, 3, 3), new DateTime(2025, 3, 10)));

        // Status and message come from the failed part, 403 and its first error's text.
        Assert.Equal((403, "Principal exceeds the product maximum."), (error.Status, error.Message));
    }

    [Fact]
    public void ShareRulesAskForAPaymentTypeOnlyOnCreateAndSendOnlyTheFieldsAnActionTakes()
    {
        // Only the client and a submission one day after today are set, so every other rule fails.
        var a = new NewShareAccount { ClientId = 21, SubmittedOn = new DateTime(2025, 3, 4) };
        // Five messages in fixed order, ending with the future-date check.
        Assert.Equal([
            "Product is required.",
            "Number of shares must be more than zero.",
            "Choose the savings account for dividends and payments.",
            "Payment Type is required.",
            "Submitted On cannot be in the future.",
        ], SharesApi.Validate(a, new DateTime(2025, 3, 3)));
        // Fixing all but the share count and asking without create leaves only the zero-shares
        // message; payment type is no longer required.
        a.ProductId = 2; a.Shares = 0; a.SavingsAccountId = 50; a.SubmittedOn = new DateTime(2025, 3, 3);
        Assert.Equal(["Number of shares must be more than zero."], SharesApi.Validate(a, new DateTime(2025, 3, 3), create: false));

        var pending = SharesApi.ActionsFor(ShareStage.Pending);
        var approved = SharesApi.ActionsFor(ShareStage.Approved);
        // A closed account offers no actions.
        Assert.Empty(SharesApi.ActionsFor(ShareStage.Closed));
        // A blank note is left out; Undo Approval takes no date at all; Redeem asks no payment type.
        Assert.Equal(["approvedDate", "dateFormat", "locale"],
            SharesApi.ActionBody(pending[0], "2025-03-03", null, null, null, "  ").Keys);
        // Undo Approval gives an empty body even when a note and payment type are passed.
        Assert.Empty(SharesApi.ActionBody(approved[1], "", null, null, 2, "note"));
        // Active's second action is Redeem; with payment type 2 and a blank note, neither appears.
        var redeem = SharesApi.ActionBody(SharesApi.ActionsFor(ShareStage.Active)[1], "2025-03-03", 3, null, 2, "");
        // Keys keep insertion order: the date first, then its format and locale, then the share
        // count.
        Assert.Equal(["requestedDate", "dateFormat", "locale", "requestedShares"], redeem.Keys);
    }

    [Fact]
    public async Task AnEmptySheetAndNoTillAreReadAsNothingDue()
    {
        // A sheet answer without a clients key, and a till answer whose cashier is null.
        var ledger = new FakeLedger()
            .On("POST", "collectionsheet?command=generateCollectionSheet", """{"dueDate":[2025,3,3]}""")
            .On("GET", "tellers/my-till?limit=20", """{"cashier":null}""");
        var api = await ledger.SignedInAsync();

        // No clients means no lines; a null officer leaves staffId out of the body.
        Assert.Empty(await CollectionsApi.CollectionSheetAsync(api, 5, new DateTime(2025, 3, 3), null));
        // No field officer asks for the whole office.
        AssertBody("""{"officeId":5,"transactionDate":"2025-03-03","dateFormat":"yyyy-MM-dd","locale":"en"}""",
            ledger.Request("POST", "collectionsheet?command=generateCollectionSheet"));
        // A null cashier gives a null till rather than an empty one.
        Assert.Null(await PersonalApi.MyTillAsync(api));
    }

    [Fact]
    public async Task ATaskListWithNothingWaitingIsEmptyAndARefusedApprovalRaises()
    {
        // Nothing waiting comes as an empty pageItems for loans and as an object instead of an
        // array for reschedules; the refusal has only a top-level message.
        var ledger = new FakeLedger()
            .On("GET", "loans?limit=1000&status=100", """{"totalFilteredRecords":0,"pageItems":[]}""")
            .On("GET", "rescheduleloans?command=pending", """{"message":"none"}""")
            .On("POST", "loans/40?command=approve", """{"defaultUserMessage":"Loan cannot be approved before its submission date."}""",
                HttpStatusCode.BadRequest);
        var api = await ledger.SignedInAsync();

        // An empty pageItems gives an empty list.
        Assert.Empty(await TasksApi.LoanApproval.Load(api));
        // An answer that is not an array reads as an empty list, not an error.
        Assert.Empty(await TasksApi.Reschedules.Load(api));
        // Run raises ApiException when the ledger refuses the approval.
        var error = await Assert.ThrowsAsync<ApiException>(() => TasksApi.LoanApproval.Run(api, 40));
        // With no errors list, the message falls back to the top-level defaultUserMessage, and the
        // status is 400.
        Assert.Equal((400, "Loan cannot be approved before its submission date."), (error.Status, error.Message));
    }
}
