/*
 * Loads a subscription's branding settings and branding files from the ledger service, checks
 * edited values, and picks out which ones changed. The field tables drive everything:
 * BrandingAsync returns one entry per field in Colors, Communication and Contacts,
 * BrandingFilesAsync keeps only documents whose type is an Assets code, and Validate and Changes
 * then work on that same dictionary once it has been edited.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

public static class BrandingApi
{
    public static readonly IReadOnlyList<(string code, string label, string[] extensions)> Assets = new[]
    {
        ("LOGO_PRIMARY", "Primary Logo", new[] { ".png", ".jpg", ".jpeg", ".svg" }),
        ("LOGO_WIDE", "Wide Logo", new[] { ".png", ".jpg", ".jpeg" }),
        ("LOGO_FAVICON", "Favicon", new[] { ".png", ".ico", ".svg" }),
        ("STAMP", "Official Stamp", new[] { ".png", ".jpg", ".jpeg" }),
        ("SIGNATURE", "Authorised Signature", new[] { ".png", ".jpg", ".jpeg" }),
    };

    public static readonly IReadOnlyList<(string field, string label)> Colors = new[]
    {
        ("hexColorCode", "Primary Color"),
        ("secondaryColor", "Secondary Color"),
        ("accentColor", "Accent Color"),
    };

    public static readonly IReadOnlyList<(string field, string label, int max)> Communication = new[]
    {
        ("smsSenderName", "SMS Sender Name", 11),
        ("emailFromAddress", "Email From Address", 255),
        ("receiptHeader", "Receipt Header", 500),
        ("receiptFooter", "Receipt Footer", 500),
        ("statementDisplayName", "Statement Display Name", 500),
        ("statementHeader", "Statement Header", 500),
        ("statementFooter", "Statement Footer", 500),
    };

    public static readonly IReadOnlyList<(string field, string label, int max)> Contacts = new[]
    {
        ("customerPhone", "Customer Care Phone", 20),
        ("customerEmail", "Customer Care Email", 254),
        ("website", "Website", 200),
    };

    public static async Task<Dictionary<string, string>> BrandingAsync(this LedgerApi api)
    {
        var profile = await api.GetAsync("subscription/profile");
        // Every field becomes a key, and a missing or non-string value becomes "", so later
        // lookups never miss a key.
        return Colors.Select(c => c.field).Concat(Communication.Select(c => c.field))
            .Concat(Contacts.Select(c => c.field))
            .ToDictionary(f => f, f => profile.TryGetProperty(f, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "");
    }

    public static async Task<Dictionary<string, (long id, string fileName)>> BrandingFilesAsync(this LedgerApi api)
    {
        var docs = await api.GetAsync("subscription/profile/documents");
        var files = new Dictionary<string, (long, string)>();
        // Any response that is not an array yields an empty map.
        if (docs.ValueKind != JsonValueKind.Array)
        {
            return files;
        }

        foreach (var doc in docs.EnumerateArray())
        {
            var type = doc.TryGetProperty("documentType", out var t) ? t.GetString() ?? "" : "";
            if (Assets.Any(a => a.code == type))
            {
                // If two documents share a type, the later one in the array replaces the earlier.
                files[type] = (doc.GetProperty("id").GetInt64(),
                    doc.TryGetProperty("fileName", out var n) ? n.GetString() ?? "" : "");
            }
        }

        return files;
    }

    public static IReadOnlyList<string> Validate(IReadOnlyDictionary<string, string> v)
    {
        var problems = new List<string>();
        // A whitespace-only primary color fails here and also fails the format check below, giving
        // two messages.
        if (string.IsNullOrWhiteSpace(v.GetValueOrDefault("hexColorCode")))
        {
            problems.Add("Primary Color is required.");
        }

        // Needs "#" and exactly six hex digits, so "#1976D2" passes while "#FFF" and "1976D2"
        // fail.
        static bool Hex(string s) => Regex.IsMatch(s, "^#[0-9A-Fa-f]{6}$");
        foreach (var (field, label) in Colors)
        {
            var c = v.GetValueOrDefault(field);
            // Empty optional colors are skipped.
            if (!string.IsNullOrEmpty(c) && !Hex(c))
            {
                problems.Add($"{label} must look like #1976D2.");
            }
        }

        var sender = v.GetValueOrDefault("smsSenderName");
        // A missing sender name (null) passes, and only length is checked.
        if (sender is { Length: > 11 })
        {
            problems.Add("SMS Sender Name is at most 11 characters.");
        }

        var email = v.GetValueOrDefault("emailFromAddress");
        if (!string.IsNullOrEmpty(email) && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            problems.Add("Enter a valid Email From Address.");
        }

        var care = v.GetValueOrDefault("customerEmail");
        if (!string.IsNullOrEmpty(care) && !Regex.IsMatch(care, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            problems.Add("Enter a valid Customer Care Email.");
        }

        var phone = v.GetValueOrDefault("customerPhone");
        // Only "256" followed by exactly nine digits passes, twelve digits in all, so "0700123456"
        // or "+256700123456" fail.
        if (!string.IsNullOrEmpty(phone) && !Regex.IsMatch(phone, @"^256\d{9}$"))
        {
            problems.Add("Enter a Ugandan Customer Care Phone such as 256700123456.");
        }

        var web = v.GetValueOrDefault("website");
        // The scheme is optional, but the host needs a dot and a top-level part of at least two
        // letters, so "localhost" fails.
        if (!string.IsNullOrEmpty(web) && !Regex.IsMatch(web,
            @"^(https?://)?[A-Za-z0-9.-]+\.[A-Za-z]{2,}(/\S*)?$"))
        {
            problems.Add("Enter a web address such as www.example.co.ug.");
        }

        return problems;
    }

    public static Dictionary<string, object?> Changes(
        IReadOnlyDictionary<string, string> saved,
        IReadOnlyDictionary<string, string> edited)
    {
        // The trimmed edited value is compared with the saved value as stored, so saved "Acme"
        // against edited " Acme " is no change. A key missing from saved counts as "", and keys
        // missing from edited are never reported.
        return edited
            .Where(kv => kv.Value.Trim() != saved.GetValueOrDefault(kv.Key, ""))
            .ToDictionary(kv => kv.Key, kv => (object?)kv.Value.Trim());
    }
}
