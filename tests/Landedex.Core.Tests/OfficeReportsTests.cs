/*
 * Tests for the fund mapping search and the collected amounts report, run against a fake ledger
 * that answers given method and path pairs with canned JSON and records each call. Each async test
 * sets up the fake, signs in, calls one api method, then checks both what was sent and what was
 * read back. Validate is tested on its own, since it works from the query alone and needs no
 * server.
 */
using System.Text.Json.Nodes;

namespace Landedex.Core.Tests;

/// <summary>
/// Two office views: fund mapping (the ad hoc loan search — what Validate rejects, what is sent,
/// how the groups read) and a day's collected amounts by staff member.
/// </summary>
public class OfficeReportsTests
{
    /// <summary>
    /// Both sides are parsed before comparing, so property order and spacing in the sent body don't
    /// matter; the raw body is the failure message.
    /// </summary>
    static void AssertBody(string expected, SentRequest sent) =>
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expected), JsonNode.Parse(sent.Body)), sent.Body);

    [Fact]
    public void FundMappingValidateAsksForTheValuesOfTickedConditions()
    {
        // A fresh query ticks neither condition, so it is complete as it stands.
        Assert.Empty(FundMappingApi.Validate(new FundMappingQuery()));

        // Three faults at once: dates reversed, minimum above maximum, and an amount condition
        // with no amount. Each gives one message, in the order asserted below.
        var query = new FundMappingQuery
        {
            From = new DateTime(2025, 3, 2), To = new DateTime(2025, 3, 1),
            ByPercentage = true, MinPercentage = 50, MaxPercentage = 10,
            ByAmount = true, AmountCondition = ">=",
        };
        Assert.Equal([
            "The from date is after the to date.",
            "The minimum outstanding percentage is above the maximum.",
            "Enter the outstanding amount.",
        ], FundMappingApi.Validate(query));

        // With the dates equal and the range put right, only the negative amount is left to
        // report.
        query.To = query.From; query.MaxPercentage = 60; query.Amount = -5;
        Assert.Equal(["The outstanding amount cannot be negative."], FundMappingApi.Validate(query));
        // A zero amount passes, and once the percentage condition is unticked its missing minimum
        // is no longer asked for.
        query.ByPercentage = false; query.MinPercentage = null; query.Amount = 0;
        Assert.Empty(FundMappingApi.Validate(query));
    }

    [Fact]
    public async Task FundMappingOffersTheTemplatesOfficesAndProducts()
    {
        // The template reply gives both lists, each entry read as an Option of id and name.
        var ledger = new FakeLedger().On("GET", "search/template", """
            {"offices":[{"id":1,"name":"Head Office"},{"id":2,"name":"Gulu"}],
             "loanProducts":[{"id":5,"name":"Boda Loan"}]}
            """);
        var api = await ledger.SignedInAsync();

        var (offices, products) = await api.FundMappingTemplateAsync();

        // Both lists come from this one call.
        Assert.Equal("search/template", ledger.Calls.Single().Path);
        Assert.Equal([new Option(1, "Head Office"), new Option(2, "Gulu")], offices);
        Assert.Equal([new Option(5, "Boda Loan")], products);
    }

    [Fact]
    public async Task FundMappingSendsTheSearchAndReadsOneRowPerOfficeAndProduct()
    {
        // The second row has no outstanding amount or percentage, to show how missing values are
        // read.
        var ledger = new FakeLedger().On("POST", "search/advance", """
            [{"officeName":"Head Office","loanProductName":"Boda Loan","count":4,"loanOutStanding":1250000.4,"percentage":41.666},
             {"officeName":"Gulu","loanProductName":"Boda Loan","count":1}]
            """);
        var api = await ledger.SignedInAsync();
        var query = new FundMappingQuery
        {
            Statuses = ["active"], Products = [5], Offices = [],
            DateOption = "disbursalDate", From = new DateTime(2025, 1, 1), To = new DateTime(2025, 3, 31),
            ByPercentage = true, MinPercentage = 10, MaxPercentage = 50,
            ByAmount = true, AmountCondition = "<=", Amount = 2_000_000,
        };

        var rows = await api.FundMappingAsync(query);

        // No office chosen leaves the offices out, as the server refuses an empty list.
        AssertBody("""
            {"entities":["loans"],"loanStatus":["active"],"loanProducts":[5],
             "loanDateOption":"disbursalDate","loanFromDate":"2025-01-01","loanToDate":"2025-03-31",
             "includeOutStandingAmountPercentage":true,"outStandingAmountPercentageCondition":"between",
             "minOutStandingAmountPercentage":10,"maxOutStandingAmountPercentage":50,
             "includeOutstandingAmount":true,"outstandingAmountCondition":"<=","outstandingAmount":2000000,
             "dateFormat":"yyyy-MM-dd","locale":"en"}
            """, ledger.Request("POST", "search/advance"));
        // 1250000.4 shows as "1,250,000", with group separators and no decimals, and 41.666 shows
        // as "41.67%"; the missing values come back as empty strings.
        Assert.Equal([
            new FundMappingRow("Head Office", "Boda Loan", 4, "1,250,000", "41.67%"),
            new FundMappingRow("Gulu", "Boda Loan", 1, "", ""),
        ], rows);
    }

    [Fact]
    public async Task CollectedAmountsAskTheReportForTheOfficeDayAndStaff()
    {
        // The report name keeps its space in the path, and the date goes out as yyyy-MM-dd.
        const string Everyone = "runreports/Collected Amounts?R_officeId=2&R_date=2025-03-05&R_staffId=-1&genericResultSet=false";
        const string Staff9 = "runreports/Collected Amounts?R_officeId=2&R_date=2025-03-05&R_staffId=9&genericResultSet=false";
        var ledger = new FakeLedger()
            .On("GET", Everyone, """
                [{"staff_name":"Ann Okello","collected_amount":150000.5},{"staff_name":"Peter Mugisha","collected_amount":"250000"}]
                """)
            .On("GET", Staff9, "[]");
        var api = await ledger.SignedInAsync();

        // The 15:30 time here and the midnight date below give the same date parameter.
        var all = await api.CollectedAmountsAsync(2, new DateTime(2025, 3, 5, 15, 30, 0), null);
        var one = await api.CollectedAmountsAsync(2, new DateTime(2025, 3, 5), 9);

        // No staff member is the reports' "All", -1; the time of day is not sent.
        Assert.Equal([Everyone, Staff9], ledger.Calls.Select(c => c.Path));
        // The amount is read whether it arrives as a JSON number or a string, so "250000" becomes
        // 250000m.
        Assert.Equal([new CollectionStaff("Ann Okello", 150000.5m), new CollectionStaff("Peter Mugisha", 250000m)], all.Staff);
        // The total is the sum of the staff rows: 150000.5 + 250000 = 400000.5.
        Assert.Equal(400000.5m, all.Total);
        Assert.Empty(one.Staff);
        // An empty report gives no rows and a total of zero.
        Assert.Equal(0m, one.Total);
    }
}
