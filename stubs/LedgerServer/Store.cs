// A plain stand-in for the ledger server, which no one can have here; not a ledger.
// What it keeps: the staff who may sign in, the tokens it issued, and whatever was sent to it.

using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace LedgerServer;

/// <summary>A staff member who may sign in, as staff.json lists them; the password is kept only as a salted PBKDF2-SHA256 hash.</summary>
public sealed record StaffMember(
    long Id, string Username, string Firstname, string Lastname, string OfficeName,
    string[] Roles, string[] Permissions, string Salt, string PasswordHash)
{
    private const int Iterations = 100_000;

    /// <summary>Whether the password is the one whose hash is kept.</summary>
    public bool Accepts(string password) =>
        CryptographicOperations.FixedTimeEquals(
            Hash(password, Convert.FromBase64String(Salt)), Convert.FromBase64String(PasswordHash));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}

/// <summary>One sign-in: the staff member, the pair of tokens issued for it, and when the access token stops being good.</summary>
public sealed record Session(StaffMember Staff, string AccessToken, string RefreshToken, DateTimeOffset AccessExpiresAt);

/// <summary>The sessions this stand-in has opened, found by either of their tokens.</summary>
public sealed class Sessions
{
    /// <summary>How long an access token is good for; a refresh token lasts until it is used or logged out.</summary>
    public static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);

    private readonly Lock gate = new();
    private readonly Dictionary<string, Session> byAccess = [];
    private readonly Dictionary<string, Session> byRefresh = [];

    /// <summary>Issues a fresh pair of tokens to a staff member.</summary>
    public Session Open(StaffMember staff)
    {
        lock (gate)
            return Issue(staff);
    }

    /// <summary>Swaps a refresh token for a new pair; the old pair stops being good. Null when the token is not one it issued.</summary>
    public Session? Renew(string refreshToken)
    {
        lock (gate)
            return Forget(refreshToken) is { } old ? Issue(old.Staff) : null;
    }

    /// <summary>Forgets the session a refresh token belongs to, with its access token.</summary>
    public void Close(string refreshToken)
    {
        lock (gate)
            Forget(refreshToken);
    }

    /// <summary>Whether an access token is one it issued, not forgotten and not yet expired.</summary>
    public bool IsGood(string accessToken)
    {
        lock (gate)
            return byAccess.TryGetValue(accessToken, out var session) && session.AccessExpiresAt > DateTimeOffset.UtcNow;
    }

    private Session Issue(StaffMember staff)
    {
        var session = new Session(staff, NewToken(), NewToken(), DateTimeOffset.UtcNow + AccessLife);
        byAccess[session.AccessToken] = session;
        byRefresh[session.RefreshToken] = session;
        return session;
    }

    private Session? Forget(string refreshToken)
    {
        if (!byRefresh.Remove(refreshToken, out var session))
            return null;
        byAccess.Remove(session.AccessToken);
        return session;
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}

/// <summary>
/// Everything sent to the stand-in, in memory and keyed by path: a collection path
/// ("clients", "clients/7/notes") holds items, each a JSON object with its own "id". Ids are
/// numbers, never reused, and unique across all collections. It knows nothing of any path.
/// </summary>
public sealed class Store
{
    private readonly Lock gate = new();
    private readonly Dictionary<string, SortedDictionary<long, JsonObject>> collections = [];
    private long lastId;

    /// <summary>Splits a path into its collection and, when its last segment is a number, the item id.</summary>
    public static (string Collection, long? Id) Parse(string path)
    {
        var trimmed = path.Trim('/');
        var slash = trimmed.LastIndexOf('/');
        return slash > 0 && long.TryParse(trimmed[(slash + 1)..], out var id)
            ? (trimmed[..slash], id)
            : (trimmed, null);
    }

    /// <summary>Keeps a copy of the item in the collection under a new id, and returns the id.</summary>
    public long Add(string collection, JsonObject item)
    {
        lock (gate)
        {
            var id = ++lastId;
            var kept = (JsonObject)item.DeepClone();
            kept["id"] = id;
            if (!collections.TryGetValue(collection, out var items))
                collections[collection] = items = [];
            items[id] = kept;
            return id;
        }
    }

    /// <summary>A copy of one item, or null when the collection has no such item.</summary>
    public JsonObject? Item(string collection, long id)
    {
        lock (gate)
            return Find(collection, id)?.DeepClone().AsObject();
    }

    /// <summary>Copies of every item in the collection, oldest first; empty for a collection never posted to.</summary>
    public JsonArray All(string collection)
    {
        lock (gate)
            return collections.TryGetValue(collection, out var items)
                ? new JsonArray([.. items.Values.Select(item => item.DeepClone())])
                : [];
    }

    /// <summary>Sets the given top-level properties on an item, keeping its id; false when there is no such item.</summary>
    public bool Merge(string collection, long id, JsonObject changes)
    {
        lock (gate)
        {
            if (Find(collection, id) is not { } item)
                return false;
            foreach (var (name, value) in changes)
                if (name != "id")
                    item[name] = value?.DeepClone();
            return true;
        }
    }

    /// <summary>Removes an item; false when there is no such item.</summary>
    public bool Remove(string collection, long id)
    {
        lock (gate)
            return collections.TryGetValue(collection, out var items) && items.Remove(id);
    }

    private JsonObject? Find(string collection, long id) =>
        collections.TryGetValue(collection, out var items) && items.TryGetValue(id, out var item) ? item : null;
}
