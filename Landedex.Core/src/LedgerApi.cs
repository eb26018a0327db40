using System.Net.Http.Json;

namespace Landedex.Core;

/// <summary>
/// Every call to the system. The apps hold no Fineract login: staff sign in with a
/// username and password the system checks against the people in the ledger, and every
/// call carries the token that answers came with. The token is renewed while it can
/// silently, so a long session never asks twice; when it can no longer be renewed the
/// system answers it out — and a sale, a repayment or a return that actually reached the
/// ledger is never sent twice. A request that fails because the connection dropped halfway
/// is settled again next time with the same receipt, so the system can tell the money never
/// moved and accepts it once; the moment an answer says it did not happen, its receipts are
/// spent and the next attempt is a new one.
/// </summary>
public sealed class LedgerApi(HttpClient http, string baseUrl = LedgerApi.ProductionUrl)
{
    private HttpClient client = http;
    private readonly string root = baseUrl.TrimEnd('/') + "/";
    private readonly SemaphoreSlim refreshLock = new(1, 1);

    /// <summary>The ledger this application works against: Landedex's own, on the internet.</summary>
    public const string ProductionUrl = "https://ledger.example/api/v1";

    /// <summary>How close to the end of a token's life a request renews it rather than risk losing it mid-flight.</summary>
    internal static readonly TimeSpan RefreshAhead = TimeSpan.FromSeconds(60);

    /// <summary>The device the shop identifies itself with on every write: the machine's own name, in ASCII.</summary>
    internal static readonly string Device =
        "Windows PC " + HeaderSafe(Environment.MachineName);

    internal static readonly string OperatingSystem =
        HeaderSafe(System.Runtime.InteropServices.RuntimeInformation.OSDescription);

    /// <summary>The staff member's own standing, shaped and read by the server alone.</summary>
    public StaffSession? Session { get; private set; }

    /// <summary>Signs in with a staff username and password; the session is kept for the life of the application.</summary>
    public async Task<StaffSession> SignInAsync(string email, string password, CancellationToken ct = default)
    {
        using var response = await client.PostAsJsonAsync(root + "authentication",
            new { username = email, password, deviceLabel = "desktop" }, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // A 401 is given one fixed wording so the message never depends on what the server said
        // about which half was wrong.
        if (!response.IsSuccessStatusCode)
            throw response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                ? new ApiException(401, "The email or password is wrong.")
                : ErrorFrom((int)response.StatusCode, body);
        // A successful answer can still hold a second-factor challenge instead of a session; it is
        // thrown so the caller starts the second half.
        if (ParseChallenge(body) is { } challenge)
            throw challenge;
        Session = ParseSession(body, email);
        return Session;
    }

    /// <summary>
    /// The second half of signing in: the six-digit code the authenticator app shows, with
    /// the challenge the first half gave back. Recovery codes and fresh enrolment come at
    /// the end; each is told to the user once, here, and never again.
    /// </summary>
    public async Task<(StaffSession Session, IReadOnlyList<string> RecoveryCodes)> SignInWithCodeAsync(
        string email, string challengeToken, string? code, string? recoveryCode, CancellationToken ct = default)
    {
        using var response = await client.PostAsJsonAsync(root + "authentication/totp",
            new { challengeToken, code, recoveryCode, deviceLabel = "desktop" }, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw ErrorFrom((int)response.StatusCode, body);
        using var document = System.Text.Json.JsonDocument.Parse(body);
        // Blank recovery codes are dropped; a missing or non-array field gives an empty list.
        var codes = Items(document.RootElement, "recoveryCodes")
            .Select(c => c.GetString() ?? "")
            .Where(c => c.Length > 0)
            .ToList();
        Session = ParseSession(body, email);
        return (Session, codes);
    }

    /// <summary>The two-step challenge's first half backing off: it needs a second factor.</summary>
    internal static TwoFactorRequiredException? ParseChallenge(string json)
    {
        // An empty body is read as an empty object, so it yields no challenge instead of a parse
        // error.
        using var document = System.Text.Json.JsonDocument.Parse(json.Length == 0 ? "{}" : json);
        var root = document.RootElement;
        if (!root.TryGetProperty("twoFactorRequired", out var required) ||
            required.ValueKind != System.Text.Json.JsonValueKind.True)
            return null;
        // A challenge without its token cannot be finished, so it is reported as an unreadable
        // answer instead of a half-built exception.
        return new TwoFactorRequiredException(
            Text(root, "challengeToken") ?? throw new ApiException(500, "The server's answer could not be read."),
            root.TryGetProperty("twoFactorSetupRequired", out var setup) &&
                setup.ValueKind == System.Text.Json.JsonValueKind.True,
            Text(root, "secret"), Text(root, "otpauthUri"));
    }

    /// <summary>
    /// Asks the server to email a reset link. It always answers the same — a reset only
    /// ever reaches the inbox of an account that exists, and the sign-in screen says as
    /// much, so nothing wants to learn from the difference.
    /// </summary>
    public async Task<string> RequestPasswordResetAsync(string email,
        CancellationToken ct = default)
    {
        using var response = await client.PostAsJsonAsync(root + "password-reset",
            new { email = email.Trim() }, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw ErrorFrom((int)response.StatusCode, body);
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var message) &&
                message.ValueKind == System.Text.Json.JsonValueKind.String)
                return message.GetString()!;
        }
        catch (System.Text.Json.JsonException)
        {
        }
        // Used whenever the success body has no string message or is not JSON.
        return "If this email belongs to an account, a reset link is on its way.";
    }

