using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// The note / document "widget" — the CRUD Fineract gives to a whole family of
/// owners: clients, loans, savings, groups, centers, shares. Different nouns,
/// one set of shapes, so one extension serves every detail pane. Each call is
/// the resource that owns the records.
/// </summary>
public static class EntityRecordsApi
{
    // --- Notes: /{path}/notes ------------------------------------------------

    public static async Task<IReadOnlyList<RecordCard>> NotesOfAsync(
        this LedgerApi api, string path) =>
        ClientRecords.Notes(await api.GetAsync($"{path}/notes"));

    /// <summary>
    /// The note is trimmed before sending; a null note throws here, before any request is made.
    /// </summary>
    public static Task AddNoteOnAsync(this LedgerApi api, string path, string note) =>
        api.PostAsync($"{path}/notes", new { note = note.Trim() });

    public static Task EditNoteOnAsync(this LedgerApi api, string path, long noteId, string note) =>
        api.PutAsync($"{path}/notes/{noteId}", new { note = note.Trim() });

    public static Task DeleteNoteOnAsync(this LedgerApi api, string path, long noteId) =>
        api.DeleteAsync($"{path}/notes/{noteId}");

    // --- Documents: /{path}/documents ----------------------------------------
    //
    // Multipart, exactly like client documents: a name, a description, and the
    // file.

    public static async Task<IReadOnlyList<RecordCard>> DocumentsOfAsync(
        this LedgerApi api, string path) =>
        ClientRecords.Documents(await api.GetAsync($"{path}/documents"));

    /// <summary>
    /// The description is always sent empty; the name is trimmed; fileName travels as the file
    /// part's file name.
    /// </summary>
    public static Task UploadDocumentOnAsync(
        this LedgerApi api, string path, string name, byte[] file, string fileName) =>
        api.UploadAsync($"{path}/documents", new MultipartFormDataContent
        {
            { new StringContent(name.Trim()), "name" },
            { new StringContent(""), "description" },
            { new ByteArrayContent(file), "file", fileName },
        });

    /// <summary>The raw bytes of one document — GET .../documents/{id}/attachment,
    /// a pass-through of the stored file, _without_ the json envelope.</summary>
    public static Task<byte[]> DownloadDocumentOfAsync(this LedgerApi api, string path, long documentId) =>
        api.DownloadAsync($"{path}/documents/{documentId}/attachment");

    public static Task DeleteDocumentOnAsync(this LedgerApi api, string path, long documentId) =>
        api.DeleteAsync($"{path}/documents/{documentId}");

    // --- Charges: /loans/{id}/charges ---------------------------------------

    public static async Task<IReadOnlyList<RecordCard>> LoanChargesAsync(
        this LedgerApi api, long loanId)
    {
        var page = await api.GetAsync($"loans/{loanId}/charges");
        // Each charge becomes a card whose tag is "Paid", else "Waived", else none; a charge
        // flagged both shows only "Paid". Fields that are absent, non-numeric or empty are dropped
        // rather than shown blank, so a card can carry from zero to four rows.
        return page.EnumerateArray().Select(c => new RecordCard(
            S(c, "name"),
            c.TryGetProperty("paid", out var paid) && paid.ValueKind == JsonValueKind.True ? new[] { "Paid" }
                : c.TryGetProperty("waived", out var waived) && waived.ValueKind == JsonValueKind.True ? new[] { "Waived" } : new string[0],
            new[]
            {
                ("Amount (UGX)", Amount("amount", ref c)),
                ("Outstanding (UGX)", Amount("amountOutstanding", ref c)),
                ("Due Date", c.TryGetProperty("dueDate", out var due) ? Display.Date(due) : null),
                ("Charged At", c.TryGetProperty("chargeTimeType", out var when) ? S(when, "value") : null),
            }.Where(x => !string.IsNullOrEmpty(x.Item2))
             .Select(x => KeyValuePair.Create(x.Item1, x.Item2!)).ToList(),
            c.GetProperty("id").GetInt64())).ToList();
    }

