/*
 * Wraps the ledger's form template endpoints. It lists, fetches, edits, resets and renders
 * templates, and it handles signed copies that are kept as documents on a loan, savings account or
 * customer. SignedTarget picks that owner, and every signed-copy call builds its document path
 * from it. SignedChecks checks an upload before it is attached. Attached copies are matched back
 * to their templates through the name from SignedName or the form type tag in the description.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Landedex.Core;

public static partial class FormTemplatesApi
{
	public const int SignedMaxMb = 5;

	/// <summary>
	/// Maps entity type keys, as found in FormTemplate.EntityType and in field key prefixes, to
	/// labels shown to users.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, string> EntityLabels = new Dictionary<string, string>
	{
		["client"] = "Customer", ["loan"] = "Loan", ["savings"] = "Savings or Deposit",
		["share"] = "Shares", ["institution"] = "Institution",
	};

	public static async Task<IReadOnlyList<FormTemplate>> FormTemplatesAsync(this LedgerApi api, CancellationToken ct = default)
	{
		var body = await api.GetAsync("formtemplates", ct);
		// A reply that is not a JSON array gives an empty list instead of an error.
		return body.ValueKind == JsonValueKind.Array ? body.EnumerateArray().Select(Parse).ToList() : [];
	}

	public static async Task<FormTemplate> FormTemplateAsync(this LedgerApi api, long id, CancellationToken ct = default)
		=> Parse(await api.GetAsync($"formtemplates/{id}", ct));

	public static async Task<IReadOnlyList<KeyValuePair<string, string>>> FormFieldsAsync(this LedgerApi api, CancellationToken ct = default)
		=> Fields(await api.GetAsync("formtemplates/fields", ct));

	public static async Task<bool> UpdateFormTemplateAsync(this LedgerApi api, FormTemplate saved, string name, bool active, string body)
	{
		// When nothing differs from the saved template, no request is sent and the method returns
		// false.
		var changed = Changes(saved, name, active, body);
		if (changed.Count == 0) return false;
		await api.PutAsync($"formtemplates/{saved.Id}", changed);
		return true;
	}

	public static Task ResetFormTemplateAsync(this LedgerApi api, long id)
		=> api.PostAsync($"formtemplates/{id}?command=reset", new { });

	public static Task<byte[]> RenderFormAsync(this LedgerApi api, long id, bool prefill, FormRecord? record = null, CancellationToken ct = default)
		=> api.DownloadAsync(RenderPath(id, prefill, record), ct);

	public static Task AttachSignedFormAsync(this LedgerApi api, FormTemplate form, FormRecord record, byte[] file, string fileName)
	{
		// With no loan, savings or customer id there is no documents path, so the upload is
		// refused before any request is made.
		if (SignedTarget(record) is not var (prefix, _))
			throw new InvalidOperationException("A signed copy needs a customer or an account.");
		// The description ends with the form type in parentheses, which SignedFormTypeOf reads
		// back through TaggedType to recognise this copy later.
		return api.UploadAsync($"{prefix}/documents", new MultipartFormDataContent
		{
			{ new StringContent(SignedName(form)), "name" },
			{ new StringContent($"Signed copy of the {form.Name} ({form.FormType})"), "description" },
			{ new ByteArrayContent(file), "file", fileName },
		});
	}

	public static Task ReplaceSignedFormAsync(
		this LedgerApi api, FormTemplate form, FormRecord record, long documentId, byte[] file, string fileName)
	{
		if (SignedTarget(record) is not var (prefix, _))
			throw new InvalidOperationException("A signed copy needs a customer or an account.");
		// Puts over the existing document id, reusing the same name and description
		// as a new attachment so the type lookup still matches.
		return api.UploadAsync($"{prefix}/documents/{documentId}", new MultipartFormDataContent
		{
			{ new StringContent(SignedName(form)), "name" },
			{ new StringContent($"Signed copy of the {form.Name} ({form.FormType})"), "description" },
			{ new ByteArrayContent(file), "file", fileName },
		}, replace: true);
	}

	public static Task DeleteSignedFormAsync(this LedgerApi api, FormRecord record, long documentId)
		=> SignedTarget(record) is var (prefix, _) ? api.DeleteAsync($"{prefix}/documents/{documentId}") : Task.CompletedTask;

	public static Task<byte[]> DownloadSignedFormAsync(this LedgerApi api, FormRecord record, long documentId)
		=> api.DownloadAsync($"{SignedTarget(record)!.Value.Prefix}/documents/{documentId}/attachment");

	public static async Task<IReadOnlyDictionary<string, IReadOnlyList<SignedFormCopy>>> SignedCopiesAsync(
		this LedgerApi api, FormRecord record, IReadOnlyList<FormTemplate> forms)
	{
		if (SignedTarget(record) is not var (prefix, _))
			return new Dictionary<string, IReadOnlyList<SignedFormCopy>>();
		return CopiesByForm(await api.GetAsync($"{prefix}/documents"), forms);
	}

	internal static IReadOnlyDictionary<string, IReadOnlyList<SignedFormCopy>> CopiesByForm(JsonElement documents, IReadOnlyList<FormTemplate> forms)
	{
		if (documents.ValueKind != JsonValueKind.Array) return new Dictionary<string, IReadOnlyList<SignedFormCopy>>();
		// Documents that match no template are dropped, and the rest are grouped by form type. A
		// document without a numeric id gets id 0.
		return documents.EnumerateArray()
			.Select(d => new SignedFormCopy(
				d.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt64() : 0, S(d, "name"), S(d, "description"), S(d, "fileName"), S(d, "type")))
			.Select(copy => (type: SignedFormTypeOf(copy.Name, copy.Description, forms), copy))
			.Where(x => x.type != null)
			.GroupBy(x => x.type!)
			.ToDictionary(g => g.Key, g => (IReadOnlyList<SignedFormCopy>)g.Select(x => x.copy).ToList());
	}

	public static string? SignedFormTypeOf(string? name, string? description, IReadOnlyList<FormTemplate> forms)
	{
		// The tag in the description wins when it names a known form type. Otherwise the trimmed
		// name is compared with each template's signed name, and the first match is returned.
		var tagged = TaggedType().Match(description ?? "");
		if (tagged.Success && forms.Any(f => f.FormType == tagged.Groups[1].Value)) return tagged.Groups[1].Value;
		return forms.FirstOrDefault(f => SignedName(f) == (name ?? "").Trim())?.FormType;
	}

	public static IReadOnlyList<FormTemplate> ForStep(IEnumerable<FormTemplate> forms, string step)
		=> forms.Where(f => f.OfferedAt(step)).ToList();

	public static async Task<IReadOnlyList<string>> SignedTargetDocumentNamesAsync(this LedgerApi api, FormRecord record)
	{
		// The names are compared with SignedName in the duplicate check of SignedChecks. A
		// document whose name is missing or not a string adds an empty string.
		if (SignedTarget(record) is not var (prefix, _)) return Array.Empty<string>();
		var body = await api.GetAsync($"{prefix}/documents");
		return body.ValueKind != JsonValueKind.Array
			? []
			: body.EnumerateArray().Select(d => d.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "").ToList();
	}

	public static string SignedName(FormTemplate form) => form.Name + " (Signed)";

	public static IReadOnlyList<FormTemplate> Offered(IEnumerable<FormTemplate> forms, IReadOnlyList<string> entityTypes) => forms
		.Where(f => f.Active && entityTypes.Contains(f.EntityType))
		.OrderBy(f => entityTypes.ToList().IndexOf(f.EntityType)).ToList();

	public static IReadOnlyList<KeyValuePair<string, string>> FieldsFor(FormTemplate form, IEnumerable<KeyValuePair<string, string>> fields)
		=> fields.Where(f =>
		{
			// A key such as "loan.amount" has the group "loan". Keys with no dot, and keys in the
			// institution group, suit every form. An institution form gets only those. Other forms
			// also get client keys and keys of their own entity type, so a savings form keeps
			// "client.name" but not "loan.amount".
			var group = f.Key.Contains('.') ? f.Key.Split('.')[0] : "";
			if (group == "" || group == "institution") return true;
			return form.EntityType != "institution" && (group == "client" || group == form.EntityType);
		}).ToList();

	internal static string RenderPath(long id, bool prefill, FormRecord? record)
	{
		// For example, id 12 with prefill on and ClientId 3 gives
		// "formtemplates/12/render?prefill=true&clientId=3". Ids that are null are left out.
		var query = new StringBuilder($"formtemplates/{id}/render?prefill={(prefill ? "true" : "false")}");
		void Add(string key, long? value) { if (value is { } v) query.Append($"&{key}={v}"); }
		Add("clientId", record?.ClientId);
		Add("loanId", record?.LoanId);
		Add("savingsId", record?.SavingsId);
		Add("shareId", record?.ShareId);
		return query.ToString();
	}

	public static (string Prefix, string Where)? SignedTarget(FormRecord record)
	{
		// The checks run in order loan, savings, customer, so a record with both LoanId 7 and
		// ClientId 3 maps to "loans/7". ShareId is never used here.
		if (record.LoanId is { } loan) return ($"loans/{loan}", "the loan's Documents");
		if (record.SavingsId is { } savings) return ($"savings/{savings}", "the account's Documents");
		if (record.ClientId is { } client) return ($"clients/{client}", "the customer's Documents");
		return null;
	}

	public static string? SignedKind(ReadOnlySpan<byte> head)
	{
		// The file type is read from its first bytes, not from the file name.
		if (head.StartsWith("%PDF"u8)) return "pdf";
		if (head.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "jpeg";
		if (head.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 })) return "png";
		return null;
	}

	public static string SizeText(long size)
		=> size < 1_048_576 ? $"{Math.Max(1L, (long)Math.Round(size / 1024.0))} KB" : $"{size / 1_048_576.0:0.0} MB";

	public static IReadOnlyList<SignedFormCheck> SignedChecks(byte[] file, FormTemplate form, IReadOnlyCollection<string> existingNames, (int Width, int Height)? imageSize = null)
	{
		// An empty file returns only this blocking check, so no other check runs on it.
		if (file.Length == 0) return [new(false, true, "The file is empty.")];
		var kind = SignedKind(file);
		var checks = new List<SignedFormCheck>
		{
			kind == null
				? new(false, true, "This is not a PDF, JPEG or PNG file. Scan or photograph the form again.")
				: new(true, true, "File type: " + kind.ToUpperInvariant() + "."),
		};
		// The limit is 5 × 1024 × 1024 = 5,242,880 bytes. The arithmetic is done in long.
		var oversized = file.Length > SignedMaxMb * 1024L * 1024L;
		checks.Add(new(!oversized, true, oversized
			? $"The file is {SizeText(file.Length)}; the limit is {SignedMaxMb} MB. Scan at a lower quality."
			: "Size: " + SizeText(file.Length) + "."));
		if (kind == "pdf")
		{
			// Latin-1 maps each byte to one char, so the regexes can scan the raw PDF bytes as
			// text.
			var content = Encoding.Latin1.GetString(file);
			var pages = PdfPage().Matches(content).Count;
			// The "%%EOF" marker must appear somewhere after the first byte. Page objects are
			// counted by "/Type /Page", and the regex excludes "/Pages".
			checks.Add(content.LastIndexOf("%%EOF", StringComparison.Ordinal) > 0
				? new(true, false, pages > 0 ? $"The PDF opens: {pages} page{(pages == 1 ? "" : "s")}." : "The PDF opens.")
				: new(false, false, "The PDF looks incomplete and may not open. Check the preview."));
			if (PdfEncrypt().IsMatch(content)) checks.Add(new(false, false, "The PDF is password protected. Others may not be able to open it."));
		}
		else if (kind != null)
		{
			// A null imageSize means the image could not be decoded, and that blocks saving. A
			// longest side under 1000 pixels only warns.
			if (imageSize is not var (width, height))
				checks.Add(new(false, true, "The picture cannot be opened. Photograph the form again."));
			else
			{
				var small = Math.Max(width, height) < 1000;
				checks.Add(new(!small, false, small
					? $"The picture is small ({width} x {height}) and may be hard to read. Check the preview."
					: $"The picture opens: {width} x {height}."));
			}
		}
		// A copy with the same signed name only warns, because saving adds a copy beside the
		// earlier one.
		if (existingNames.Contains(SignedName(form)))
			checks.Add(new(false, false, "A signed copy of this form is already attached. Saving adds another copy; the earlier one stays."));
		return checks;
	}

	public static bool CanSave(IReadOnlyList<SignedFormCheck> checks)
		=> checks.Count > 0 && !checks.Any(c => !c.Ok && c.Blocks);

	public static string SafeBody(string html)
	{
		var cleaned = html ?? "";
		string previous;
		// The removal repeats until the text stops changing, because deleting one tag can join the
		// pieces around it into a new match.
		do { previous = cleaned; cleaned = BlockTags().Replace(cleaned, ""); } while (cleaned != previous);
		cleaned = EventAttributes().Replace(cleaned, "");
		// A javascript: URL in href or src is replaced by "#", and the attribute and its opening
		// quote are kept.
		return ScriptUrls().Replace(cleaned, "$1#");
	}

	public static Dictionary<string, object?> Changes(FormTemplate saved, string name, bool active, string body)
	{
		var changed = new Dictionary<string, object?>();
		// The name is compared and sent trimmed. The body is compared exactly as given.
		if (name.Trim() != saved.Name) changed["name"] = name.Trim();
		if (active != saved.Active) changed["active"] = active;
		if (body != saved.Body) changed["body"] = body;
		return changed;
	}

	/// <summary>
	/// Missing or mistyped fields become 0, an empty string or false. Missing steps give an empty
	/// list.
	/// </summary>
	internal static FormTemplate Parse(JsonElement f) => new(
		f.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0,
		S(f, "formType"), S(f, "name"), S(f, "category"), S(f, "entityType"), S(f, "description"), S(f, "body"),
		B(f, "active"), B(f, "customised"),
		f.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array
			? steps.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
			: []);

	internal static IReadOnlyList<KeyValuePair<string, string>> Fields(JsonElement reply)
		=> reply.ValueKind == JsonValueKind.Object
			? reply.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? p.Name : p.Name)).ToList()
			: [];

	private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
	/// <summary>
	/// Only a JSON true value counts as true. A missing property, false or null gives false.
	/// </summary>
	private static bool B(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

	[GeneratedRegex(@"/Type\s*/Page(?![s\w])")]
	private static partial Regex PdfPage();

	/// <summary>
	/// The pattern matches a lowercase, digit or underscore word in parentheses at the end of the
	/// text, allowing trailing spaces.
	/// </summary>
	[GeneratedRegex(@"\(([a-z0-9_]+)\)\s*$")]
	private static partial Regex TaggedType();

	[GeneratedRegex(@"/Encrypt\b")]
	private static partial Regex PdfEncrypt();

	[GeneratedRegex(@"<\s*(script|iframe|object|embed|style|link|meta)\b[^>]*>.*?<\s*/\s*\1\s*>|<\s*(script|iframe|object|embed|style|link|meta)\b[^>]*/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
	private static partial Regex BlockTags();

	[GeneratedRegex(@"[\s/]+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.IgnoreCase)]
	private static partial Regex EventAttributes();

	[GeneratedRegex(@"((?:href|src)\s*=\s*[""']?)\s*javascript:[^""'\s>]*", RegexOptions.IgnoreCase)]
	private static partial Regex ScriptUrls();
}
