/*
 * Drives the SACCO appropriation calls of LedgerApi and the static helpers of AppropriationsApi.
 * The reading tests script JSON answers on a FakeLedger and compare the parsed records. The helper
 * tests call YearEnds, Validate and Body directly, with no server. The write tests check the
 * method, path and JSON body each call sends. Year2024 is the shared template that Validate and
 * the template read are measured against.
 */
using System.Text.Json.Nodes;

namespace Landedex.Core.Tests;

/// <summary>
/// The SACCO year end: listing appropriations, the template a proposal starts from, what Validate
/// rejects, and what proposing, posting and deleting send.
/// </summary>
public class YearEndTests
{
    /// <summary>
    /// Compares the JSON by structure with JsonNode.DeepEquals, so key order and spacing in the
    /// sent body don't matter. On failure the actual body is shown.
    /// </summary>
    static void AssertBody(string expected, SentRequest sent) =>
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(expected), JsonNode.Parse(sent.Body)), sent.Body);

    /// <summary>
    /// Surplus 10,000,000 with a 20% reserve rate, a 2,000,000 reserve floor and a 1,000,000 cap on
    /// the share transfer fund. It is not yet appropriated and offers one share product.
    /// </summary>
    static readonly AppropriationTemplate Year2024 = new("2024-12-31", 10_000_000, 20m, 2_000_000, 1_000_000, false,
        [new Option(3, "Ordinary Shares")]);

    [Fact]
    public async Task TheListReadsEachAppropriationWhicheverWayItsDateComes()
    {
        // The first entry gives its date as a year, month, day array and its surplus with
        // decimals. The second gives a string date and leaves most fields out, which must read as
        // 0, null or empty text.
        var ledger = new FakeLedger().On("GET", "sacco/appropriations", """
            [{"id":7,"yearEnd":[2024,12,31],"surplus":10000000.000000,"statutoryReserve":2000000,"shareTransferFund":500000,
              "educationFund":500000,"dividend":5000000,"shareProductId":3,"shareProductName":"Ordinary Shares",
              "resolution":"AGM 2025/4","status":"POSTED","proposedBy":"maker","postedBy":"checker",
              "journalTransactionId":"P42","dividendId":11},
             {"id":8,"yearEnd":"2023-12-31","surplus":4000000,"statutoryReserve":800000,"status":"PROPOSED","proposedBy":"maker"}]
            """);
        var api = await ledger.SignedInAsync();

        var list = await api.AppropriationsAsync();

        Assert.Equal("sacco/appropriations", ledger.Calls.Single().Path);
        Assert.Equal(new Appropriation(7, "2024-12-31", 10_000_000, 2_000_000, 500_000, 500_000, 5_000_000, 3,
            "Ordinary Shares", "AGM 2025/4", "POSTED", "maker", "checker", "P42", 11), list[0]);
        Assert.True(list[0].Posted);
        // Retained is what the split leaves of the surplus: 10,000,000 less 2,000,000, 500,000,
        // 500,000 and 5,000,000 gives 2,000,000.
        Assert.Equal(2_000_000, list[0].Retained);
        Assert.Equal(new Appropriation(8, "2023-12-31", 4_000_000, 800_000, 0, 0, 0, null, "", "", "PROPOSED",
            "maker", "", "", null), list[1]);
        Assert.False(list[1].Posted);
    }

    [Fact]
    public async Task OneAppropriationIsReadByItsId()
    {
        var ledger = new FakeLedger().On("GET", "sacco/appropriations/8",
            """{"id":8,"yearEnd":"2023-12-31","surplus":4000000,"status":"PROPOSED"}""");
        var api = await ledger.SignedInAsync();

        var a = await api.AppropriationAsync(8);

        Assert.Equal((8L, "2023-12-31", 4_000_000L), (a.Id, a.YearEnd, a.Surplus));
    }

    [Fact]
    public async Task TheTemplateIsAskedForTheChosenYearOrTheServersDefault()
    {
        const string Template = """
            {"yearEnd":[2024,12,31],"surplus":10000000,"statutoryReservePercent":20,"minimumStatutoryReserve":2000000,
             "maximumShareTransferFund":1000000,"alreadyAppropriated":false,
             "shareProductOptions":[{"id":3,"name":"Ordinary Shares"}]}
            """;
        var ledger = new FakeLedger()
            .On("GET", "sacco/appropriations/template", Template)
            .On("GET", "sacco/appropriations/template?yearEnd=2023-12-31",
                """{"yearEnd":"2023-12-31","surplus":0,"alreadyAppropriated":true}""");
        var api = await ledger.SignedInAsync();

        var latest = await api.AppropriationTemplateAsync(null);
        var earlier = await api.AppropriationTemplateAsync("2023-12-31");

        Assert.Equal(["sacco/appropriations/template", "sacco/appropriations/template?yearEnd=2023-12-31"],
            ledger.Calls.Select(c => c.Path));
        // The parsed share products are swapped in before the whole record is compared, because
        // the list is checked on its own by content on the next line.
        Assert.Equal(Year2024 with { ShareProducts = latest.ShareProducts }, latest);
        Assert.Equal([new Option(3, "Ordinary Shares")], latest.ShareProducts);
        Assert.Equal(("2023-12-31", 0L, true), (earlier.YearEnd, earlier.Surplus, earlier.AlreadyAppropriated));
        // A template without shareProductOptions must give an empty list, not null.
        Assert.Empty(earlier.ShareProducts);
    }

    [Fact]
    public void YearEndsOfferTheTemplatesYearThenTheOnesBefore()
    {
        // The template's month and day are offered for its year and the four years before it. A
        // date that doesn't parse comes back alone.
        Assert.Equal(["2024-12-31", "2023-12-31", "2022-12-31", "2021-12-31", "2020-12-31"],
            AppropriationsApi.YearEnds("2024-12-31"));
        Assert.Equal("2023-06-30", AppropriationsApi.YearEnds("2024-06-30")[1]);
        Assert.Equal(["soon"], AppropriationsApi.YearEnds("soon"));
    }

    [Fact]
    public void ValidateHoldsTheSplitToTheTemplatesLimits()
    {
        // This split passes. The reserve meets its 2,000,000 floor, the fund is under its cap, the
        // parts total 8,000,000 of the 10,000,000 surplus, and a product and resolution are given.
        Assert.Empty(AppropriationsApi.Validate(Year2024, 2_000_000, 500_000, 500_000, 5_000_000, 3, "AGM 2025/4"));

        // Each rule fails here, and the messages must come in this order. The reserve of 1,000,000
        // is under the floor, and the fund of 1,500,000 is over the cap. The total of 11,000,000
        // is over the surplus, the 8,000,000 dividend has no product, and the resolution is blank.
        Assert.Equal([
            "The statutory reserve is at least UGX 2,000,000.",
            "The share transfer fund is at most UGX 1,000,000.",
            "The amounts add up to more than the surplus of UGX 10,000,000.",
            "Choose the share product paying the dividend.",
            "Enter the AGM resolution.",
        ], AppropriationsApi.Validate(Year2024, 1_000_000, 1_500_000, 500_000, 8_000_000, null, "  "));

        // With no dividend, a missing product gives no message, and the -1 fund still totals under
        // the surplus, so only these two messages remain.
        Assert.Equal([
            "This year's surplus has already been appropriated.",
            "No amount can be negative.",
        ], AppropriationsApi.Validate(Year2024 with { AlreadyAppropriated = true }, 2_000_000, -1, 0, 0, null, "AGM"));
        Assert.Contains("There is no surplus to appropriate for this year.",
            AppropriationsApi.Validate(Year2024 with { Surplus = 0, MinimumStatutoryReserve = 0 }, 0, 0, 0, 0, null, "AGM"));
    }

    [Fact]
    public async Task ProposingPostsTheSplitAndGivesTheNewId()
    {
        var ledger = new FakeLedger().On("POST", "sacco/appropriations", """{"resourceId":12}""");
        var api = await ledger.SignedInAsync();

        // The spaces around the resolution are expected to be trimmed in the body, and the
        // resourceId of the answer is the id returned.
        var id = await api.ProposeAsync(
            AppropriationsApi.Body("2024-12-31", 2_000_000, 500_000, 500_000, 5_000_000, 3, " AGM 2025/4 "));
        await api.ProposeAsync(AppropriationsApi.Body("2024-12-31", 2_000_000, 0, 0, 0, null, "AGM 2025/5"));

        Assert.Equal(12, id);
        var sent = ledger.Calls.ToList();
        AssertBody("""
            {"yearEnd":"2024-12-31","statutoryReserve":2000000,"shareTransferFund":500000,"educationFund":500000,
             "dividend":5000000,"shareProductId":3,"resolution":"AGM 2025/4","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, sent[0]);
        // Without a dividend product the id is left out, not sent as null.
        AssertBody("""
            {"yearEnd":"2024-12-31","statutoryReserve":2000000,"shareTransferFund":0,"educationFund":0,
             "dividend":0,"resolution":"AGM 2025/5","dateFormat":"yyyy-MM-dd","locale":"en"}
            """, sent[1]);
    }

    [Fact]
    public async Task PostingAndDeletingGoToTheAppropriation()
    {
        var ledger = new FakeLedger()
            .On("POST", "sacco/appropriations/7?command=post", """{"resourceId":7}""")
            .On("DELETE", "sacco/appropriations/8", """{"resourceId":8}""");
        var api = await ledger.SignedInAsync();

        await api.PostAppropriationAsync(7);
        await api.DeleteAppropriationAsync(8);

        // Posting is a command on the appropriation's own path, and deleting uses the bare path.
        Assert.Equal([("POST", "sacco/appropriations/7?command=post"), ("DELETE", "sacco/appropriations/8")],
            ledger.Calls.Select(c => (c.Method, c.Path)));
    }
}