    /// <summary>
    /// The loan's charge options — `loans/{id}/charges/template`, for the
    /// new-charge dialog.
    /// </summary>
    public static async Task<IReadOnlyList<Option>> LoanChargeOptionsAsync(
        this LedgerApi api, long loanId)
    {
        // A template without chargeOptions yields an empty list rather than an error.
        var template = await api.GetAsync($"loans/{loanId}/charges/template");
        return template.TryGetProperty("chargeOptions", out var options)
            ? options.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "name"))).ToList()
            : new List<Option>();
    }

    public static Task AddLoanChargeAsync(
        this LedgerApi api, long loanId, long chargeId, long amount, DateTime? dueDate)
    {
        // locale and dateFormat go with every dated body so the server parses dueDate by the
        // pattern given here.
        var body = new Dictionary<string, object?>
        {
            ["chargeId"] = chargeId,
            ["amount"] = amount,
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        };
        // With no due date the key is omitted, so the server decides the date; when present it
        // uses the yyyy-MM-dd pattern declared in dateFormat.
        if (dueDate is not null) body["dueDate"] = dueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return api.PostAsync($"loans/{loanId}/charges", body);
    }

    /// <summary>
    /// The transaction date is formatted with the same pattern declared in dateFormat, so the two
    /// must stay in step.
    /// </summary>
    public static Task PayLoanChargeAsync(this LedgerApi api, long loanId, long chargeId, DateTime date) =>
        // `pay` -- the date is sent as a formatted string.
        api.PostAsync($"loans/{loanId}/charges/{chargeId}?command=pay", new Dictionary<string, object?>
        {
            ["transactionDate"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        });

    /// <summary>
    /// `PUT /loans/{loanId}/charges/{id}` — amount and due date.
    /// </summary>
    public static Task UpdateLoanChargeAsync(
        this LedgerApi api, long loanId, long chargeId, long amount, DateTime? dueDate)
    {
        var body = new Dictionary<string, object?>
        {
            ["amount"] = amount,
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        };
        // As on add, a null due date leaves dueDate out of the update body.
        if (dueDate is not null) body["dueDate"] = dueDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return api.PutAsync($"loans/{loanId}/charges/{chargeId}", body);
    }

    public static Task DeleteLoanChargeAsync(this LedgerApi api, long loanId, long chargeId) =>
        api.DeleteAsync($"loans/{loanId}/charges/{chargeId}");

    /// <summary>
    /// The adjustment body: the amount is always sent, the payment mode and the
    /// note are optional (omitted when empty).
    /// </summary>
    public static Dictionary<string, object?> AdjustmentBody(long amount, long? paymentTypeId, string note)
    {
        var body = new Dictionary<string, object?> { ["amount"] = amount, ["locale"] = "en" };
        // A null payment type omits the key instead of sending null.
        if (paymentTypeId is not null) body["paymentTypeId"] = paymentTypeId.Value;
        // A note that is empty or only whitespace leaves the key out entirely; otherwise it goes
        // in trimmed.
        if (note.Trim().Length > 0) body["note"] = note.Trim();
        return body;
    }

    public static Task AdjustLoanChargeAsync(this LedgerApi api, long loanId, long chargeId, long amount, long? paymentTypeId, string note) =>
        // `adjustment` -- the payment mode and the note ride alongside, and
        // are omitted when empty.
        api.PostAsync($"loans/{loanId}/charges/{chargeId}?command=adjustment", AdjustmentBody(amount, paymentTypeId, note));

    public static Task WaiveLoanChargeAsync(this LedgerApi api, long loanId, long chargeId) =>
        // `waive` -- an empty body.
        api.PostAsync($"loans/{loanId}/charges/{chargeId}?command=waive", new { });

    /// <summary>
    /// Yields "" for a non-object element, a missing key or a non-string value, so a card's title
    /// is never null.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>The amount as a number, grouped; null when absent or not a number.</summary>
    private static string? Amount(string n, ref JsonElement c) =>
        c.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal().ToString("N0") : null;
}
