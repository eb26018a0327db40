/*
 * Extension methods on LedgerApi that cover notifications, the signed-in user's profile and
 * password, and the teller till. Each reader awaits a JSON GET, picks fields out with the S
 * helper, which turns anything missing or mistyped into an empty string, and builds a
 * Notification, Profile or Till record. The write calls are bare PUT or DELETE requests. The
 * static TillTypes table is the only shared state, and MyTillAsync only reads it.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Notifications, Profile, and Till, answered against the Ledger.
/// </summary>
public static class PersonalApi
{
    // ---- Notifications ----

    public static async Task<IReadOnlyList<Notification>> NotificationsAsync(this LedgerApi api, bool read)
    {
        // Only the first 200 notifications in the chosen read state are fetched, and no further
        // pages are requested. A reply without pageItems gives an empty list.
        JsonElement page = await api.GetAsync($"notifications?isRead={(read ? "true" : "false")}&limit=200");
        IEnumerable<JsonElement> items = page.TryGetProperty("pageItems", out JsonElement p)
            ? p.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

        // Each item needs a numeric id, because GetProperty and GetInt64 do not fall back.
        // objectType is passed twice: once recased by Words for display, so "savingsAccount"
        // becomes "Savingsaccount", and once raw. objectId falls back to 0. A string createdAt and
        // any other kind of element go to different Display.Date overloads.
        return items.Select(n => new Notification(
            n.GetProperty("id").GetInt64(),
            S(n, "content"),
            Words(S(n, "objectType")),
            n.TryGetProperty("createdAt", out JsonElement d) ? (d.ValueKind == JsonValueKind.String ? Display.Date(d.GetString()) : Display.Date(d)) : "",
            n.TryGetProperty("isRead", out JsonElement r) && r.ValueKind == JsonValueKind.True,
            S(n, "objectType"),
            n.TryGetProperty("objectId", out JsonElement o) && o.ValueKind == JsonValueKind.Number ? o.GetInt64() : 0))
            .ToList();
    }

    /// <summary>
    /// An empty object body is sent. The collection path affects every notification, while the path
    /// with an id affects one.
    /// </summary>
    public static Task MarkNotificationsReadAsync(this LedgerApi api) => api.PutAsync("notifications", new { });

    public static Task MarkNotificationReadAsync(this LedgerApi api, long id) => api.PutAsync($"notifications/{id}", new { });

    public static Task ClearNotificationAsync(this LedgerApi api, long id) => api.DeleteAsync($"notifications/{id}");

    public static Task ClearNotificationsAsync(this LedgerApi api) => api.DeleteAsync("notifications");

    /// <summary>
    /// Unknown or empty types give "", so callers can test for no label by its length.
    /// </summary>
    public static string NotificationTypeLabel(string objectType) => objectType switch
    {
        "client" => "Customer",
        "group" => "Group",
        "center" => "Meeting Centre",
        "loan" => "Loan Account",
        "savingsAccount" => "Savings Account",
        "shareAccount" => "Share Account",
        "fixedDeposit" => "Fixed Deposit",
        "recurringDepositAccount" => "Recurring Deposit",
        "shareProduct" => "Share Product",
        "loanProduct" => "Loan Product",
        _ => "",
    };

    // ---- Profile ----

    public static async Task<Profile> ProfileAsync(this LedgerApi api, long userId)
    {
        JsonElement user = await api.GetAsync($"users/{userId}");
        // A missing or non-array selectedRoles gives no roles. A role without a name or
        // description keeps "" in that slot.
        List<(string Name, string Description)> roles = user.TryGetProperty("selectedRoles", out JsonElement rs) && rs.ValueKind == JsonValueKind.Array
            ? rs.EnumerateArray().Select(x => (S(x, "name"), S(x, "description"))).ToList()
            : new List<(string Name, string Description)>();

        // Trim removes the joining space when either name is missing. Only a last name "X" gives
        // "X", and no names at all give "".
        string full = (S(user, "firstname") + " " + S(user, "lastname")).Trim();
        string email = S(user, "email");
        string office = S(user, "officeName");
        return new Profile(full, email, office.Length > 0 ? office : null, roles);
    }

    /// <summary>
    /// Every error is collected instead of stopping at the first, and an empty list means the
    /// password passed. For example, "" and "a" produce both messages.
    /// </summary>
    public static IReadOnlyList<string> ValidatePassword(string password, string repeat)
    {
        List<string> errors = new();
        if (password.Length == 0)
        {
            errors.Add("New Password is required.");
        }
        if (password != repeat)
        {
            errors.Add("The two passwords do not match.");
        }
        return errors;
    }

    /// <summary>
    /// Both fields go in the body. ValidatePassword is not called here, so callers run it first.
    /// </summary>
    public static Task ChangePasswordAsync(this LedgerApi api, long userId, string password, string repeat) =>
        api.PutAsync($"users/{userId}", new { password, repeatPassword = repeat });

    // ---- Till ----

    private static readonly Dictionary<int, string> TillTypes = new()
    {
        [101] = "Allocation",
        [102] = "Settlement",
        [103] = "Cash In",
        [104] = "Cash Out",
    };

    public static async Task<Till?> MyTillAsync(this LedgerApi api)
    {
        JsonElement status = await api.GetAsync("tellers/my-till?limit=20");
        // A null result means the reply has no cashier object.
        if (!status.TryGetProperty("cashier", out JsonElement cashier) || cashier.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A default JsonElement has ValueKind Undefined, so Figure and the transaction lookup
        // below treat a missing summary as absent.
        JsonElement summary = status.TryGetProperty("summary", out JsonElement sm) ? sm : default;
        // N0 rounds to whole units with the current culture's grouping, so 1500000.4 gives
        // "1,500,000" in en-US. A missing or non-numeric figure shows "0".
        string Figure(string name) =>
            summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty(name, out JsonElement f) && f.ValueKind == JsonValueKind.Number
                ? f.GetDecimal().ToString("N0")
                : "0";

        // The array order is the order in which the totals are displayed.
        List<KeyValuePair<string, string>> totals = new[]
        {
            ("Float Allocated (UGX)", "sumCashAllocation"),
            ("Cash In (UGX)", "sumInwardCash"),
            ("Cash Out (UGX)", "sumOutwardCash"),
            ("Settled (UGX)", "sumCashSettlement"),
            ("Cash To Hold (UGX)", "netCash"),
        }.Select(x => new KeyValuePair<string, string>(x.Item1, Figure(x.Item2))).ToList();

        List<RecordCard> records = summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("cashierTransactions", out JsonElement txns)
            && txns.TryGetProperty("pageItems", out JsonElement items)
            ? items.EnumerateArray().Select(x =>
            {
                JsonElement typeElement = x.TryGetProperty("txnType", out JsonElement t) ? t : default;
                // A known txnType id takes its label from TillTypes. Otherwise the txnType value
                // string is used, and "Other" is used when that is empty.
                string kind = typeElement.ValueKind == JsonValueKind.Object && typeElement.TryGetProperty("id", out JsonElement i) && TillTypes.TryGetValue(i.GetInt32(), out string? name)
                    ? name
                    : (S(typeElement, "value") is { Length: > 0 } v ? v : "Other");

                // A missing amount becomes null and a missing note becomes "", and both are
                // filtered out, so a card can end up with no fields.
                List<KeyValuePair<string, string>> fields = new[]
                {
                    ("Amount (UGX)", x.TryGetProperty("txnAmount", out JsonElement am) && am.ValueKind == JsonValueKind.Number ? am.GetDecimal().ToString("N0") : null),
                    ("Note", S(x, "txnNote")),
                }
                .Where(f => !string.IsNullOrEmpty(f.Item2))
                .Select(f => KeyValuePair.Create(f.Item1, f.Item2!)).ToList();

                // The title reads as "<kind>, <date>", and the trailing part is empty when txnDate
                // is missing. A transaction without an id gets 0.
                return new RecordCard(
                    kind + ", " + (x.TryGetProperty("txnDate", out JsonElement d) ? Display.Date(d) : ""),
                    Array.Empty<string>(),
                    fields,
                    x.TryGetProperty("id", out JsonElement id) ? id.GetInt64() : 0,
                    "");
            }).ToList()
            : new List<RecordCard>();

        // " to " is always included, so two missing dates give just " to ".
        string period = (cashier.TryGetProperty("startDate", out JsonElement s) ? Display.Date(s) : "")
                      + " to "
                      + (cashier.TryGetProperty("endDate", out JsonElement ed) ? Display.Date(ed) : "");
        string office = S(cashier, "officeName");
        return new Till(S(cashier, "tellerName"), office.Length > 0 ? office : null, S(cashier, "staffName"), period, totals, records);
    }

    /// <summary>
    /// Only the first character is uppercased and the rest lowercased, so "fixedDeposit" gives
    /// "Fixeddeposit".
    /// </summary>
    private static string Words(string s) => s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant();

    /// <summary>
    /// A default element, a missing property, a non-string value and a null string all give "".
    /// This lets callers pass possibly absent elements without checking them first.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
