using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The client's channel registrations, read from <c>clients/{id}/ussd</c> and
/// <c>clients/{id}/customer-app</c>, with the membership, charges and credit
/// bureau checks shown beside them.
/// </summary>
public static class ClientServices
{
    /// <summary>
    /// The client's credit bureau checks, read from <c>clients/{id}/crb-checks</c>.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> CrbChecksAsync(this LedgerApi api, long clientId) =>
        Crb(await api.GetAsync($"clients/{clientId}/crb-checks"));

    /// <summary>
    /// Requests a new credit bureau check for the client.
    /// </summary>
    public static Task RunCrbCheckAsync(this LedgerApi api, long clientId) =>
        api.PostAsync($"clients/{clientId}/crb-checks", new { consent = true });

    /// <summary>
    /// Decodes the USSD registration. A client with no registration is an empty
    /// view, not a failure. The ceiling has no representation at all until one
    /// is set, so <c>Fields</c> drops it.
    /// </summary>
    public static async Task<ChannelView> UssdAsync(this LedgerApi api, long clientId) =>
        Ussd(await api.GetAsync($"clients/{clientId}/ussd"));

    /// <summary>
    /// Applies one of the buttons. The command name travels in the query
    /// string, and the body is empty.
    /// </summary>
    public static Task UssdCommandAsync(this LedgerApi api, long clientId, string command) =>
        api.PostAsync($"clients/{clientId}/ussd?command={command}", new { });

    /// <summary>
    /// Changes the daily withdrawal ceiling on an existing registration. Only
    /// the ceiling travels.
    /// </summary>
    public static Task UpdateUssdLimitAsync(this LedgerApi api, long clientId,
        long dailyWithdrawalLimit) =>
        api.PutAsync($"clients/{clientId}/ussd", new Dictionary<string, object?>
        {
            ["dailyWithdrawalLimit"] = dailyWithdrawalLimit
        });

    /// <summary>
    /// Decodes the mobile-app link.
    /// </summary>
    public static async Task<ChannelView> MobileAppAsync(this LedgerApi api, long clientId) =>
        MobileApp(await api.GetAsync($"clients/{clientId}/customer-app"));

    /// <summary>
    /// Applies one of the buttons. Same query-string shape as USSD.
    /// </summary>
    public static Task MobileAppCommandAsync(this LedgerApi api, long clientId, string command) =>
        api.PostAsync($"clients/{clientId}/customer-app?command={command}", new { });

