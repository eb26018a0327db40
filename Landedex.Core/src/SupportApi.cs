namespace Landedex.Core;

using System.IO;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

/// <summary>Support tickets for the signed-in owner: listing, opening, replying, resolving and attached files.</summary>
public static class SupportApi
{
    /// <summary>
    /// This matches the "10 MB" wording in FileProblem, so change both together.
    /// </summary>
    public const long MaxFileBytes = 10 * 1024 * 1024;

    public const int MaxFiles = 5;

    /// <summary>Supporting files, PDF or Word or Excel, a picture, or a text or CSV file, ten megabytes each.</summary>
    public static readonly string[] FileTypes = [".pdf", ".png", ".jpg", ".jpeg", ".docx", ".xlsx", ".txt", ".csv"];

    public static readonly string[] Categories =
        ["Question", "Request", "Incident", "Data Correction", "Training", "Complaint"];

    public static readonly string[] ProductAreas =
    [
        "Customers", "Savings", "Loans", "Shares", "Accounting", "Reports",
        "Mobile Money", "SMS and Email", "USSD", "Mobile Apps", "Desktop",
        "Login and Access", "Billing", "Other"
    ];

    /// <summary>
    /// Each key pairs with the statusKey a ticket carries, and the label is the wording shown for
    /// it.
    /// </summary>
    public static readonly (string Key, string Label)[] Statuses =
    [
        ("received", "Received"),
        ("in_progress", "In Progress"),
        ("waiting", "Waiting for Your Reply"),
        ("resolving", "Resolving"),
        ("resolved", "Resolved")
    ];

    /// <summary>True when the file is a picture that can be shown rather than handed to its program.</summary>
    public static bool ImageExtension(string name) =>
        name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

    /// <summary>The reason the support service would turn a file away, or null when it is acceptable.</summary>
    public static string? FileProblem(string name, long size)
    {
        // The extension is lowercased so that "REPORT.PDF" matches ".pdf". A name with no
        // extension gives an empty string and is refused.
        var extension = Path.GetExtension(name).ToLowerInvariant();
        if (!FileTypes.Contains(extension))
            return $"{name} is not allowed. Attach a PDF, PNG or JPG image, Word or Excel document, or a text or CSV file.";
        // The type is checked first, so a wrong type is reported even for an empty or oversized
        // file. Exactly 10 MB (10,485,760 bytes) still passes.
        if (size == 0) return $"{name} is empty.";
        return size > MaxFileBytes ? $"{name} is larger than 10 MB." : null;
    }

    /// <summary>
    /// Below 1 MB the size is rounded to whole KB with a minimum of 1, so 300 bytes shows "1 KB"
    /// and 1,536 bytes shows "2 KB". From 1 MB it shows one decimal, so 1,572,864 bytes shows "1.5
    /// MB".
    /// </summary>
    public static string FileSize(long bytes) =>
        bytes < 1024L * 1024 ? $"{Math.Max(1, (int)Math.Round(bytes / 1024.0))} KB" : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>The reasons the form could not be sent yet, empty when everything needed is there.</summary>
    public static IReadOnlyList<string> ValidateTicket(
        string title, string category, string productArea, string message)
    {
        var problems = new List<string>();
        // Trimming first means a subject of only spaces counts as empty. The 150 limit applies to
        // the trimmed length, and 150 itself is allowed.
        if (title.Trim().Length == 0) problems.Add("Enter a short subject.");
        else if (title.Trim().Length > 150) problems.Add("Keep the subject under 150 characters.");
        // Category and product area are not trimmed, so a value of only spaces passes. Every
        // problem found is listed, not only the first.
        if (string.IsNullOrEmpty(category)) problems.Add("Choose a category.");
        if (string.IsNullOrEmpty(productArea)) problems.Add("Choose the product area.");
        if (message.Trim().Length == 0) problems.Add("Describe the problem.");
        return problems;
    }

    /// <summary>The signed-in owner's support tickets, loaded live and not kept between runs.</summary>
    public static async Task<IReadOnlyList<SupportTicket>> SupportTicketsAsync(this LedgerApi api)
    {
        var body = await api.GetAsync("support/tickets");
        return Arr(body).Select(Ticket).ToList();
    }

    /// <summary>One ticket's conversation: the ticket, its messages oldest first, and which actions the signed-in owner may take.</summary>
    public static async Task<SupportDetail> SupportTicketAsync(this LedgerApi api, string number)
    {
        var body = await api.GetAsync("support/tickets/" + Uri.EscapeDataString(number));
        return Detail(body);
    }

