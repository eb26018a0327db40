// A plain stand-in for the ledger server, which no one can have here, so that Landedex's apps
// can be started and tried without one. It is not a ledger: it keeps no books, checks no rule,
// knows no endpoint beyond signing in, and forgets everything when it stops. Staff sign in as
// staff.json lists them; every other call under /api/v1 goes to one generic in-memory store
// keyed by path (see Store.cs).
//
// Start: dotnet run --project stubs/LedgerServer -- --urls http://127.0.0.1:5080

using System.Text.Json;
using System.Text.Json.Nodes;
using LedgerServer;

var app = WebApplication.CreateBuilder(args).Build();
var staff = JsonSerializer.Deserialize<StaffMember[]>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "staff.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
var sessions = new Sessions();
var store = new Store();
var api = app.MapGroup("/api/v1");

api.MapPost("/authentication", (SignIn request) =>
    staff.FirstOrDefault(s => string.Equals(s.Username, request.Username, StringComparison.OrdinalIgnoreCase))
        is { } member && request.Password is { } password && member.Accepts(password)
        ? Results.Json(Answer(sessions.Open(member)))
        : Error(401, "The username or password is wrong."));

api.MapPost("/authentication/refresh", (TokenRequest request) =>
    request.RefreshToken is { } token && sessions.Renew(token) is { } session
        ? Results.Json(Answer(session))
        : Error(401, "The session has ended. Sign in again."));

api.MapPost("/authentication/logout", (TokenRequest request) =>
{
    if (request.RefreshToken is { } token)
        sessions.Close(token);
    return Results.NoContent();
});

api.MapPost("/password-reset", (PasswordReset _) =>
    Results.Json(new { message = "This stand-in for the ledger sends no email. The staff it knows and their passwords are listed in the project's README." }));

api.Map("/{**path}", async (HttpContext http, string? path) =>
{
    var header = http.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.IsGood(header["Bearer ".Length..]))
        return Error(401, "Sign in to continue.");
    var (collection, id) = Store.Parse(path ?? "");
    var command = http.Request.Query["command"].ToString();
    switch (http.Request.Method, id)
    {
        case ("GET", null):
            return Results.Json(store.All(collection));
        case ("GET", { } item):
            return store.Item(collection, item) is { } found ? Results.Json(found) : NoSuchItem();
        case ("POST", null):
            if (await BodyOf(http.Request) is not { } body)
                return Error(400, "The body must be a JSON object.");
            if (command.Length > 0)
                body["lastCommand"] = command;
            return Resource(store.Add(collection, body));
        case ("POST", { } item):
            if (command.Length == 0)
                return Error(400, "A POST to an item needs a ?command=.");
            return store.Merge(collection, item, new JsonObject { ["lastCommand"] = command }) ? Resource(item) : NoSuchItem();
        case ("PUT", { } item):
            if (await BodyOf(http.Request) is not { } changes)
                return Error(400, "The body must be a JSON object.");
            return store.Merge(collection, item, changes) ? Resource(item) : NoSuchItem();
        case ("DELETE", { } item):
            return store.Remove(collection, item) ? Resource(item) : NoSuchItem();
        default:
            return Error(405, "Only an item (a path ending in its id) can be changed or deleted.");
    }
});

app.Run();

// The session as the ledger answers a sign-in or a refresh.
static object Answer(Session session) => new
{
    username = session.Staff.Username,
    userId = session.Staff.Id,
    accessToken = session.AccessToken,
    refreshToken = session.RefreshToken,
    accessTokenExpiresIn = (long)Sessions.AccessLife.TotalSeconds,
    tenantIdentifier = "default",
    firstname = session.Staff.Firstname,
    lastname = session.Staff.Lastname,
    officeName = session.Staff.OfficeName,
    roles = session.Staff.Roles.Select(name => new { name }),
    permissions = session.Staff.Permissions,
    shouldRenewPassword = false,
};

// The answer to a write: the id of the item it wrote.
static IResult Resource(long id) => Results.Json(new { resourceId = id });

static IResult NoSuchItem() => Error(404, "There is no such item.");

// An error in the ledger's shape: its status and a message a person can read.
static IResult Error(int status, string message) =>
    Results.Json(new { httpStatusCode = status, defaultUserMessage = message }, statusCode: status);

static async Task<JsonObject?> BodyOf(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

/// <summary>A sign-in as LedgerApi sends it.</summary>
record SignIn(string? Username, string? Password, string? DeviceLabel);

/// <summary>A refresh or a logout: the refresh token the session was issued.</summary>
record TokenRequest(string? RefreshToken);

/// <summary>A password-reset request: the email a link would go to.</summary>
record PasswordReset(string? Email);
