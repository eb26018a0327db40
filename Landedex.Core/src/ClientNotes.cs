/*
 * Wraps the ledger's client endpoints as extension methods on LedgerApi, covering notes, identity
 * documents, lifecycle commands, staff assignment, account summaries, documents, photo, KYC and
 * addresses. Writes send anonymous objects, dictionaries or multipart forms. Reads turn the
 * returned JsonElement into Option lists or RecordCard values. Parsing and body building sit in
 * internal helpers (Accounts, Kyc, CommandBody, DecodeImage, ImageType), so the async wrappers
 * only fetch or send. Str is the common reader, and it yields null for any property that is
 * missing or not a JSON string. The only shared state is the read-only DateParts dictionary, which
 * CommandBody copies for each request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Landedex.Core;

/// <summary>Client notes, identity documents, and the record trail.</summary>
public static class ClientOps
{
    // --- notes ----------------------------------------------------------

    public static Task AddNoteAsync(this LedgerApi api, long clientId, string note) =>
        api.PostAsync($"clients/{clientId}/notes", new { note = note.Trim() });

    /// <summary>
    /// The note is trimmed before sending, so a null note throws a NullReferenceException before
    /// any request is made.
    /// </summary>
    public static Task EditNoteAsync(this LedgerApi api, long clientId, long noteId, string note) =>
        api.PutAsync($"clients/{clientId}/notes/{noteId}", new { note = note.Trim() });

    public static Task DeleteNoteAsync(this LedgerApi api, long clientId, long noteId) =>
        api.DeleteAsync($"clients/{clientId}/notes/{noteId}");

    // --- identity documents ----------------------------------------------

    public static Task AddIdentityAsync(this LedgerApi api, long clientId, long documentTypeId, string documentKey) =>
        api.PostAsync($"clients/{clientId}/identifiers", new
        {
            documentTypeId,
            documentKey = documentKey.Trim(),
            status = "Active",
        });

    public static Task DeleteIdentityAsync(this LedgerApi api, long clientId, long identifierId) =>
        api.DeleteAsync($"clients/{clientId}/identifiers/{identifierId}");

    /// <summary>
    /// Uses GetProperty rather than TryGetProperty, so a template without allowedDocumentTypes
    /// throws KeyNotFoundException instead of returning an empty list; a null name becomes an empty
    /// string.
    /// </summary>
    public static async Task<IReadOnlyList<Option>> IdentityTypesAsync(this LedgerApi api, long clientId)
    {
        var template = await api.GetAsync($"clients/{clientId}/identifiers/template");
        return template.GetProperty("allowedDocumentTypes").EnumerateArray()
            .Select(o => new Option(o.GetProperty("id").GetInt64(), o.GetProperty("name").GetString() ?? "")).ToList();
    }

    // --- command reasons --------------------------------------------------

    /// <summary>Reasons offered for a client command (close, reject or withdraw).</summary>
    public static async Task<IReadOnlyList<Option>> ReasonsAsync(this LedgerApi api, string command)
    {
        // A response whose narrations is missing or not an array gives an empty list, so a command
        // with no configured reasons shows no choices rather than failing.
        var t = await api.GetAsync($"clients/template?commandParam={command}");
        return t.TryGetProperty("narrations", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), o.GetProperty("name").GetString() ?? "")).ToList()
            : new List<Option>();
    }

    /// <summary>
    /// This method is not async, so the ArgumentException from CommandBody for an unknown command
    /// reaches the caller directly rather than as a faulted Task.
    /// </summary>
    public static Task CommandAsync(this LedgerApi api, long clientId, string command, string date, long? reasonId = null) =>
        api.PostAsync($"clients/{clientId}?command={command}", CommandBody(command, date, reasonId));

    internal static Dictionary<string, object?> CommandBody(string command, string date, long? reasonId)
    {
        // Copies DateParts into a new dictionary so the command-specific keys never land in the
        // shared static one. For example, close with reasonId 7 gives dateFormat, locale,
        // closureDate and closureReasonId 7.
        var body = new Dictionary<string, object?>(DateParts);
        switch (command)
        {
            // Activation takes no reason, so any reasonId passed with it is ignored.
            case "activate":
                body["activationDate"] = date;
                break;
            case "reject":
                body["rejectionDate"] = date;
                // A null reasonId is still stored, as a key with a null value.
                body["rejectionReasonId"] = reasonId;
                break;
            case "close":
                body["closureDate"] = date;
                body["closureReasonId"] = reasonId;
                break;
            case "withdraw":
                body["withdrawalDate"] = date;
                body["withdrawalReasonId"] = reasonId;
                break;
            default:
                throw new System.ArgumentException("Unknown command", nameof(command));
        }

        return body;
    }

    /// <summary>
    /// Sent with every command so the server parses the date strings; callers must therefore pass
    /// dates as yyyy-MM-dd.
    /// </summary>
    private static readonly Dictionary<string, object?> DateParts = new()
    {
        ["dateFormat"] = "yyyy-MM-dd",
        ["locale"] = "en",
    };

    // --- staff assignment -------------------------------------------------

    /// <summary>Staff the client can be assigned to (the branch's staff, from the client template).</summary>
    public static async Task<IReadOnlyList<Option>> StaffOptionsAsync(this LedgerApi api, long clientId)
    {
        // The client template is read with staffInSelectedOfficeOnly=true, which limits the
        // offered staff to the client's office; a non-string displayName becomes an empty label.
        var t = await api.GetAsync($"clients/{clientId}?template=true&staffInSelectedOfficeOnly=true");
        return t.TryGetProperty("staffOptions", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), Str(o, "displayName") ?? "")).ToList()
            : new List<Option>();
    }

    public static Task AssignStaffAsync(this LedgerApi api, long clientId, long staffId) =>
        api.PostAsync($"clients/{clientId}?command=assignStaff", new { staffId });

    public static Task UnassignStaffAsync(this LedgerApi api, long clientId, long staffId) =>
        api.PostAsync($"clients/{clientId}?command=unassignStaff", new { staffId });

    // --- accounts -----------------------------------------------------------

    public static async Task<IReadOnlyList<RecordCard>> AccountsAsync(this LedgerApi api, long clientId) =>
        Accounts(await api.GetAsync($"clients/{clientId}/accounts"));

    /// <summary>
    /// Flattens the three account arrays of one response into a single card list, loans first, then
    /// savings, then shares; a list that is absent or not an array is simply skipped.
    /// </summary>
    internal static IReadOnlyList<RecordCard> Accounts(JsonElement a)
    {
        var cards = new List<RecordCard>();
        void Add(string list, string kind, string balanceLabel, string balanceKey)
        {
            if (!a.TryGetProperty(list, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var acc in arr.EnumerateArray())
            {
                // The badge comes from status.value, and a card with no status gets no badges at
                // all.
                var status = acc.TryGetProperty("status", out var s) && s.TryGetProperty("value", out var sv)
                    ? sv.GetString() : null;
                var fields = new List<KeyValuePair<string, string>>
                {
                    new("Account Number", Str(acc, "accountNo") ?? ""),
                };
                if (acc.TryGetProperty(balanceKey, out var b) && b.ValueKind == JsonValueKind.Number)
                {
                    // Formats with no decimals and comma thousands, independent of the current
                    // culture: a loanBalance of 1250000.5 shows as "UGX 1,250,000" (N0 rounds
                    // rather than truncates). A share count takes no currency. Only numeric balances
                    // are shown; a missing or string balance leaves just the account number.
                    fields.Add(new(balanceLabel, (kind == "Shares" ? "" : "UGX ") + b.GetDecimal().ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
                }

                // the generic API calls every time deposit "Savings" - name the kind from the account itself.
                var deposit = acc.TryGetProperty("depositType", out var dt) && dt.ValueKind == JsonValueKind.Object
                    ? Str(dt, "code") ?? "" : "";
                // Only the suffix of depositType.code is tested, in any letter case: a code ending
                // in fixedDeposit gives FixedDeposit, and anything else keeps the list's kind,
                // such as Savings.
                var detected = deposit.EndsWith("fixedDeposit", System.StringComparison.OrdinalIgnoreCase) ? "FixedDeposit"
                    : deposit.EndsWith("recurringDeposit", System.StringComparison.OrdinalIgnoreCase) ? "RecurringDeposit"
                    : kind;
                // The spaced label is used in the title, while the unspaced detected value becomes
                // the card's Kind, so callers can branch on it.
                var label = detected switch
                {
                    "FixedDeposit" => "Fixed Deposit",
                    "RecurringDeposit" => "Recurring Deposit",
                    _ => kind,
                };
                // A missing or non-numeric id gives 0, the same value RecordCard uses when no Id
                // is supplied.
                var id = acc.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : 0L;
                // A missing productName interpolates as empty, giving a title such as "Loan: ".
                cards.Add(new RecordCard($"{label}: {Str(acc, "productName")}",
                    status != null ? new[] { status } : System.Array.Empty<string>(), fields, id, detected));
            }
        }

        // Loans and savings both read their amount under the label Balance, from different keys;
        // shares read totalApprovedShares.
        Add("loanAccounts", "Loan", "Balance", "loanBalance");
        Add("savingsAccounts", "Savings", "Balance", "accountBalance");
        Add("shareAccounts", "Shares", "Approved Shares", "totalApprovedShares");
        return cards;
    }

    // --- documents ------------------------------------------------------------

    public static Task UploadDocumentAsync(
        this LedgerApi api, long clientId, string name, string description, byte[] file, string fileName)
    {
        // The name and description are trimmed and sent as text parts, and the bytes go in the
        // file part under the caller's file name.
        var content = new System.Net.Http.MultipartFormDataContent
        {
            { new System.Net.Http.StringContent(name.Trim()), "name" },
            { new System.Net.Http.StringContent(description.Trim()), "description" },
            { new System.Net.Http.ByteArrayContent(file), "file", fileName },
        };
        return api.UploadAsync($"clients/{clientId}/documents", content);
    }

    /// <summary>
    /// Returns the attachment's raw bytes, with no decoding.
    /// </summary>
    public static Task<byte[]> DownloadDocumentAsync(this LedgerApi api, long clientId, long documentId) =>
        api.DownloadAsync($"clients/{clientId}/documents/{documentId}/attachment");

    public static Task DeleteDocumentAsync(this LedgerApi api, long clientId, long documentId) =>
        api.DeleteAsync($"clients/{clientId}/documents/{documentId}");

    /// <summary>The client's photo, or null when none has been set.</summary>
    public static async Task<byte[]?> PhotoAsync(this LedgerApi api, long clientId, int maxHeight = 150)
    {
        // The images endpoint returns the picture as data-URL text, not raw bytes. A 404 means no
        // photo has been set and maps to null, while any other ApiException propagates.
        try
        {
            // The downloaded bytes are read as UTF-8 text so DecodeImage can find the data: prefix
            // and the comma.
            var body = System.Text.Encoding.UTF8.GetString(
                await api.DownloadAsync($"clients/{clientId}/images?maxHeight={maxHeight}"));
            return DecodeImage(body);
        }
        catch (ApiException e) when (e.Status == 404)
        {
            return null;
        }
    }

    /// <summary>Unwrap a <c>data:&lt;type&gt;;base64,...</c> URL into the image bytes.</summary>
    internal static byte[]? DecodeImage(string text)
    {
        // Returns null when the text lacks the data: prefix or has no comma. Only the part after
        // the first comma is decoded, so the media type before it is discarded.
        var comma = text.IndexOf(',');
        if (!text.StartsWith("data:", System.StringComparison.Ordinal) || comma < 0)
        {
            return null;
        }

        try
        {
            // Trim drops surrounding whitespace such as a trailing newline, which FromBase64String
            // would otherwise reject; malformed base64 returns null instead of throwing.
            return System.Convert.FromBase64String(text[(comma + 1)..].Trim());
        }
        catch (System.FormatException)
        {
            return null;
        }
    }

    public static Task UploadPhotoAsync(this LedgerApi api, long clientId, byte[] image, string fileName)
    {
        var part = new System.Net.Http.ByteArrayContent(image);
        // The part's content type comes from the file extension, not from the bytes themselves.
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ImageType(fileName));
        // Besides the file part, a separate form field named filename carries the literal text
        // file.
        var content = new System.Net.Http.MultipartFormDataContent
        {
            { part, "file", fileName },
            { new System.Net.Http.StringContent("file"), "filename" },
        };
        return api.UploadAsync($"clients/{clientId}/images", content);
    }

    /// <summary>
    /// The extension is lowercased first, so photo.PNG maps to image/png; any other extension, or
    /// none, falls back to image/jpeg.
    /// </summary>
    internal static string ImageType(string fileName) =>
        System.IO.Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            _ => "image/jpeg",
        };

    public static Task DeletePhotoAsync(this LedgerApi api, long clientId) =>
        api.DeleteAsync($"clients/{clientId}/images");

    /// <summary>
    /// The signature is stored as an ordinary client document named clientSignature, so it is
    /// downloaded and deleted through the document calls.
    /// </summary>
    public static Task UploadSignatureAsync(this LedgerApi api, long clientId, byte[] image, string fileName) =>
        api.UploadDocumentAsync(clientId, "clientSignature", "Client signature", image, fileName);

    // --- KYC -------------------------------------------------------------------

    public static async Task<IReadOnlyList<RecordCard>> KycAsync(this LedgerApi api, long clientId) =>
        new[] { Kyc(await api.GetAsync($"clients/{clientId}")) };

    /// <summary>
    /// Builds one card from the client record, keeping the fields in a fixed order and dropping any
    /// whose value is missing or blank; the card has no badges, Id 0 and an empty Kind.
    /// </summary>
    internal static RecordCard Kyc(JsonElement c)
    {
        var profile = c.TryGetProperty("clientProfile", out var p) && p.ValueKind == JsonValueKind.Object ? (JsonElement?)p : null;

        // An object-valued property shows its name, or its value if there is no name; otherwise
        // the property is read as a plain string.
        string? Enum(string name)
        {
            if (!c.TryGetProperty(name, out var e) || e.ValueKind != JsonValueKind.Object)
            {
                return Str(c, name);
            }

            return Str(e, "name") ?? Str(e, "value");
        }

        // keyed values may carry an "other" remark, shown alongside the value
        string? KeyedWithOther(string name)
        {
            // Looks in clientProfile, not the client root. For example, maritalStatus Other with
            // maritalStatusOther Separated shows as "Other (Separated)"; a non-string value is
            // dropped.
            if (profile == null || Str(profile.Value, name) is not { } value)
            {
                return null;
            }

            var detail = Str(profile.Value, name + "Other");
            return detail == null ? value : $"{value} ({detail})";
        }

        // Blank entries are filtered out before the null-forgiving operator, so it only ever sees
        // non-null values.
        var fields = new[]
        {
            ("Surname", Str(c, "lastname")),
            ("Given Name", Str(c, "firstname")),
            ("Other Names", Str(c, "middlename")),
            ("Gender", Enum("gender")),
            ("Date Of Birth", c.TryGetProperty("dateOfBirth", out var dob) ? Display.Date(dob) : null),
            ("Mobile No", Display.Phone(Str(c, "mobileNo"))),
            ("Marital Status", KeyedWithOther("maritalStatus")),
            ("Source of Income", KeyedWithOther("sourceOfIncome")),
            ("Address Line", profile is { } prof ? Str(prof, "addressFreeText") : null),
        }
            .Where(p => !string.IsNullOrWhiteSpace(p.Item2))
            .Select(p => KeyValuePair.Create(p.Item1, p.Item2!))
            .ToList();

        return new RecordCard("KYC Details", System.Array.Empty<string>(), fields, 0, "");
    }

    // --- address -----------------------------------------------------------------

    public static async Task<IReadOnlyList<RecordCard>> AddressesAsync(this LedgerApi api, long clientId)
    {
        // This path uses client/ rather than clients/. The response must be a JSON array, since
        // EnumerateArray throws on anything else, and an address without addressType is titled
        // Address.
        var t = await api.GetAsync($"client/{clientId}/addresses");
        return t.EnumerateArray().Select(a => new RecordCard(
            Str(a, "addressType") ?? "Address",
            System.Array.Empty<string>(),
            new[]
            {
                ("Address Line", Str(a, "addressLine1")),
                ("City", Str(a, "city")),
                ("State", Str(a, "stateName")),
                ("Country", Str(a, "countryName")),
            }
                .Where(p => !string.IsNullOrWhiteSpace(p.Item2))
                .Select(p => KeyValuePair.Create(p.Item1, p.Item2!)).ToList())).ToList();
    }

    /// <summary>Just the client's address line - the KYC page's address is read-only.</summary>
    public static async Task<string> AddressLineAsync(this LedgerApi api, long clientId) =>
        await api.GetAsync($"clients/{clientId}") is var c
        && c.TryGetProperty("clientProfile", out var p)
        && p.ValueKind == JsonValueKind.Object
        ? Str(p, "addressFreeText") ?? "" : "";

    public static Dictionary<string, object?> AddressBody(string line, long? administrativeUnitId)
    {
        // For example, "  Plot 4 " with no unit gives only addressFreeText "Plot 4". The
        // administrativeUnitId key is left out entirely rather than sent as null.
        var body = new Dictionary<string, object?> { ["addressFreeText"] = line.Trim() };
        if (administrativeUnitId.HasValue)
        {
            body["administrativeUnitId"] = administrativeUnitId.Value;
        }

        return body;
    }

    /// <summary>
    /// Sends a PUT to the client record itself, carrying only the address keys.
    /// </summary>
    public static Task UpdateAddressAsync(this LedgerApi api, long clientId, string line, long? administrativeUnitId) =>
        api.PutAsync($"clients/{clientId}", AddressBody(line, administrativeUnitId));

    /// <summary>
    /// Numbers, booleans, objects and JSON null all read as null here, so fields of those types are
    /// dropped or defaulted by the callers.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>
/// One record on a trail - a loan, a savings account, an address. The list
/// screen shows the title and badges; the detail page shows all of <see cref="Fields"/>.
/// </summary>
public sealed record RecordCard(
    string Title,
    IReadOnlyList<string> Badges,
    IReadOnlyList<KeyValuePair<string, string>> Fields,
    long Id = 0,
    string Kind = "");