    /// <summary>
    /// Ends the rights the console holds and tells the system to let go of this session.
    /// The notification is made best-effort — ignoring the answer either way — and from a
    /// task of its own so that closing the account window never waits on the network, and
    /// never hangs on it either.
    /// </summary>
    public void SignOut()
    {
        var ended = Session;
        Session = null;
        // Only a session holding a refresh token has anything to tell the server; Session is
        // cleared first, so no call uses it while the notice is in flight.
        if (ended?.RefreshToken is { } refresh)
            Task.Run(async () =>
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Post,
                        this.root + "authentication/logout")
                    { Content = JsonContent.Create(new { refreshToken = refresh }) };
                    request.Headers.Add("Fineract-Platform-TenantId", ended.Tenant);
                    // No cancellation token: the notice is detached from the window that closed,
                    // and its answer is never read.
                    using var answer = await this.client.SendAsync(request);
                }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
                {
                }
            });
    }

    /// <summary>
    /// The standing to call with — signed in, and with a token that will still be good
    /// a moment from now. One call at a time renews it, and the standing read is what
    /// is returned, so an answered request is never mistaken for a dead session.
    /// </summary>
    private async Task<StaffSession> CurrentSessionAsync(bool force, CancellationToken ct)
    {
        var session = Session ?? throw new ApiException(401, "Sign in to continue.");
        // Renews when fewer than RefreshAhead remain: a token ending in 45 seconds is renewed now
        // rather than risk expiring in flight.
        if (!force && DateTimeOffset.UtcNow < session.AccessExpiresAt - RefreshAhead)
            return session;
        await refreshLock.WaitAsync(ct);
        try
        {
            var latest = Session ?? throw new ApiException(401, "Sign in to continue.");
            // Another caller may have renewed while this one waited on the lock; its still-good
            // session is used rather than spending the refresh token a second time.
            if (!ReferenceEquals(latest, session) && DateTimeOffset.UtcNow < latest.AccessExpiresAt - RefreshAhead)
                return latest;
            using var request = new HttpRequestMessage(HttpMethod.Post, this.root + "authentication/refresh")
            { Content = JsonContent.Create(new { refreshToken = latest.RefreshToken }) };
            request.Headers.Add("Fineract-Platform-TenantId", latest.Tenant);
            using var response = await client.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                // Only a 401 from the refresh ends the session; other failures leave it, so a
                // passing server error does not sign the user out.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    Session = null;
                throw response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    ? new ApiException(401, "Your session has ended. Sign in again.")
                    : ErrorFrom((int)response.StatusCode, body);
            }
            using var refreshed = System.Text.Json.JsonDocument.Parse(body);
            var r = refreshed.RootElement;
            // A sign-out or another sign-in while the renewal was in flight keeps its own standing.
            if (!ReferenceEquals(Session, latest))
                throw new ApiException(401, "Sign in to continue.");
            // The refresh token is kept when the answer carries no new one; the rest of the
            // session is copied unchanged from the latest one.
            return Session = latest with
            {
                AuthKey = Text(r, "accessToken") ?? throw new ApiException(500, "The server's answer could not be read."),
                RefreshToken = Text(r, "refreshToken") ?? latest.RefreshToken,
                AccessExpiresAt = ExpiresAt(r)
            };
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>A call's answer must carry its standing and the ledger it answers for.</summary>
    private static void Authorize(HttpRequestMessage request, StaffSession session)
    {
        request.Headers.Authorization = new("Bearer", session.AuthKey);
        // One header, as the contract asks: never sent over from a retried call.
        request.Headers.Remove("Fineract-Platform-TenantId");
        request.Headers.Add("Fineract-Platform-TenantId", session.Tenant);
    }

    /// <summary>When an answer's token stops being good, as the answer itself says.</summary>
    private static DateTimeOffset ExpiresAt(System.Text.Json.JsonElement r) =>
        DateTimeOffset.UtcNow.AddSeconds(
            r.TryGetProperty("accessTokenExpiresIn", out var expiry) && expiry.ValueKind == System.Text.Json.JsonValueKind.Number
                ? expiry.GetInt64() : 900L);

    /// <summary>
    /// A read against the system: the account and its status, money, clients, products,
    /// office. The standing renews ahead of being spent, goes once and only once more on
    /// an answer that it is no longer good, and a standing everything agrees is dead is
    /// let go.
    /// </summary>
    private async Task<HttpResponseMessage> SendReadAsync(string path, CancellationToken ct)
    {
        var session = await CurrentSessionAsync(force: false, ct);
        var request = new HttpRequestMessage(HttpMethod.Get, this.root + path);
        Authorize(request, session);
        var response = await client.SendAsync(request, ct);
        // Any answer other than 401 is returned as is, error or not; a 401 earns exactly one
        // forced renewal and one more try, never a loop.
        if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            return response;
        // The first response is not returned, so it is released here before the second request
        // replaces it.
        response.Dispose();
        // Forcing renewal skips the expiry check, since the server has already said the token is
        // not good, whatever the clock says.
        session = await CurrentSessionAsync(force: true, ct);
        using var again = new HttpRequestMessage(HttpMethod.Get, this.root + path);
        Authorize(again, session);
        return await client.SendAsync(again, ct);
    }

    /// <summary>
    /// The key that marks a user action's write as the same operation if the answer gets
    /// lost, the request is answered late, or the action is taken again after an uncertain
    /// answer — so the ledger decides once and no one works the answer out by hand.
    /// </summary>
    public void BeginAction()
    {
        lock (actionLock)
        {
            actionKey = Guid.NewGuid().ToString();
            writesSent = 0;
        }
    }

    /// <inheritdoc cref="BeginAction"/>
    /// <remarks>
    /// The first call of an action setting out uses the key the action itself minted; any
    /// later call within the same action uses a new one (action key + attempt) — several
    /// writes of one checkout are distinct operations even when an uncertain answer is retried.
    /// A write whose outcome was left unknown goes again under its old key when the same
    /// fingerprint is sent, and a request outside any action is its own key.
    /// </remarks>
    private readonly object actionLock = new();
    private string? actionKey;
    private int writesSent;
    private (string fingerprint, string key)? unknownOutcome;

    internal string NextIdempotencyKey(string fingerprint)
    {
        lock (actionLock)
        {
            // A write left undecided by its last answer takes back its old key whenever the same
            // fingerprint comes again, even before the action's own counter, so the ledger sees
            // one operation and decides it once.
            if (unknownOutcome is { } unknown && unknown.fingerprint == fingerprint)
                return unknown.key;
            // Outside any action every write gets a fresh key, so only an unknown outcome with the
            // same fingerprint ever repeats a key.
            if (actionKey is null)
                return Guid.NewGuid().ToString();
            writesSent++;
            // Example: action key "k" gives "k" for the first write, then "k-2" and "k-3", so the
            // writes of one checkout stay distinct operations.
            return writesSent == 1 ? actionKey : $"{actionKey}-{writesSent}";
        }
    }

    /// <summary>
    /// A definite answer clears the remembered key only when the fingerprint matches; a different
    /// write settling leaves another write's unknown outcome in place.
    /// </summary>
    private void Settled(string fingerprint, string key, bool outcomeUnknown)
    {
        lock (actionLock)
            if (outcomeUnknown)
                unknownOutcome = (fingerprint, key);
            else if (unknownOutcome is { } unknown && unknown.fingerprint == fingerprint)
                unknownOutcome = null;
    }

    /// <summary>Whether an answer leaves it undecided whether the ledger recorded the write — the ones backed by the doorway's rule that other answers are definite.</summary>
    internal static bool OutcomeUnknown(int status) => status switch
    {
        0 or >= 500 or 408 or 409 or 425 or 429 => true,
        _ => false,
    };

    /// <summary>A device name a request's header will carry: printable ASCII only, and not too long.</summary>
    private static string HeaderSafe(string value) =>
        new string(value.Where(c => c >= ' ' && c <= '~').Take(100).ToArray());

    /// <summary>
    /// How long to wait out a request the system has not finished deciding before asking
    /// once more; never longer than this in any one round.
    /// </summary>
    internal static readonly TimeSpan MaxInProgressWait = TimeSpan.FromSeconds(5);

    private async Task<HttpResponseMessage> SendWriteAsync(
        HttpRequestMessage request, string fingerprint, CancellationToken ct)
    {
        var key = NextIdempotencyKey(fingerprint);
        // Device and OS headers go without validation so the names are sent as given; HeaderSafe
        // has already cut them to printable ASCII.
        request.Headers.Add("Idempotency-Key", key);
        request.Headers.TryAddWithoutValidation("X-Landedex-Device", Device);
        request.Headers.TryAddWithoutValidation("X-Landedex-OS", OperatingSystem);
        try
        {
            var response = await client.SendAsync(request, ct);
            // A 409 alone is not enough: only the ledger's in-progress message means the same key
            // is still being decided, and only then is the request asked once more.
            if (await IsInProgressAsync(response, ct) &&
                request.Content is not MultipartFormDataContent)
            {
                // Waits the server's Retry-After, capped at MaxInProgressWait, or one second when
                // none is given; example: Retry-After 12s waits 5s.
                await Task.Delay(
                    response.Headers.RetryAfter?.Delta > MaxInProgressWait
                        ? MaxInProgressWait
                        : response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(1), ct);
                response.Dispose();
                // A sent HttpRequestMessage cannot be sent again, so a copy with the same headers,
                // and therefore the same Idempotency-Key, goes out instead.
                response = await client.SendAsync(Copy(request), ct);
            }
            // Only the statuses OutcomeUnknown lists keep the key for reuse; any other answer
            // spends it, so the next attempt is a new operation.
            Settled(fingerprint, key, OutcomeUnknown((int)response.StatusCode));
            return response;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // A dropped connection or a cancellation leaves no answer at all, so the key is kept
            // for the same fingerprint and is rethrown to the caller.
            Settled(fingerprint, key, outcomeUnknown: true);
            throw;
        }
    }

    private static async Task<bool> IsInProgressAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.StatusCode != System.Net.HttpStatusCode.Conflict)
            return false;
        // Buffering lets the body be read here and read again by the caller that gets this same
        // response.
        await response.Content.LoadIntoBufferAsync(ct);
        return (await response.Content.ReadAsStringAsync(ct))
            .Contains("error.msg.idempotency.request.in.progress", StringComparison.Ordinal);
    }

    private static HttpRequestMessage Copy(HttpRequestMessage request)
    {
        // The copy shares the original's content object rather than a fresh one; multipart uploads
        // never reach this path.
        var copy = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Content = request.Content
        };
        foreach (var header in request.Headers)
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        return copy;
    }

    public async Task<System.Text.Json.JsonElement> GetAsync(string path, CancellationToken ct = default)
    {
        using var response = await SendReadAsync(path, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw ErrorFrom((int)response.StatusCode, body);
        using var document = System.Text.Json.JsonDocument.Parse(body);
        // Cloned so the element outlives the disposed document.
        return document.RootElement.Clone();
    }

    public async Task<System.Text.Json.JsonElement> PostAsync(
        string path, object body, CancellationToken ct = default)
    {
        var session = await CurrentSessionAsync(force: false, ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, this.root + path)
        {
            Content = JsonContent.Create(body)
        };
        Authorize(request, session);
        using var response = await SendWriteAsync(request,
            "POST " + path + " " + System.Text.Json.JsonSerializer.Serialize(body), ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw ErrorFrom((int)response.StatusCode, text);
        using var document = System.Text.Json.JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    public Task<System.Text.Json.JsonElement> PutAsync(string path, object body, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, path, JsonContent.Create(body), ct);
    public Task<System.Text.Json.JsonElement> DeleteAsync(string path, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, path, null, ct);

    /// <summary>An upload's answer as the server wrote it: a picture the server could not read is an error, not a tidied one.</summary>
    public Task<System.Text.Json.JsonElement> UploadAsync(string path, MultipartFormDataContent form,
        CancellationToken ct = default, bool replace = false) =>
        SendAsync(replace ? HttpMethod.Put : HttpMethod.Post, path, form, ct);

    /// <summary>A file exactly as the system stores it: pictures as drawn ones, documents as readable ones — never bundled apart.</summary>
    public async Task<byte[]> DownloadAsync(string path, CancellationToken ct = default)
    {
        using var response = await SendReadAsync(path, ct);
        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync(ct);
            throw ErrorFrom(status, body);
        }
        // Only a failed answer is read as text; a success is returned byte for byte.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    private async Task<System.Text.Json.JsonElement> SendAsync(HttpMethod method, string path,
        HttpContent? content, CancellationToken ct)
    {
        var session = await CurrentSessionAsync(force: false, ct);
        using var request = new HttpRequestMessage(method, this.root + path) { Content = content };
        Authorize(request, session);
        // Multipart bodies add nothing to the fingerprint, so two uploads to the same path and
        // method share one.
        var body = content switch
        {
            null or MultipartFormDataContent => "",
            _ => await content.ReadAsStringAsync(ct),
        };
        using var response = await SendWriteAsync(request, $"{method} {path} {body}", ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw ErrorFrom((int)response.StatusCode, text);
        // An empty success body, as a DELETE may give, is read as an empty object rather than
        // failing to parse.
        using var document = System.Text.Json.JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        return document.RootElement.Clone();
    }

    // What the system says about the person signing in.
    internal static StaffSession ParseSession(string json, string email)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var e = document.RootElement;
        if (Text(e, "accessToken") is not { } access)
            throw new ApiException(500, "The server's answer could not be read.");
        var name = (Text(e, "firstname") + " " + Text(e, "lastname")).Trim();
        // Used only when the first and last names are both missing or blank; after that the
        // username, then the email, stand in.
        if (name.Length == 0)
            // This release's system tells the client the person's display name in one
            // piece, "last, first"; the two halves are shown first-first, read off it.
            name = FirstNameFirst(Text(e, "staffDisplayName")) ?? Text(e, "username") ?? email;
        return new StaffSession(
            access,
            Text(e, "tenantIdentifier") ?? "default",
            e.TryGetProperty("userId", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.Number
                ? id.GetInt64() : 0,
            name,
            email,
            Text(e, "officeName"),
            Items(e, "permissions").Select(p => p.GetString() ?? "").ToHashSet(),
            e.TryGetProperty("shouldRenewPassword", out var renew) && renew.ValueKind == System.Text.Json.JsonValueKind.True,
            Items(e, "roles").Select(role => Text(role, "name")).OfType<string>().ToList(),
            Text(e, "refreshToken"),
            ExpiresAt(e));
    }

    /// <summary>A display name in one piece, "last, first," reshaped to how people are spoken of; names without the comma pass through.</summary>
    private static string? FirstNameFirst(string? name)
    {
        if (name is null) return null;
        var parts = name.Split(',', 2, StringSplitOptions.TrimEntries);
        // Example: "Smith, Ann" becomes "Ann Smith"; "Smith," or a name without a comma comes back
        // trimmed as given.
        return parts.Length == 2 && parts.All(p => p.Length > 0) ? $"{parts[1]} {parts[0]}" : name.Trim();
    }

    // The first of the doorway's own messages, as a person reads it.
    private static ApiException ErrorFrom(int status, string body)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            var e = document.RootElement;
            // Only the first entry of errors is read; without one the top-level message is used,
            // and then the plain fallback.
            var first = e.TryGetProperty("errors", out var errors) &&
                        errors.ValueKind == System.Text.Json.JsonValueKind.Array &&
                        errors.GetArrayLength() > 0
                ? Text(errors[0], "defaultUserMessage") : null;
            return new ApiException(status,
                Readable(first ?? Text(e, "defaultUserMessage")) ??
                "The server could not complete that. Try again.");
        }
        catch (System.Text.Json.JsonException)
        {
            // A body that is not JSON, including an empty one, still becomes an error with the
            // status kept.
            return new ApiException(status, "The server could not complete that. Try again.");
        }
    }

    // A failure that names the system's own code is its own report; an answer shown
    // verbatim telegraphs how it is built, so such an answer is shown as the plain one.
    internal static string? Readable(string? message) =>
        message is not null && System.Text.RegularExpressions.Regex.IsMatch(
            message.Trim(), @"^([a-z_][\w$]*\.)+[A-Z][\w$]*(Exception|Error)\b")
            ? "The server could not complete that. Try again, and contact support if it keeps happening."
            : message;

    /// <summary>
    /// Anything but a JSON string, including null, reads as missing.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A missing or non-array property reads as an empty sequence.
    /// </summary>
    private static IEnumerable<System.Text.Json.JsonElement> Items(System.Text.Json.JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Array ? v.EnumerateArray() : [];
}

/// <summary>One who can decide an item: its code and the label shown for it.</summary>
public sealed record ApprovalDecider(string Code, string Label);