    /// <summary>Opens a new ticket, carrying any files along, noting this as coming from the desktop app.</summary>
    public static async Task<SupportDetail> CreateSupportTicketAsync(
        this LedgerApi api, string title, string category, string productArea,
        bool moneyAffected, string message, IReadOnlyList<SupportUpload> files)
    {
        // The form is disposed after the upload returns, which disposes the file pieces inside it
        // as well.
        using var form = Form(files);
        form.Add(new StringContent(title.Trim()), "title");
        form.Add(new StringContent(category), "category");
        form.Add(new StringContent(productArea), "productArea");
        form.Add(new StringContent(moneyAffected ? "Yes" : "No"), "moneyAffected");
        form.Add(new StringContent(message.Trim()), "message");
        form.Add(new StringContent("Desktop Ledger"), "source");
        var body = await api.UploadAsync("support/tickets", form);
        return Detail(body);
    }

    /// <summary>Adds a reply to a ticket, with any files along.</summary>
    public static async Task<SupportDetail> ReplySupportAsync(
        this LedgerApi api, string number, string message, IReadOnlyList<SupportUpload> files)
    {
        using var form = Form(files);
        form.Add(new StringContent(message.Trim()), "message");
        var body = await api.UploadAsync("support/tickets/" + Uri.EscapeDataString(number) + "/replies", form);
        return Detail(body);
    }

    /// <summary>Resolves or reopens a ticket, returning the ticket as the service now sees it.</summary>
    public static async Task<SupportDetail> SupportCommandAsync(
        this LedgerApi api, string number, string command)
    {
        // The command goes into the query string unescaped, so it must already be a plain word.
        // The empty dictionary stands in as the request body.
        var body = await api.PostAsync("support/tickets/" + Uri.EscapeDataString(number) + "?command=" + command, new Dictionary<string, object>());
        return Detail(body);
    }

    /// <summary>One attached file, by its ticket, its message and its own id.</summary>
    public static Task<byte[]> SupportFileAsync(this LedgerApi api, string number, SupportFile file) =>
        api.DownloadAsync($"support/tickets/{Uri.EscapeDataString(number)}/messages/{file.MessageId}/attachments/{file.Id}");

    /// <summary>
    /// A missing "ticket" property throws, but absent "messages" or "attachments" become empty
    /// lists, and missing action flags read as false.
    /// </summary>
    public static SupportDetail Detail(JsonElement d) => new(
        Ticket(d.GetProperty("ticket")),
        Arr(d.TryGetProperty("messages", out var m) ? m : default)
            .Select(x => new SupportMessage(
                N(x, "id"),
                x.TryGetProperty("fromLandedex", out var f) && f.ValueKind == JsonValueKind.True,
                S(x, "author"), D(x, "createdAt"), S(x, "body"),
                Arr(x.TryGetProperty("attachments", out var a) ? a : default)
                    .Select(f => new SupportFile(N(f, "id"), N(f, "messageId"), S(f, "fileName"), N(f, "size"), S(f, "contentType"))).ToList()))
            .ToList(),
        B(d, "canReply"), B(d, "canResolve"), B(d, "canReopen"));

    public static SupportTicket Ticket(JsonElement t) => new(
        S(t, "number"), S(t, "reference"), S(t, "title"), S(t, "status"), S(t, "statusKey"),
        S(t, "category"), S(t, "productArea"), S(t, "openedBy"), D(t, "createdAt"), D(t, "updatedAt"), D(t, "closedAt"));

    private static MultipartFormDataContent Form(IReadOnlyList<SupportUpload> files)
    {
        var form = new MultipartFormDataContent();
        foreach (var f in files)
        {
            // Every file is sent as octet-stream whatever its extension. The service learns the
            // type only from the file name given as the third argument.
            var piece = new ByteArrayContent(f.Bytes);
            piece.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(piece, "files", f.Name);
        }
        return form;
    }

    private static IEnumerable<JsonElement> Arr(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Missing, null or non-string values all become an empty string, so callers never see null.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Any missing or non-numeric field reads as 0, so an id of 0 means the service sent none.
    /// GetInt64 throws on a fraction or a number beyond the long range.
    /// </summary>
    private static long N(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>
    /// Unlike S and N this does not check for an object first, so an element that is not an object
    /// throws here.
    /// </summary>
    private static bool B(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Missing or unparsable text gives null rather than a default date. A value without an offset
    /// is read as UTC, and the result is shown in the machine's local time.
    /// </summary>
    private static DateTime? D(JsonElement e, string n) =>
        DateTime.TryParse(S(e, n), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
            ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime() : null;
}

/// <summary>A ticket opened, with its messages and the actions the signed-in owner may take on it.</summary>
public sealed record SupportDetail(
    SupportTicket Ticket, IReadOnlyList<SupportMessage> Messages,
    bool CanReply, bool CanResolve, bool CanReopen);

/// <summary>One file chosen to send, as its own bytes rather than a path the network code could not reach twice.</summary>
public sealed record SupportUpload(string Name, byte[] Bytes);
