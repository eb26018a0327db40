/*
 * Drives the account-side Core calls against a FakeLedger that answers each registered method and
 * path with a canned body and status, then checks the paths and bodies that went out and the
 * records read back. Each test registers its answers with On first, then either builds a LedgerApi
 * directly, when the call must work without a session, or takes one from SignedInAsync. Afterwards
 * it reads the fake's Calls, Sent or Request. Sign-out's notice to the ledger goes out on a task
 * of its own, so SentAsync polls Sent for it instead of reading Sent once.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Landedex.Core.Tests.LedgerAsserts;

namespace Landedex.Core.Tests;

/// <summary>
/// The account jobs beside signing in: a password reset, signing out, the title bar's global
/// search, the dashboard, notifications and the user's own profile.
/// </summary>
public class AccountJobsTests
{
    /// <summary>
    /// Column headers of the Clients Search report, in the order the Report helper pairs them with
    /// each row's cells. The expected client hits are built from these cells: the id becomes the
    /// hit id, client_name the title, and customer_no, status and office_name the subtitle. So a
    /// row written for these tests must list its cells in this same order.
    /// </summary>
    static readonly string[] ClientColumns =
        ["client_id", "customer_no", "client_name", "id_no", "mobile_no", "status", "office_name", "submitted_date"];

    /// <summary>The query the Clients Search report and its count are asked with for a search text.</summary>
    static string ClientsQuery(string text, int rows) =>
        $"?R_officeId=-1&R_status=-1&R_search={text}&R_fromDate=&R_toDate=&R_maxResults={rows}&R_offsetRows=0";

    /// <summary>
    /// Suffix of every global search path: the resource list and exactMatch=false. The fake matches
    /// whole paths, so this must agree character for character with what GlobalSearch sends, or the
    /// search answers registered below are never used.
    /// </summary>
    const string Resources = "&resource=clients,clientIdentifiers,groups,loans,savings,shares&exactMatch=false";

    // Reset password
    [Fact]
    public async Task AResetPostsTheTrimmedEmailWithoutASessionAndShowsTheLedgersMessage()
    {
        // The reset answer's message is what RequestPasswordResetAsync hands back, unchanged.
        var ledger = new FakeLedger().On("POST", "password-reset",
            """{"message":"If ann@example.test has an account, a reset link is on its way."}""");
        // A LedgerApi built straight on the fake with no sign-in, because the reset must go out
        // without a session; the last assertion checks that none was opened by it.
        var api = new LedgerApi(new HttpClient(ledger), FakeLedger.Root);

        // The address has spaces on both sides; the expected body shows they are trimmed before
        // sending.
        var message = await api.RequestPasswordResetAsync("  ann@example.test ");

        AssertBody("""{"email":"ann@example.test"}""", ledger.Request("POST", "password-reset"));
        Assert.Equal("If ann@example.test has an account, a reset link is on its way.", message);
        Assert.Null(api.Session);
    }

    /// <summary>
    /// Three answers lacking a usable message all give the fixed wording: an empty object, a
    /// message that is a number rather than a string, and a body that is not JSON at all. A
    /// refusal, by contrast, surfaces as an ApiException that keeps the HTTP status and the
    /// defaultUserMessage from the errors array.
    /// </summary>
    [Fact]
    public async Task AResetAnswerWithoutAMessageReadsTheFixedWordingAndARefusalCarriesTheLedgersMessage()
    {
        var ledger = new FakeLedger();
        var api = new LedgerApi(new HttpClient(ledger), FakeLedger.Root);
        // The reset route is registered again on each pass. The refusal further down relies on a
        // later On for the same method and path replacing the earlier answer.
        foreach (var body in new[] { "{}", """{"message":7}""", "Accepted" })
        {
            ledger.On("POST", "password-reset", body);
            Assert.Equal("If this email belongs to an account, a reset link is on its way.",
                await api.RequestPasswordResetAsync("ann@example.test"));
        }

        ledger.On("POST", "password-reset",
            """{"errors":[{"defaultUserMessage":"Too many reset requests. Try again in an hour."}]}""",
            HttpStatusCode.TooManyRequests);
        // The 429 is not swallowed into the fixed wording: only a successful answer falls back to
        // it.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.RequestPasswordResetAsync("ann@example.test"));
        Assert.Equal(429, error.Status);
        Assert.Equal("Too many reset requests. Try again in an hour.", error.Message);
    }

    // Sign out
    [Fact]
    public async Task SignOutDropsTheSessionAtOnceAndTellsTheLedgerItsRefreshToken()
    {
        // clients/7 is registered only so that, if a call did reach the fake after sign-out, it
        // would get an answer. The last assertion shows it never does.
        var ledger = new FakeLedger()
            .On("POST", "authentication/logout", "{}")
            .On("GET", "clients/7", """{"id":7}""");
        // SignedInAsync opens a session whose refresh token is r1, which the logout body has to
        // echo.
        var api = await ledger.SignedInAsync();

        // SignOut is not awaited. The session is gone as soon as it returns, while the logout
        // notice is sent in the background.
        api.SignOut();

        Assert.Null(api.Session);
        // SentAsync waits for the notice, which may not yet have reached the fake when SignOut
        // returns.
        AssertBody("""{"refreshToken":"r1"}""", await SentAsync(ledger, "POST", "authentication/logout"));
        // No call goes out on the ended session.
        var error = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync("clients/7"));
        // The call fails locally with 401 and the sign-in prompt rather than going out without a
        // token.
        Assert.Equal((401, "Sign in to continue."), (error.Status, error.Message));
        Assert.DoesNotContain(ledger.Sent.ToArray(), s => s.Path == "clients/7");
    }

    /// <summary>
    /// A sign-in answer carrying only an accessToken gives a session with no refresh token. Signing
    /// out of it clears the session and tells the ledger nothing.
    /// </summary>
    [Fact]
    public async Task ASessionWithoutARefreshTokenSignsOutWithoutTellingTheLedger()
    {
        var ledger = new FakeLedger().On("POST", "authentication", """
            {"accessToken":"t1","userId":1,"firstname":"Ann","lastname":"Okello","permissions":[],"roles":[]}
            """);
        // Signs in directly rather than through SignedInAsync, so that the answer without a
        // refreshToken is the one the session is built from.
        var api = new LedgerApi(new HttpClient(ledger), FakeLedger.Root);
        await api.SignInAsync("ann@example.test", "secret");

        api.SignOut();
        // Leaves 100 ms for a background logout, had one been started, to reach the fake before
        // Sent is checked.
        await Task.Delay(100);

        Assert.Null(api.Session);
        // The sign-in itself is the only request the fake ever saw.
        Assert.Equal(["authentication"], ledger.Sent.ToArray().Select(s => s.Path));
    }

    /// <summary>Waits for a request sent from a task of its own (sign-out's notice).</summary>
    static async Task<SentRequest> SentAsync(FakeLedger ledger, string method, string path)
    {
        // 200 polls 10 ms apart give the request about two seconds to arrive before the test fails
        // with a message naming the method and path.
        for (var i = 0; i < 200; i++)
        {
            if (ledger.Sent.ToArray().FirstOrDefault(s => s.Method == method && s.Path == path) is { } sent)
                return sent;
            await Task.Delay(10);
        }
        throw new Xunit.Sdk.XunitException($"{method} {path} was never sent.");
    }

    // Live search of records
    [Fact]
    public async Task LiveSearchAsksTheDirectoryAndBothSpellingsAndBandsTheHitsBySection()
    {
        // Four answers: the client report with one row, its count, and two global searches. The
        // second search is the same text title-cased, with its first letter raised.
        var ledger = new FakeLedger()
            .On("GET", "runreports/Clients Search" + ClientsQuery("jane", 4), Report(ClientColumns,
                [7, "000000007", "Jane Akello", "CM900", "256772000007", "Active", "Head Office", "2024-01-05"]))
            .On("GET", "runreports/Clients Search Count" + ClientsQuery("jane", 5000), Report(["total_count"], [1]))
            .On("GET", "search?query=jane" + Resources, """
                [{"entityType":"SHARE","entityId":12,"entityName":"Ordinary Shares","entityAccountNo":"000000012","parentName":"Jane Akello"},
                 {"entityType":"CLIENT","entityId":7,"entityName":"Jane Akello","entityAccountNo":"000000007",
                  "entityStatus":{"id":300,"value":"Active"},"parentName":"Head Office"},
                 {"entityType":"LOAN","entityId":31,"entityName":"Boda Loan","entityAccountNo":"000000031",
                  "entityStatus":{"id":300,"value":"Active"},"parentName":"Jane Akello"},
                 {"entityType":"SAVING","entityId":44,"subEntityType":"depositAccountType.fixedDeposit",
                  "entityName":"Fixed 12 Months","entityAccountNo":"000000044","parentName":"Jane Akello"},
                 {"entityType":"CLIENTIDENTIFIER","entityId":90,"entityName":"CM123","entityAccountNo":"000000009",
                  "parentId":9,"parentName":"Janet Auma"},
                 {"entityType":"STAFF","entityId":2,"entityName":"Jane Staff"}]
                """)
            .On("GET", "search?query=Jane" + Resources, """
                [{"entityType":"CENTER","entityId":4,"entityName":"Jane's Centre","entityAccountNo":"C004","parentName":"Gulu"},
                 {"entityType":"SAVING","entityId":45,"subEntityType":"depositAccountType.savingsDeposit",
                  "entityName":"Wallet","entityAccountNo":"000000045","entityStatus":{"value":"Active"},"parentName":"Jane Akello"}]
                """);
        // The ledger answers the share hit first, yet the expected hits list it last. Hits are
        // banded into sections in a fixed order: Customers, Groups, Loans, Savings and Deposits,
        // Shares. The staff hit has no section and is dropped. Savings hits take their kind from
        // subEntityType, so a fixed deposit opens as fixeddeposit and an ordinary deposit as
        // savingsaccount.
        var api = await ledger.SignedInAsync();

        // The 4 is the row limit, sent to the report as R_maxResults=4; the count report is asked
        // with 5000.
        var hits = await GlobalSearch.GlobalSearchAsync(api, "jane", 4);

        // The four calls go out in this order: report, count, search as typed, search title-cased.
        // The title-cased search is made only because its text differs from the typed one.
        Assert.Equal([
            "GET runreports/Clients Search" + ClientsQuery("jane", 4),
            "GET runreports/Clients Search Count" + ClientsQuery("jane", 5000),
            "GET search?query=jane" + Resources,
            "GET search?query=Jane" + Resources,
        ], ledger.Calls.Select(c => $"{c.Method} {c.Path}"));
        // The directory's copy of client 7 is kept; the identifier stands for its client.
        Assert.Equal([
            new SearchHit("Customers", "client", 7, "Jane Akello", "000000007 · Active · Head Office"),
            new SearchHit("Customers", "client", 9, "Janet Auma", "ID CM123 · 000000009"),
            new SearchHit("Groups", "center", 4, "Jane's Centre", "Centre · C004 · Gulu"),
            new SearchHit("Loans", "loan", 31, "Boda Loan 000000031", "Jane Akello · Active"),
            new SearchHit("Savings and Deposits", "fixeddeposit", 44, "Fixed 12 Months 000000044", "Jane Akello"),
            new SearchHit("Savings and Deposits", "savingsaccount", 45, "Wallet 000000045", "Jane Akello · Active"),
            new SearchHit("Shares", "shareaccount", 12, "Ordinary Shares 000000012", "Jane Akello"),
        ], hits);
    }

    // All results page
    [Fact]
    public async Task TheAllResultsPageAsksForTwentyFiveAndKeepsThemAll()
    {
        // Six client rows with ids 1 to 6, each listing its cells in ClientColumns order.
        var rows = Enumerable.Range(1, 6).Select(i => new object?[]
            { i, $"00000000{i}", $"Okello {i}", "", "", "Active", "Head Office", "2024-01-05" }).ToArray();
        // Only one global search is registered, because the query already starts with a capital,
        // so title-casing does not change it.
        var ledger = new FakeLedger()
            .On("GET", "runreports/Clients Search" + ClientsQuery("Okello", 25), Report(ClientColumns, rows))
            .On("GET", "runreports/Clients Search Count" + ClientsQuery("Okello", 5000), Report(["total_count"], [6]))
            .On("GET", "search?query=Okello" + Resources, "[]");
        var api = await ledger.SignedInAsync();

        // Asks for 25 rows; all six come back as client hits, in report order.
        var hits = await GlobalSearch.GlobalSearchAsync(api, "Okello", 25);

        Assert.Equal(Enumerable.Range(1, 6).Select(i => (long)i), hits.Select(h => h.Id));
        Assert.All(hits, h => Assert.Equal(("Customers", "client"), (h.Section, h.Kind)));
        // A query already in title case is asked only once.
        Assert.Single(ledger.Calls, c => c.Path.StartsWith("search?"));
    }

    /// <summary>
    /// The report and the typed search both answer 500. GlobalSearchAsync still returns, built only
    /// from the sources that answered: the count and the title-cased search.
    /// </summary>
    [Fact]
    public async Task ASearchSourceTheLedgerRefusesAnswersEmptyAndTheOthersStillShow()
    {
        var ledger = new FakeLedger()
            .On("GET", "runreports/Clients Search" + ClientsQuery("boda", 4),
                """{"defaultUserMessage":"Report failed."}""", HttpStatusCode.InternalServerError)
            .On("GET", "runreports/Clients Search Count" + ClientsQuery("boda", 5000), Report(["total_count"], [0]))
            .On("GET", "search?query=boda" + Resources,
                """{"defaultUserMessage":"Search failed."}""", HttpStatusCode.InternalServerError)
            .On("GET", "search?query=Boda" + Resources, """
                [{"entityType":"LOAN","entityId":31,"entityName":"Boda Loan","entityAccountNo":"000000031","parentName":"Jane Akello"},
                 {"entityType":"CLIENTIDENTIFIER","entityId":90,"entityName":"X1","parentName":"No Owner"}]
                """);
        var api = await ledger.SignedInAsync();

        // Called without a row limit.
        var hits = await GlobalSearch.GlobalSearchAsync(api, "boda");

        // An identifier with no owning client cannot open anything and is dropped.
        Assert.Equal([new SearchHit("Loans", "loan", 31, "Boda Loan 000000031", "Jane Akello")], hits);
    }

    // View KPIs by period and office
    [Fact]
    public async Task TheDashboardAsksForThePeriodAndOfficeAndReadsEachTileAgainstThePeriodBefore()
    {
        // One dashboard answer with current and previous figures, chosen so that each tile tests a
        // branch. There is a rise, a fall, a zero base, a negative base, and figures missing
        // altogether.
        var ledger = new FakeLedger().On("GET", "dashboard?period=month&officeId=3", """
            {"period":"month","fromDate":"2024-06-01","toDate":"2024-06-30",
             "offices":[{"id":1,"name":"Head Office"},{"id":3,"name":"Gulu"}],
             "balances":{"loanOutstanding":1200000,"borrowers":40,"savingsBalance":900000},
             "previousBalances":{"loanOutstanding":1000000,"borrowers":40,"savingsBalance":1000000},
             "quality":{"outstanding":1200000,"atRisk30":120000,"atRisk90":60000,"provision":5000},
             "previousQuality":{"provision":4000},
             "portfolio":{"overdue":30000,"awaitingApproval":2},
             "collections":{"due":400000,"paid":300000},
             "income":{"income":500000,"expenses":300000,"surplus":-100000},
             "previousIncome":{"income":0,"expenses":300000,"surplus":-200000}}
            """);
        var api = await ledger.SignedInAsync();
        // Periods[2] is the month entry; only its first element, the value sent as period, is
        // used.
        var (period, _) = DashboardApi.Periods[2];

        // Office 3 is sent as officeId=3 beside the period.
        var view = await DashboardApi.DashboardAsync(api, period, 3);

        Assert.Equal("dashboard?period=month&officeId=3", ledger.Calls.Single().Path);
        // ISO dates come back as day, short month name and year.
        Assert.Equal(("month", "1 Jun 2024", "30 Jun 2024"), (view.Period, view.FromDate, view.ToDate));
        Assert.Equal([new Option(1, "Head Office"), new Option(3, "Gulu")], view.Offices);
        // Six sections in this fixed order, whatever figures the answer carries.
        Assert.Equal(["Loan Portfolio", "Activity", "Collections", "Savings And Funding", "Income", "Outreach"],
            view.Sections.Select(s => s.Title));
        DashboardTile Tile(string section, string label) =>
            view.Sections.Single(s => s.Title == section).Tiles.First(t => t.Label == label);
        // 1,200,000 now against 1,000,000 before: (1,200,000 − 1,000,000) / 1,000,000 = +20%. A
        // rise in outstanding counts as good.
        Assert.Equal(new DashboardTile("Outstanding (UGX)", "1,200,000", "+20% on the period before", true),
            Tile("Loan Portfolio", "Outstanding (UGX)"));
        // 120,000 at risk of 1,200,000 outstanding is 10%. With no previous figure to compare,
        // Change is null.
        Assert.Equal(new DashboardTile("Portfolio At Risk 30 Days", "10%", null, true), Tile("Loan Portfolio", "Portfolio At Risk 30 Days"));
        // More provision is bad news; a fall in savings is flagged as one.
        Assert.Equal(new DashboardTile("Loan Loss Provision (UGX)", "5,000", "+25% on the period before", false),
            Tile("Loan Portfolio", "Loan Loss Provision (UGX)"));
        // 900,000 against 1,000,000 is −10%, and a fall in savings is flagged as not good.
        Assert.Equal(new DashboardTile("Savings Balance (UGX)", "900,000", "-10% on the period before", false),
            Tile("Savings And Funding", "Savings Balance (UGX)"));
        // 300,000 paid of 400,000 due is a 75% collection rate.
        Assert.Equal("75%", Tile("Collections", "Collection Rate").Value);
        // A zero base is new rather than an infinite rise; a negative base keeps the sign right.
        Assert.Equal("New this period", Tile("Income", "Income (UGX)").Change);
        // −100,000 against −200,000: the difference of +100,000, divided by the base's size of
        // 200,000, gives +50% and counts as good. Dividing by the signed base would have read
        // −50%.
        Assert.Equal(("-100,000", "+50% on the period before", true),
            (Tile("Income", "Surplus (UGX)").Value, Tile("Income", "Surplus (UGX)").Change, Tile("Income", "Surplus (UGX)").ChangeIsGood));
        // A figure the ledger left out reads 0, with nothing to compare.
        Assert.Equal(new DashboardTile("Women", "0", null, true), Tile("Outreach", "Women"));
    }

    [Fact]
    public async Task AllOfficesSendsNoOfficeAndAnEmptyPeriodReadsWithoutFailing()
    {
        var ledger = new FakeLedger().On("GET", "dashboard?period=today", """{"period":"today"}""");
        var api = await ledger.SignedInAsync();

        // Both −1 and null mean all offices. Neither sends an officeId, as the two identical paths
        // below show.
        var all = await DashboardApi.DashboardAsync(api, "today", -1);
        var none = await DashboardApi.DashboardAsync(api, "today", null);

        Assert.Equal(["dashboard?period=today", "dashboard?period=today"], ledger.Calls.Select(c => c.Path));
        // The answer lists no offices, so Offices is an empty list rather than null.
        Assert.Empty(all.Offices);
        // With nothing due, the third Collections tile reads No instalments due instead of a rate
        // over a zero base.
        Assert.Equal("No instalments due", none.Sections.Single(s => s.Title == "Collections").Tiles[2].Value);
        // With no outstanding to divide by, portfolio at risk reads 0% rather than failing.
        Assert.Equal("0%", none.Sections[0].Tiles.Single(t => t.Label == "Portfolio At Risk 90 Days").Value);

        ledger.On("GET", "dashboard?period=week", """{"defaultUserMessage":"The dashboard is not set up."}""",
            HttpStatusCode.BadRequest);
        var error = await Assert.ThrowsAsync<ApiException>(() => DashboardApi.DashboardAsync(api, "week", null));
        // A 400 whose body has a top-level defaultUserMessage surfaces that message as the
        // exception's.
        Assert.Equal("The dashboard is not set up.", error.Message);
    }

    // Read notifications
    [Fact]
    public async Task NotificationsListNewAndEarlierThenMarkReadAndClear()
    {
        var ledger = new FakeLedger()
            .On("GET", "notifications?isRead=false&limit=200", """
                {"totalFilteredRecords":1,"pageItems":[
                  {"id":5,"objectType":"loan","objectId":31,"action":"approved","content":"Loan 000000031 was approved",
                   "isRead":false,"createdAt":"2024-06-05 10:11:12"}]}
                """)
            .On("GET", "notifications?isRead=true&limit=200", """
                {"totalFilteredRecords":2,"pageItems":[
                  {"id":5,"objectType":"loan","objectId":31,"content":"Loan 000000031 was approved","isRead":true,"createdAt":[2024,6,5]},
                  {"id":4,"objectType":"savingsAccount","objectId":44,"content":"Deposit of UGX 50,000","isRead":true,"createdAt":"2024-06-04"}]}
                """)
            .On("PUT", "notifications", "{}")
            .On("PUT", "notifications/5", "{}")
            .On("DELETE", "notifications/4", "{}")
            .On("DELETE", "notifications", "");
        var api = await ledger.SignedInAsync();

        // Unread and read notifications are fetched by separate calls, each with isRead set and a
        // limit of 200.
        var unread = await PersonalApi.NotificationsAsync(api, false);
        var read = await PersonalApi.NotificationsAsync(api, true);
        await PersonalApi.MarkNotificationsReadAsync(api);
        // unread[0].Id is 5, so marking that single notification goes to notifications/5.
        await PersonalApi.MarkNotificationReadAsync(api, unread[0].Id);
        // read[1].Id is 4, so clearing that single notification deletes notifications/4.
        await PersonalApi.ClearNotificationAsync(api, read[1].Id);
        await PersonalApi.ClearNotificationsAsync(api);

        // The type is objectType with its first letter raised and the rest lowered, so
        // savingsAccount reads Savingsaccount. The date comes from createdAt whether that is a
        // date-time string, a date string or a [year, month, day] array. objectType and objectId
        // are kept raw so the record can be opened.
        Assert.Equal(new Notification(5, "Loan 000000031 was approved", "Loan", "5 Jun 2024", false, "loan", 31), unread.Single());
        Assert.Equal(new Notification(4, "Deposit of UGX 50,000", "Savingsaccount", "4 Jun 2024", true, "savingsAccount", 44), read[1]);
        // NotificationTypeLabel gives the readable label for a raw entity, so savingsAccount
        // becomes Savings Account.
        Assert.Equal("Savings Account", PersonalApi.NotificationTypeLabel(read[1].Entity));
        Assert.Equal([
            "GET notifications?isRead=false&limit=200", "GET notifications?isRead=true&limit=200",
            "PUT notifications", "PUT notifications/5", "DELETE notifications/4", "DELETE notifications",
        ], ledger.Calls.Select(c => $"{c.Method} {c.Path}"));
        // Marking all notifications read sends an empty JSON object as its body.
        AssertBody("{}", ledger.Request("PUT", "notifications"));
    }

    [Fact]
    public async Task ANotificationPageWithoutItemsIsEmptyAndOneWithoutARecordOpensNothing()
    {
        // The unread page has no pageItems at all. The read page's one item has no objectId,
        // isRead or createdAt.
        var ledger = new FakeLedger()
            .On("GET", "notifications?isRead=false&limit=200", """{"totalFilteredRecords":0}""")
            .On("GET", "notifications?isRead=true&limit=200",
                """{"pageItems":[{"id":9,"objectType":"report","content":"Month-end report ready"}]}""");
        var api = await ledger.SignedInAsync();

        Assert.Empty(await PersonalApi.NotificationsAsync(api, false));
        var note = (await PersonalApi.NotificationsAsync(api, true)).Single();

        // The missing fields read as an empty date, false for isRead, and 0 for the object id.
        Assert.Equal(new Notification(9, "Month-end report ready", "Report", "", false, "report", 0), note);
        // An entity with no known label gives an empty label rather than a raw name.
        Assert.Equal("", PersonalApi.NotificationTypeLabel(note.Entity));
    }

    // View my profile
    [Fact]
    public async Task TheProfileReadsTheSignedInUsersRecord()
    {
        var ledger = new FakeLedger().On("GET", "users/1", """
            {"id":1,"username":"ann","firstname":"Ann","lastname":"Okello","email":"ann@example.test",
             "officeId":1,"officeName":"Head Office",
             "selectedRoles":[{"id":1,"name":"Admin","description":"All functions"},{"id":2,"name":"Teller"}]}
            """);
        var api = await ledger.SignedInAsync();

        // The UserId comes from the session SignedInAsync opened, which is 1; hence the request to
        // users/1.
        var profile = await PersonalApi.ProfileAsync(api, api.Session!.UserId);

        Assert.Equal("users/1", ledger.Calls.Single().Path);
        // Name joins the first and last names with a space, and Office is officeName.
        Assert.Equal(("Ann Okello", "ann@example.test", "Head Office"), (profile.Name, profile.Email, profile.Office));
        // A role without a description reads as an empty string.
        Assert.Equal([("Admin", "All functions"), ("Teller", "")], profile.Roles);
    }

    // Change my password
    [Fact]
    public async Task ChangingThePasswordPutsBothEntriesOnTheUser()
    {
        var ledger = new FakeLedger().On("PUT", "users/1", """{"officeId":1,"resourceId":1}""");
        var api = await ledger.SignedInAsync();

        // ValidatePassword returns no messages when both entries are present and equal.
        Assert.Empty(PersonalApi.ValidatePassword("N3w-secret", "N3w-secret"));
        await PersonalApi.ChangePasswordAsync(api, api.Session!.UserId, "N3w-secret", "N3w-secret");

        // Both entries go in a PUT to the user's own record, under password and repeatPassword.
        AssertBody("""{"password":"N3w-secret","repeatPassword":"N3w-secret"}""", ledger.Request("PUT", "users/1"));
    }

    [Fact]
    public async Task APasswordIsCheckedBeforeSendingAndTheLedgersRefusalIsShown()
    {
        // Each broken rule adds its own message, required first and mismatch second. An empty
        // password beside x breaks both.
        Assert.Equal(["New Password is required.", "The two passwords do not match."], PersonalApi.ValidatePassword("", "x"));
        // The comparison is case-sensitive: secret and Secret do not match.
        Assert.Equal(["The two passwords do not match."], PersonalApi.ValidatePassword("secret", "Secret"));

        var ledger = new FakeLedger().On("PUT", "users/1", """
            {"defaultUserMessage":"Validation errors exist.",
             "errors":[{"defaultUserMessage":"The password must be at least 8 characters."}]}
            """, HttpStatusCode.BadRequest);
        var api = await ledger.SignedInAsync();
        // ChangePasswordAsync is called here without ValidatePassword. The refusal surfaces with
        // the message from the errors array, not the top-level Validation errors exist, and keeps
        // the 400.
        var error = await Assert.ThrowsAsync<ApiException>(() => PersonalApi.ChangePasswordAsync(api, 1, "short", "short"));
        Assert.Equal((400, "The password must be at least 8 characters."), (error.Status, error.Message));
    }
}
