using System.Net.Http.Headers;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// One import the server offers: its name, the entity type its runs are listed under, the path
/// its template is downloaded from and uploaded to, and how many of the office, staff and legal
/// form pickers its template takes (1 to 3).
/// </summary>
public sealed record BulkImport(string Name, string EntityType, string UrlSuffix, int FormFields);

/// <summary>One past run of an import and how many of its rows went in.</summary>
public sealed record ImportRun(long ImportId, string Name, string Started, string Ended, bool Completed,
    long Total, long Succeeded, long Failed);

/// <summary>
/// Bulk import through the Excel template. Each import is one request; the result arrives as a
/// downloaded workbook (the template with per-row status columns appended).
/// </summary>
public static class BulkImportsApi
{
    /// <summary>The legal-form value Mifos expects for client imports.</summary>
    public static string LegalForm(string choice) => choice switch
    {
        "Person" => "CLIENTS_PERSON",
        "Entity" => "CLIENTS_ENTITY",
        _ => "",
    };

    /// <summary>
    /// The legal form a client file is for, read from its name — every download carries
    /// "-Person" or "-Entity", and the upload must send the same form as the template it came
    /// from.
    /// </summary>
    public static string LegalFormOfFile(BulkImport b, string fileName) => b.Name == "Clients"
        ? fileName.Contains("entity", StringComparison.OrdinalIgnoreCase) ? "CLIENTS_ENTITY"
        : fileName.Contains("person", StringComparison.OrdinalIgnoreCase) ? "CLIENTS_PERSON" : ""
        : "";

    /// <summary>The download-template path (template filtered by the current criteria).</summary>
    public static string TemplatePath(BulkImport b, long? officeId, long? staffId, string legalForm)
    {
        // Each filter is added only when it has a value, so an empty legal form or a missing
        // office or staff id leaves that parameter out entirely.
        var query = (officeId.HasValue ? $"&officeId={officeId}" : "")
            + (staffId.HasValue ? $"&staffId={staffId}" : "")
            + (legalForm.Length > 0 ? "&legalFormType=" + legalForm : "");
        // The date format is percent-encoded here because it sits in the query string; the upload
        // sends the same "dd MMMM yyyy" pattern unencoded as a form field.
        return $"{b.UrlSuffix}/downloadtemplate?locale=en&dateFormat=dd%20MMMM%20yyyy{query}";
    }

    public static Task<byte[]> DownloadTemplateAsync(
        this LedgerApi api, BulkImport b, long? officeId, long? staffId, string legalForm) =>
        api.DownloadAsync(TemplatePath(b, officeId, staffId, legalForm));

    /// <summary>Posts the filled workbook.</summary>
    public static Task UploadImportAsync(
        this LedgerApi api, BulkImport b, byte[] file, string fileName)
    {
        // Client workbooks are form variants, so the same upload must send its form too.
        var legal = LegalFormOfFile(b, fileName);
        // The part names "file", "locale" and "dateFormat" are the form fields the upload endpoint
        // reads; the locale and date format match those used for the template download.
        var content = new MultipartFormDataContent
        {
            { new ByteArrayContent(file)
            { Headers = { ContentType = new MediaTypeHeaderValue("application/vnd.ms-excel") } }, "file", fileName },
            { new StringContent("en"), "locale" },
            { new StringContent("dd MMMM yyyy"), "dateFormat" },
        };
        // Non-client imports, and client files whose name has neither "entity" nor "person", are
        // posted with no legal-form query.
        return api.UploadAsync(
            $"{b.UrlSuffix}/uploadtemplate" + (legal.Length > 0 ? "?legalFormType=" + legal : ""),
            content);
    }

    /// <summary>Past runs for this import, newest first.</summary>
    public static async Task<IReadOnlyList<ImportRun>> ImportsAsync(this LedgerApi api, BulkImport b)
    {
        // Runs are filtered by the import's entity type, not by its URL suffix.
        var list = await api.GetAsync($"imports?entityType={b.EntityType}");
        return Runs(list);
    }

    internal static IReadOnlyList<ImportRun> Runs(JsonElement list)
    {
        // A non-array reply yields an empty list rather than an error.
        if (list.ValueKind != JsonValueKind.Array) return [];
        // Missing or wrongly typed fields fall back to zero, empty text or false, so one odd row
        // does not fail the whole list; sorting by descending id puts the newest run first.
        return list.EnumerateArray().Select(i => new ImportRun(
            N(i, "importId"),
            i.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "",
            i.TryGetProperty("importTime", out var t) ? Display.Date(t) : "",
            i.TryGetProperty("endTime", out var e) ? Display.Date(e) : "",
            i.TryGetProperty("completed", out var c) && c.ValueKind == JsonValueKind.True,
            N(i, "totalRecords"), N(i, "successCount"), N(i, "failureCount"))).OrderByDescending(r => r.ImportId).ToList();
    }

    /// <summary>The filled-in copy of a run's workbook, with per-row status columns.</summary>
    public static Task<byte[]> DownloadResultAsync(this LedgerApi api, long importId) =>
        api.DownloadAsync($"imports/downloadOutputTemplate?importDocumentId={importId}");

    /// <summary>Staff of a branch, for the sheet's picker.</summary>
    public static async Task<IReadOnlyList<Option>> OfficeStaffAsync(this LedgerApi api, long officeId)
    {
        // Unlike the run list, each staff entry must carry a numeric "id" or reading it throws.
        var list = await api.GetAsync($"staff?officeId={officeId}");
        return list.ValueKind != JsonValueKind.Array ? [] :
            list.EnumerateArray().Select(s => new Option(s.GetProperty("id").GetInt64(),
                s.TryGetProperty("displayName", out var n) ? n.GetString() ?? "" : "")).ToList();
    }

    /// <summary>
    /// Only JSON numbers are read; a missing field, null or a numeric string gives 0.
    /// </summary>
    private static long N(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;

    /// <summary>Every import template the server offers, in the server's menu order.</summary>
    public static readonly IReadOnlyList<BulkImport> All =
    [
        new("Groups", "groups", "groups", 2),
        new("Centers", "centers", "centers", 2),
        new("Clients", "client", "clients", 3),
        new("Guarantors", "guarantors", "loans/1/guarantors", 1),
        new("Journal Entries", "gljournalentries", "journalentries", 1),
        new("Loan Accounts", "loans", "loans", 2),
        new("Savings Accounts", "savingsaccount", "savingsaccounts", 2),
        new("Fixed Deposit Accounts", "fixeddepositaccounts", "fixeddepositaccounts", 2),
        new("Recurring Deposit Accounts", "recurringdeposits", "recurringdepositaccounts", 2),
        new("Chart of Accounts", "chartofaccounts", "glaccounts", 2),
        new("Share Accounts", "shareaccounts", "accounts/share", 1),
        new("Loan Repayments", "loantransactions", "loans/repayments", 1),
        new("Savings Transactions", "savingstransactions", "savingsaccounts/transactions", 1),
        new("Fixed Deposit Transactions", "fixeddeposittransactions", "fixeddepositaccounts/transaction", 1),
        new("Recurring Deposit Transactions", "recurringdepositstransactions", "recurringdepositaccounts/transactions", 1),
    ];
}
