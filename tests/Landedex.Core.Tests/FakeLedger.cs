using System.Net;
using System.Text;
using Landedex.Core;

namespace Landedex.Core.Tests;

/// <summary>One request as the fake ledger received it.</summary>
public sealed record SentRequest(string Method, string Path, string Body);

/// <summary>
/// The test's own fake of the ledger: it answers the requests a test expects with JSON the
/// test wrote, answers 404 to any other, and records every request it was sent.
/// </summary>
public sealed class FakeLedger : HttpMessageHandler
{
    public const string Root = "http://ledger.test/api/v1/";

    private readonly List<(string Method, string Path, HttpStatusCode Status, string Json)> answers = [];

    /// <summary>Every request, in the order sent, with its path relative to the API root.</summary>
    public List<SentRequest> Sent { get; } = [];

    /// <summary>Answers <paramref name="method"/> <paramref name="path"/> (path and query, relative to the root) with the JSON given.</summary>
    public FakeLedger On(string method, string path, string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        answers.Add((method, path, status, json));
        return this;
    }

    /// <summary>The requests other than sign-in.</summary>
    public IEnumerable<SentRequest> Calls => Sent.Where(s => s.Path != "authentication");

    /// <summary>The one request sent with this method and path.</summary>
    public SentRequest Request(string method, string path) => Sent.Single(s => s.Method == method && s.Path == path);

    /// <summary>A LedgerApi over this fake, signed in through <see cref="LedgerApi.SignInAsync"/>.</summary>
    public async Task<LedgerApi> SignedInAsync(params string[] permissions)
    {
        var granted = string.Join(",", (permissions.Length == 0 ? ["ALL_FUNCTIONS"] : permissions).Select(p => $"\"{p}\""));
        On("POST", "authentication", $$"""
            {"accessToken":"t1","refreshToken":"r1","accessTokenExpiresIn":3600,"tenantIdentifier":"default",
             "userId":1,"firstname":"Ann","lastname":"Okello","officeName":"Head Office",
             "permissions":[{{granted}}],"roles":[{"name":"Admin"}]}
            """);
        var api = new LedgerApi(new HttpClient(this), Root);
        await api.SignInAsync("ann@example.test", "secret");
        return api;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.PathAndQuery[new Uri(Root).AbsolutePath.Length..];
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Sent.Add(new SentRequest(request.Method.Method, Uri.UnescapeDataString(path), body));
        // The latest answer given for a request wins, so a test can change what the ledger says.
        var match = answers.LastOrDefault(a => a.Method == request.Method.Method && a.Path == Uri.UnescapeDataString(path));
        return match.Json is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            {
                Content = new StringContent("""{"defaultUserMessage":"Not found."}""", Encoding.UTF8, "application/json")
            }
            : new HttpResponseMessage(match.Status) { Content = new StringContent(match.Json, Encoding.UTF8, "application/json") };
    }
}

/// <summary>The checks the job tests share on what was sent and the report answers they give.</summary>
public static class LedgerAsserts
{
    /// <summary>The request's JSON body equals the expected JSON, whatever the order of its keys.</summary>
    public static void AssertBody(string expected, SentRequest sent) =>
        Assert.True(System.Text.Json.Nodes.JsonNode.DeepEquals(
            System.Text.Json.Nodes.JsonNode.Parse(expected), System.Text.Json.Nodes.JsonNode.Parse(sent.Body)), sent.Body);

    /// <summary>A stretchy report's answer in the ledger's shape: column headers and positional rows.</summary>
    public static string Report(string[] columns, params object?[][] rows) => System.Text.Json.JsonSerializer.Serialize(new
    {
        columnHeaders = columns.Select(c => new { columnName = c }),
        data = rows.Select(r => new { row = r }),
    });

    /// <summary>A card as the page shows it: title, badges and "label: value" rows.</summary>
    public static void AssertCard(string title, string[] badges, string[] fields, RecordCard card)
    {
        Assert.Equal(title, card.Title);
        Assert.Equal(badges, card.Badges);
        Assert.Equal(fields, card.Fields.Select(f => $"{f.Key}: {f.Value}"));
    }

    /// <summary>A JSON answer as the parsers take it.</summary>
    public static System.Text.Json.JsonElement Json(string json) => System.Text.Json.JsonDocument.Parse(json).RootElement;

    /// <summary>Every request but sign-in, as "METHOD path", in the order sent.</summary>
    public static string[] Calls(FakeLedger ledger) => ledger.Calls.Select(c => $"{c.Method} {c.Path}").ToArray();
}