    /// <summary>
    /// Whether the SACCO features are switched on. Only a JSON <c>true</c> in
    /// <c>enabled</c> counts as on.
    /// </summary>
    public static async Task<bool> SaccoEnabledAsync(this LedgerApi api)
    {
        // The reply is expected to be a JSON object; TryGetProperty throws on any other kind, so a
        // non-object reply fails here instead of reading as off.
        JsonElement feature = await api.GetAsync("sacco/features");
        return feature.TryGetProperty("enabled", out JsonElement on)
               && on.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// The membership status, read from <c>sacco/members/{id}</c>.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>>
        MembershipAsync(this LedgerApi api, long clientId) =>
        Membership(await api.GetAsync($"sacco/members/{clientId}"));

    /// <summary>
    /// The client's charges, each with what is still due on it. Read from
    /// <c>clients/{id}/charges</c>.
    /// </summary>
    public static async Task<IReadOnlyList<RecordCard>> ChargesAsync(this LedgerApi api, long clientId) =>
        Charges(await api.GetAsync($"clients/{clientId}/charges"));

    /// <summary>
    /// Decodes the membership status. The status is the one caption, and each
    /// field is omitted when empty, so a member with no holding yet shows no
    /// shares row.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Membership(JsonElement m)
    {
        // A member record without a string status is treated as no membership at all, so the whole
        // card is dropped rather than shown without a caption.
        string? status = S(m, "status");
        if (status is null) return Array.Empty<RecordCard>();

        // "PENDING_APPROVAL" reads as one phrase once the underscore is a space.
        string label = string.Join(' ', status.Split('_')
            .Select(w => w.Length == 0 ? w
                : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

        // Required shares only show beside a holding; with 12 held and 20 required the row reads
        // "12 / 20", and with nothing held the row is gone even if a minimum is set.
        string? shares = N(m, "sharesHeld") is { } held
            ? held + (N(m, "minimumShares") is { } min ? " / " + min : "")
            : null;

        // Always exactly one card when a status exists, even if every field is empty.
        return new[]
        {
            new RecordCard("Membership", new[] { label }, Fields(
                ("Member No.", S(m, "memberNo")),
                ("Applied On", Moment(m, "appliedOn")),
                ("Admitted On", Moment(m, "admittedOn")),
                ("Membership Started", Moment(m, "activatedOn")),
                ("Months of Membership", N(m, "membershipMonths")),
                ("Shares Held / Required", shares),
                ("Entrance Fee (UGX)", Money(m, "entranceFee")),
                ("Compulsory Savings Account", S(m, "compulsorySavingsAccountNo")),
                ("Exited On", Moment(m, "exitedOn")),
                ("Reason", S(m, "statusReason"))))
        };
    }

    /// <summary>
    /// Decodes the charge list. The API answers either a bare array or a page
    /// envelope, so the read falls back to <c>pageItems</c>. A charge without a
    /// numeric id gets zero.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Charges(JsonElement reply)
    {
        // Any other reply shape, or a page envelope without pageItems, falls to a default element,
        // whose kind is Undefined and so yields an empty list below.
        JsonElement charges = reply.ValueKind == JsonValueKind.Array ? reply
            : reply.TryGetProperty("pageItems", out JsonElement page) ? page : default;

        // A fresh list rather than a shared empty array is returned, though callers only see it as
        // read-only.
        if (charges.ValueKind != JsonValueKind.Array) return new List<RecordCard>();
        // Zero stands in for a missing or non-numeric id, so several charges can share id 0;
        // GetInt64 throws on a fractional id.
        return charges.EnumerateArray().Select(c => new RecordCard(
            S(c, "name") ?? "Charge",
            Array.Empty<string>(),
            Fields(
                ("Due As Of", Moment(c, "dueDate")),
                ("Due (UGX)", Money(c, "amount")),
                ("Paid (UGX)", Money(c, "amountPaid")),
                ("Waived (UGX)", Money(c, "amountWaived")),
                ("Outstanding (UGX)", Money(c, "amountOutstanding"))),
            c.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.Number
                ? id.GetInt64()
                : 0L)).ToList();
    }

    /// <summary>
    /// Decodes the list of credit bureau checks. The status is the caption and
    /// is omitted when the check carries none.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Crb(JsonElement list)
    {
        // Anything but an array, including a page envelope, decodes as no checks.
        if (list.ValueKind != JsonValueKind.Array) return new List<RecordCard>();
        return list.EnumerateArray().Select(c =>
        {
            // A failed check was refunded, which is why the fee row says so.
            bool failed = S(c, "status") == "FAILED";

            // The three known statuses read as words; any other is shown as it came.
            string? caption = S(c, "status") switch
            {
                "FAILED" => "Failed",
                "COMPLETED" => "Completed",
                "PENDING" => "Pending",
                var other => other
            };

            // Moment returns null for a missing or unreadable date, so the title then ends in "CRB
            // Check, " with nothing after it.
            return new RecordCard(
                "CRB Check, " + Moment(c, "createdDate"),
                caption is null ? Array.Empty<string>() : new[] { caption },
                Fields(
                    ("ID", S(c, "externalId")),
                    ("Bureau", S(c, "providerName")),
                    ("Score", N(c, "creditScore")),
                    ("Grade", S(c, "grade")),
                    ("Fee (UGX)", failed ? "Refunded" : Money(c, "fee")),
                    ("Requested By", S(c, "requestedByName")),
                    ("Reason", S(c, "failureReason"))),
                c.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.Number
                    ? id.GetInt64()
                    : 0L,
                "crb");
        }).ToList();
    }

    /// <summary>
    /// Decodes the registration block. The status phrase is the caption; the
    /// dial string comes from the reply itself rather than the registration.
    /// </summary>
    internal static ChannelView Ussd(JsonElement reply)
    {
        // A reply without an object under registration reads as not registered: no card, not
        // active, not disabled, empty number, no ceiling.
        if (!reply.TryGetProperty("registration", out JsonElement r)
            || r.ValueKind != JsonValueKind.Object)
        {
            return new ChannelView(Array.Empty<RecordCard>(), false, false, "");
        }

        // An unset ceiling is null, and Fields drops an empty value, so it
        // simply has no row.
        long? limit = r.TryGetProperty("dailyWithdrawalLimit", out JsonElement l)
                      && l.ValueKind == JsonValueKind.Number
            ? (long)l.GetDecimal()
            : null;

        // Being disabled still counts as registered; only the status string DISABLED sets the
        // disabled flag, and the raw msisdn is kept unformatted for commands.
        return new ChannelView(
            new[]
            {
                new RecordCard("USSD Banking",
                    S(r, "statusLabel") is { } caption
                        ? new[] { caption }
                        : Array.Empty<string>(),
                    Fields(
                        ("Mobile No.", Display.Phone(S(r, "msisdn"))),
                        ("Daily Withdrawal Limit (UGX)", Money(r, "dailyWithdrawalLimit")),
                        ("Last Login", Moment(r, "lastLoginDate")),
                        ("Registered On", Moment(r, "createdDate")),
                        ("Registered By", S(r, "createdByName")),
                        ("Dial", S(reply, "dialString"))))
            },
            true,
            S(r, "status") == "DISABLED",
            S(r, "msisdn") ?? "",
            limit);
    }

    /// <summary>
    /// Decodes the mobile-app link. The status, with only its first letter in
    /// capitals, is the caption.
    /// </summary>
    internal static ChannelView MobileApp(JsonElement reply)
    {
        // Same rule as USSD: no object under access means no link, not an error.
        if (!reply.TryGetProperty("access", out JsonElement r)
            || r.ValueKind != JsonValueKind.Object)
        {
            return new ChannelView(Array.Empty<RecordCard>(), false, false, "");
        }

        // An empty status gives no caption, and DISABLED is compared before any recasing, so only
        // the exact upper-case word counts.
        string? status = S(r, "status");
        return new ChannelView(
            new[]
            {
                new RecordCard("Landedex Mobile",
                    status is { Length: > 0 }
                        ? new[] { char.ToUpperInvariant(status[0]) + status[1..].ToLowerInvariant() }
                        : Array.Empty<string>(),
                    Fields(
                        ("Mobile No.", Display.Phone(S(r, "msisdn"))),
                        ("Trusted Phones", N(r, "devices")),
                        ("Last Sign-in", Moment(r, "lastLogin")),
                        ("Linked On", Moment(r, "linkedOn")),
                        ("Linked By", S(r, "linkedBy")),
                        ("Download Link", S(reply, "downloadUrl"))))
            },
            true,
            status == "DISABLED");
    }

    /// <summary>
    /// Blank and whitespace-only values are dropped, so a label never appears with nothing beside
    /// it; row order follows the argument order.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Fields(
        params (string Label, string? Value)[] f) =>
        f.Where(x => !string.IsNullOrWhiteSpace(x.Value))
         .Select(x => KeyValuePair.Create(x.Label, x.Value!))
         .ToList();

    /// <summary>
    /// A number or other kind under the name reads as absent, not as its text.
    /// </summary>
    private static string? S(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;

    /// <summary>
    /// The raw JSON text is kept, so 12.50 stays "12.50" rather than being reformatted.
    /// </summary>
    private static string? N(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number
            ? p.GetRawText() : null;

    /// <summary>
    /// Grouped with no decimals in the invariant culture: 1234567.6 shows as "1,234,568";
    /// GetDecimal throws on a number outside decimal range.
    /// </summary>
    private static string? Money(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.Number
            ? p.GetDecimal().ToString("N0", CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Accepts the date-time text these forms come back in and the
    /// <c>[y, m, d]</c> array wherever the API sends a date on its own.
    /// </summary>
    private static string? Moment(JsonElement e, string name)
    {
        // Moment never shows a raw value; anything it cannot read yields null and so no row.
        if (!e.TryGetProperty(name, out JsonElement p)) return null;
        // Only the first three elements are read, as year, month and day; an out-of-range month or
        // day makes DateOnly throw, and a non-integer element makes GetInt32 throw.
        if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 3)
            return new DateOnly(p[0].GetInt32(), p[1].GetInt32(), p[2].GetInt32())
                .ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        // Text dates are left to Display.Date to read.
        return p.ValueKind == JsonValueKind.String ? Display.Date(p.GetString()) : null;
    }
}
