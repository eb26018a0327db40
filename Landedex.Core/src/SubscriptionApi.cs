/*
 * Wraps the back office's subscription endpoints as extension methods on LedgerApi, turning their
 * JSON into label/value rows and RecordCards for the screens and building the bodies the screens
 * send back. Every read goes through S, N and Arr, which turn a missing or wrongly typed field
 * into "" or 0 and a non-array into an empty sequence, and most row lists then drop any row whose
 * value came out empty. Top-ups, liquidations and profile edits come in two steps: a plain builder
 * or validator makes the dictionary, then a separate Async method sends it. A receipt upload needs
 * the id returned by CreateTopupAsync, so it can only follow the top-up. The only shared state is
 * read-only lookup tables.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

// <summary>The institution's subscription: profile, documents, service wallet, invoices, plans and service bundles.</summary>
public static class SubscriptionApi
{
    // <summary>The institution's profile, in the words it is named by.</summary>
    public static async Task<(IReadOnlyList<KeyValuePair<string, string>> Fields, JsonElement Profile)> ProfileAsync(this LedgerApi api)
    {
        // The raw profile is returned beside the rows so a caller can still read fields the rows
        // leave out.
        JsonElement p = await api.GetAsync("subscription/profile");
        return (ProfileFields(p), p);
    }

    /// <summary>
    /// Builds the rows in a fixed order and drops those whose value is empty. A pricingTier that is
    /// missing or not an object leaves both Current Plan and Monthly Fee empty, so both rows
    /// vanish. A negative fee reads "Custom Pricing"; 150000 reads "150,000" with the current
    /// culture's separators.
    /// </summary>
    internal static IReadOnlyList<KeyValuePair<string, string>> ProfileFields(JsonElement p) {
        JsonElement? b = p.TryGetProperty("pricingTier", out var t) && t.ValueKind == JsonValueKind.Object ? t : null;
        JsonElement? admin = p.TryGetProperty("admin", out var a) && a.ValueKind == JsonValueKind.Object ? a : null;
        string Admin(string n) => admin is JsonElement ad ? S(ad, n) : "";
        decimal? fee = b is JsonElement bb && bb.ValueKind == JsonValueKind.Object
            && bb.TryGetProperty("monthlyPriceUgx", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetDecimal() : null;
        string cycle = S(p, "billingCycle");
        // Billing cycle "MONTHLY" becomes "Monthly". Contact Phone falls back to the raw number
        // when Display.Phone gives null.
        return new (string Name, string Value)[] {
            ("Registered Name", S(p, "fullCompanyName")),
            ("Identifier", S(p, "identifier")),
            ("Physical Address", S(p, "physicalAddress")),
            ("Contact Email", Admin("email")),
            ("Contact Phone", Display.Phone(Admin("phoneNumber")) ?? Admin("phoneNumber")),
            ("Institution Status", S(p, "statusDisplay")),
            ("Subscription Status", S(p, "subscriptionStatusDisplay")),
            ("Current Plan", b is JsonElement pt ? S(pt, "name") : ""),
            ("Monthly Fee (UGX)", fee is decimal amount ? (amount < 0 ? "Custom Pricing" : amount.ToString("N0")) : ""),
            ("Billing Cycle", cycle == "" ? "" : char.ToUpperInvariant(cycle[0]) + cycle[1..].ToLowerInvariant()),
            ("Next Billing Date", p.TryGetProperty("nextBillingDate", out var d) ? Display.Date(d) : ""),
        }.Where(x => x.Value.Length > 0).Select(x => KeyValuePair.Create(x.Name, x.Value)).ToList();
    }

    // <summary>Only what has been changed and given a value goes back — an empty box means keep what's there.</summary>
    public static Dictionary<string, object> ProfileChanges(string address, string savedAddress, string email, string savedEmail)
    {
        // An empty result means nothing changed. Values are compared after trimming, so "  Plot 4
        // " against a saved "Plot 4" sends nothing. A box cleared to blank sends nothing either,
        // so a field cannot be emptied here.
        var body = new Dictionary<string, object>();
        if (address.Trim() is { Length: > 0 } a && a != savedAddress) body["physicalAddress"] = a;
        if (email.Trim() is { Length: > 0 } e && e != savedEmail) body["adminEmail"] = e;
        return body;
    }

    /// <summary>
    /// Sends whatever ProfileChanges built; ChangePlanAsync PUTs to this same endpoint with only
    /// pricingTierId.
    /// </summary>
    public static Task UpdateProfileAsync(this LedgerApi api, Dictionary<string, object> changes) =>
        api.PutAsync("subscription/profile", changes);

    // <summary>What the institution has put on file — certificates, licences and so on.</summary>
    public static async Task<IReadOnlyList<RecordCard>> InstitutionDocumentsAsync(this LedgerApi api)
    {
        // The card title is the label from DocumentTypes. For an unknown code FirstOrDefault
        // yields a default tuple whose Label is null, so the raw documentType code is shown
        // instead. The card id comes from N and is 0 when the document has no numeric id.
        var documents = Arr(await api.GetAsync("subscription/profile/documents"));
        return documents.Select(d => new RecordCard(
            DocumentTypes.FirstOrDefault(t => t.Value == S(d, "documentType")).Label ?? S(d, "documentType"), [],
            new (string, string)[] {
                ("File", S(d, "fileName")),
                ("Uploaded", d.TryGetProperty("uploadedDate", out var u) ? Display.Date(u) : ""),
            }.Where(x => x.Item2.Length > 0).Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList(),
            N(d, "id"), "")).ToList();
    }

    // <summary>Puts a document on file, asking for the one already there to be replaced when told to.</summary>
    public static Task UploadInstitutionDocumentAsync(this LedgerApi api, string type, byte[] file, string fileName, bool replace)
    {
        // The form parts are named "file" and "documentType".
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", fileName }, { new StringContent(type), "documentType" } };
        // When replace is false no replace part is sent at all, rather than "false".
        if (replace) form.Add(new StringContent("true"), "replace");
        return api.UploadAsync("subscription/profile/documents", form);
    }

    // <summary>Hands the saved file back.</summary>
    public static Task<byte[]> DownloadInstitutionDocumentAsync(this LedgerApi api, long id) =>
        api.DownloadAsync($"subscription/profile/documents/{id}/download");

    /// <summary>
    /// Takes the id shown on the cards from InstitutionDocumentsAsync.
    /// </summary>
    public static Task DeleteInstitutionDocumentAsync(this LedgerApi api, long id) =>
        api.DeleteAsync($"subscription/profile/documents/{id}");

    // <summary>Standing on the secure service wallet: the balance actually on the account, and the part of it that can be spent.</summary>
    public static async Task<IReadOnlyList<KeyValuePair<string, string>>> WalletAsync(this LedgerApi api)
    {
        // Bal tries each name in turn and takes the first numeric one. With only {"balance":
        // 5000}, both Actual and Available read "5,000". Status prefers statusDisplay and falls
        // back to status.
        var w = await api.GetAsync("subscription/wallet");
        decimal? Bal(params string[] names)
        {
            foreach (var n in names)
                if (w.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number) return v.GetDecimal();
            return null;
        }
        string Money(params string[] n) => Bal(n) is decimal v ? v.ToString("N0") : "";
        return new[] {
            ("Wallet Account", S(w, "accountNo")),
            ("Actual Balance (UGX)", Money("actualBalance", "balance")),
            ("Available Balance (UGX)", Money("availableBalance", "balance")),
            ("Status", S(w, "statusDisplay") is { Length: > 0 } s ? s : S(w, "status")),
        }.Where(x => x.Item2.Length > 0).Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList();
    }

    // <summary>Why a top-up can't be filed as it stands, in the order the fields sit on the form.</summary>
    public static IReadOnlyList<string> ValidateTopup(string channel, long? amount, string bankName, string bankReference, string msisdn)
    {
        // An empty list means the top-up may be filed. A null or non-positive amount fails. BANK
        // needs both bank and reference to be non-blank. MOMO needs exactly 12 digits starting 256
        // after trimming. Any other channel gets only the amount check. The strings must not be
        // null because each is trimmed.
        var problems = new List<string>();
        if (amount is not > 0) problems.Add("Enter an amount more than zero.");
        if (channel == "BANK" && (bankName.Trim().Length == 0 || bankReference.Trim().Length == 0))
            problems.Add("Enter the bank and the deposit reference.");
        if (channel == "MOMO" && !Regex.IsMatch(msisdn.Trim(), @"^256\d{9}$"))
            problems.Add("Enter the payer's number as 256XXXXXXXXX.");
        return problems;
    }

    // <summary>Filing a top-up: a bank deposit carries its bank and reference, MoMo its provider and payer's number.</summary>
    public static Dictionary<string, object> TopupBody(string channel, long amount, string bankName, string bankReference, string provider, string msisdn)
    {
        // The amount is not nullable here, so run ValidateTopup first. Bank fields and msisdn are
        // trimmed, provider is sent as given, and any channel other than BANK or MOMO gets just
        // channel and amount.
        var body = new Dictionary<string, object> { ["channel"] = channel, ["amount"] = amount };
        if (channel == "BANK") { body["bankName"] = bankName.Trim(); body["bankReference"] = bankReference.Trim(); }
        if (channel == "MOMO") { body["provider"] = provider; body["msisdn"] = msisdn.Trim(); }
        return body;
    }

    public static async Task<long> CreateTopupAsync(this LedgerApi api, Dictionary<string, object> body)
    {
        // The new top-up's id is read from resourceId; it is 0 if the response has none.
        var created = await api.PostAsync("subscription/wallet-topups", body);
        return N(created, "resourceId");
    }

    /// <summary>
    /// topupId is the value returned by CreateTopupAsync; the receipt goes as a single "file" part.
    /// </summary>
    public static Task UploadTopupReceiptAsync(this LedgerApi api, long topupId, byte[] file, string fileName) =>
        api.UploadAsync($"subscription/wallet-topups/{topupId}/receipt", new MultipartFormDataContent { { new ByteArrayContent(file), "file", fileName } });

    // <summary>Winding down the balance, to a named bank account or a MoMo number.</summary>
    public static Dictionary<string, object> LiquidationBody(
        long amount, string channel, string provider, string phone, string accountName, string accountNumber, string bankName, string branch, string notes)
    {
        // MOMO keeps msisdn even when blank, because only narration passes through NullIfBlank.
        // Every other channel is treated as a bank payout, and any of its blank fields is dropped.
        var beneficiary = channel == "MOMO"
            ? new Dictionary<string, object?> { ["msisdn"] = phone.Trim(), ["narration"] = notes.Trim().NullIfBlank() }
            : new Dictionary<string, object?> {
                ["account_name"] = accountName.Trim().NullIfBlank(),
                ["account_number"] = accountNumber.Trim().NullIfBlank(),
                ["bank_name"] = bankName.Trim().NullIfBlank(),
                ["branch"] = branch.Trim().NullIfBlank(),
                ["narration"] = notes.Trim().NullIfBlank(),
            };
        // Null entries are filtered out so the beneficiary fits Dictionary<string, object>. A
        // non-MOMO payout always names FLUTTERWAVE as provider, and the provider argument is
        // ignored.
        return new Dictionary<string, object>
        {
            ["amount"] = amount,
            ["channel"] = channel,
            ["provider"] = channel == "MOMO" ? provider : "FLUTTERWAVE",
            ["beneficiaryDetails"] = beneficiary.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!),
        };
    }

    public static Task CreateLiquidationAsync(this LedgerApi api, Dictionary<string, object> body) =>
        api.PostAsync("subscription/wallet-liquidations", body);

    // <summary>What has been billed.</summary>
    public static async Task<IReadOnlyList<RecordCard>> InvoicesAsync(this LedgerApi api)
    {
        // Only the first 50 invoices are fetched. Either a paged object with content or a bare
        // array is accepted.
        var page = await api.GetAsync("subscription/invoices?page=0&size=50");
        var rows = Arr(page.ValueKind == JsonValueKind.Object && page.TryGetProperty("content", out var c) ? c : page);
        // Period is start + " - " + end. When both dates are missing it is " - ", which trimming
        // of '-' and ' ' empties, so the row drops. With only one date, the row still shows with
        // its dash.
        return rows.Select(i => new RecordCard(
            S(i, "invoiceNumber"), new[] { S(i, "status") },
            new (string, string)[] {
                ("Period", (i.TryGetProperty("billingPeriodStart", out var s) ? Display.Date(s) : "") + " - " + (i.TryGetProperty("billingPeriodEnd", out var e) ? Display.Date(e) : "")),
                ("Amount (UGX)", i.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal().ToString("N0") : ""),
                ("Due Date", i.TryGetProperty("dueDate", out var d) ? Display.Date(d) : ""),
            }.Where(x => x.Item2.Trim('-', ' ').Length > 0).Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList(),
            N(i, "id"), "")).ToList();
    }

    /// <summary>
    /// Returns the PDF bytes for an invoice id taken from InvoicesAsync.
    /// </summary>
    public static Task<byte[]> InvoicePdfAsync(this LedgerApi api, long id) => api.DownloadAsync($"subscription/invoices/{id}/pdf");

    // <summary>Pricing tiers beside what each service costs, returned as the plan card and service card the screen shows.</summary>
    public static async Task<(IReadOnlyList<RecordCard> Plans, IReadOnlyList<RecordCard> Services)> PlanAsync(this LedgerApi api, long? currentTierId)
    {
        // The two lists are fetched one after the other. A tier matches currentTierId only when
        // its numeric id is equal, so a null currentTierId marks no plan as current.
        var tiers = Arr(await api.GetAsync("subscription/profile/pricing-tiers"));
        var prices = Arr(await api.GetAsync("subscription/service-prices"));
        var plans = tiers.Select(t =>
        {
            // A missing fee counts as 0 and shows "UGX 0"; a negative one shows "Custom Pricing".
            var fee = t.TryGetProperty("monthlyPriceUgx", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
            var current = N(t, "id") == currentTierId;
            var name = S(t, "name");
            // Empty limits are skipped before joining. For example, unlimited loans, 200 savings
            // and no share fields give "Unlimited Loans, Up to 200 Savings".
            var limits = string.Join(", ", new[] {
                Limit(t, "hasUnlimitedLoans", "maxActiveLoans", "Loans"),
                Limit(t, "hasUnlimitedSavings", "maxActiveSavings", "Savings"),
                Limit(t, "hasUnlimitedShares", "maxActiveShares", "Shares"),
            }.Where(x => x.Length > 0));
            return new RecordCard(name, current ? new[] { "Current Plan" } : [],
                new (string Label, string Value)[] {
                    ("Monthly Fee", fee < 0 ? "Custom Pricing" : $"UGX {fee:N0}"),
                    ("Description", S(t, "description")),
                    ("Limits", limits),
                }.Where(x => x.Value.Length > 0).Select(x => KeyValuePair.Create(x.Label, x.Value)).ToList(),
                N(t, "id"), "");
        }).ToList();
        // No id is read from a price, so each service card uses its position in the list as its
        // id. A missing price shows as UGX 0.
        var services = prices.Select((p, i) =>
        {
            var price = p.TryGetProperty("priceUgx", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
            return new RecordCard(
                S(p, "name"),
                [],
                [KeyValuePair.Create("Price", $"UGX {price:N0} / {S(p, "unit")}")],
                i, "");
        }).ToList();
        return (plans, services);
    }

    // <summary>Moves the institution to a new plan.</summary>
    public static Task ChangePlanAsync(this LedgerApi api, long tierId) =>
        api.PutAsync("subscription/profile", new Dictionary<string, object> { ["pricingTierId"] = tierId });

    // <summary>Units on hand and units used, in the service's own terms.</summary>
    public static async Task<IReadOnlyList<KeyValuePair<string, string>>> ServiceBalanceAsync(this LedgerApi api, ServiceKind k)
    {
        // The ServiceKind supplies the path, unit and field names. The Reserved row is added only
        // for kinds that have one, and rows whose field is missing or not a number are dropped.
        var b = await api.GetAsync("subscription/" + k.Path + "/balance");
        string Num(string n) => b.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal().ToString("N0") : "";
        var rows = new List<KeyValuePair<string, string>> { KeyValuePair.Create("Available " + k.Unit, Num(k.Remaining)) };
        if (k.Reserved is not null) rows.Add(KeyValuePair.Create("Reserved for Sending", Num(k.Reserved)));
        rows.Add(KeyValuePair.Create("Used", Num(k.Used)));
        return rows.Where(x => x.Value.Length > 0).ToList();
    }

    // <summary>The bundles the back office offers for a service.</summary>
    public static async Task<IReadOnlyList<ServiceBundle>> BundlesAsync(this LedgerApi api, ServiceKind k) =>
        Arr(await api.GetAsync("subscription/" + k.Path + "/bundles")).Select(b => new ServiceBundle(
            N(b, "id"), S(b, "name"), N(b, k.BundleQuantity),
            b.TryGetProperty("priceUgx", out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDecimal() : 0)).ToList();

    /// <summary>
    /// correlationId is passed through as given; nothing here makes it or checks it.
    /// </summary>
    public static Task BuyBundleAsync(this LedgerApi api, ServiceKind k, long bundleId, string correlationId) =>
        api.PostAsync("subscription/" + k.Path + "/bundle-purchases", new Dictionary<string, object> { ["bundleId"] = bundleId, ["correlationId"] = correlationId });

    // <summary>The latest announcements, newest first as the back office sends them.</summary>
    public static async Task<IReadOnlyList<RecordCard>> AnnouncementsAsync(this LedgerApi api)
    {
        // Accepts an object holding a data array or a bare array. Each item's fields are read from
        // its attributes object when it has one, otherwise from the item itself.
        var resp = await api.GetAsync("subscription/announcements?limit=20");
        var rows = Arr(resp.ValueKind == JsonValueKind.Object && resp.TryGetProperty("data", out var d) ? d : resp);
        // The card id is the item's position. A category gets only its first letter raised and
        // defaults to "Product". A publishedAt that does not parse with the invariant culture
        // drops the Published row.
        return rows.Select((a, i) =>
        {
            var x = a.TryGetProperty("attributes", out var at) && at.ValueKind == JsonValueKind.Object ? at : a;
            var when = S(x, "publishedAt");
            return new RecordCard(S(x, "title"), new[] { S(x, "category") is { Length: > 0 } cat ? char.ToUpperInvariant(cat[0]) + cat[1..] : "Product" },
                new (string, string)[] {
                    ("Published", DateTime.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.None, out var w) ? w.ToString("d MMM yyyy") : ""),
                    ("Summary", S(x, "excerpt")),
                }.Where(v => v.Item2.Length > 0).Select(v => KeyValuePair.Create(v.Item1, v.Item2)).ToList(),
                i, "");
        }).ToList();
    }

    /// <summary>
    /// Besides the two date filters, the Fixed map pins R_transactionType to INSURANCE_FEE and sets
    /// the other R_ keys to empty strings.
    /// </summary>
    public static readonly SearchSpec InsurancePremiums = new(
        "Insurance Premiums", "Service Wallet Transactions Search",
        new[] {
            new SearchFilter("From Date", "R_startDate", FilterKind.Date),
            new SearchFilter("To Date", "R_endDate", FilterKind.Date),
        },
        new[] {
            new SearchColumn("Date", "transaction_date", ColumnKind.Date, 1.0),
            new SearchColumn("ID", "id", ColumnKind.Text, 0.7),
            new SearchColumn("Type", "transaction_type", ColumnKind.Text, 1.0),
            new SearchColumn("Amount", "wallet_amount", ColumnKind.Money, 1.0),
            new SearchColumn("Reference", "reference", ColumnKind.Text, 1.6),
            new SearchColumn("Balance", "balance", ColumnKind.Money, 1.0),
        },
        "id", "Insurance Premiums")
    {
        // <summary>Every direction, status and channel of INSURANCE_FEE.</summary>
        Fixed = new Dictionary<string, string>
        {
            ["R_transactionType"] = "INSURANCE_FEE", ["R_direction"] = "",
            ["R_status"] = "", ["R_channel"] = "", ["R_reference"] = "", ["R_recipient"] = "",
        },
    };

    // <summary>Kinds of document an institution may put on file.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> DocumentTypes = new (string, string)[] {
        ("REGISTRATION_CERTIFICATE", "Registration Certificate"),
        ("TRADING_LICENSE", "Trading License"),
        ("TIN_CERTIFICATE", "TIN Certificate"),
        ("TAX_CERTIFICATE", "Tax Certificate"),
        ("BOARD_RESOLUTION", "Board Resolution"),
        ("UMRA_LICENSE", "Tier 4 Licence"),
        ("ANNUAL_RETURN", "Annual Return"),
        ("PDPO_REGISTRATION", "PDPO Registration"),
        ("OTHER", "Other Document"),
    };

    // <summary>How a top-up's money travels in.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> TopupChannels = new (string, string)[] {
        ("MOMO", "Mobile Money"),
        ("BANK", "Bank Transfer"),
    };

    /// <summary>
    /// These are the choices for the provider argument of TopupBody and LiquidationBody; neither
    /// builder checks a value against this list.
    /// </summary>
    public static readonly IReadOnlyList<string> Providers = ["MTN", "AIRTEL"];

    /// <summary>
    /// Only length is tested, so a whitespace-only string stays; each caller here trims first.
    /// </summary>
    internal static string? NullIfBlank(this string s) => s.Length > 0 ? s : null;

    /// <summary>
    /// A true unlimited flag wins over any maximum. Otherwise a numeric maximum of 1500 gives "Up
    /// to 1,500 Loans", and neither gives "", which callers drop.
    /// </summary>
    internal static string Limit(JsonElement t, string unlimited, string max, string noun)
    {
        if (t.TryGetProperty(unlimited, out var u) && u.ValueKind == JsonValueKind.True) return "Unlimited " + noun;
        return t.TryGetProperty(max, out var m) && m.ValueKind == JsonValueKind.Number ? $"Up to {m.GetInt64():N0} {noun}" : "";
    }

    /// <summary>
    /// A null, object or missing response yields no rows instead of failing.
    /// </summary>
    private static IEnumerable<JsonElement> Arr(JsonElement e) => e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    /// <summary>
    /// A fractional number is truncated by the cast, so 12.7 becomes 12. A missing or non-numeric
    /// field gives 0.
    /// </summary>
    private static long N(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDecimal() : 0;

    /// <summary>
    /// A number, null or missing field gives "", so callers test Length rather than null.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
