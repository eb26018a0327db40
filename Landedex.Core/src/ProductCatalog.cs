using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

public static class ProductCatalog
{
    /// <summary>
    /// This one instance leads most specs, where it takes twice the width of a plain column.
    /// </summary>
    static readonly CatalogColumn Name = new("Name", "name", CellKind.Text, 2);

    /// <summary>What a business offers, priced, on each product screen.</summary>
    public static readonly CatalogSpec LoanProducts = new(
        "Loan Products", "loanproducts",
        [
            Name,
            new("Principal", "principal", CellKind.Money, 1),
            new("Interest Rate", "annualInterestRate", CellKind.Percent, 1),
            new("Repayments", "numberOfRepayments", CellKind.Number, 1),
            new("Status", "status", CellKind.Text, 1),
        ],
        "loanproducts/{id}", "None yet.", "id");

    /// <summary>
    /// Every spec names its list endpoint, its columns, a detail path whose {id} is replaced by the
    /// row id, an empty-list message and the key the id is read from.
    /// </summary>
    public static readonly CatalogSpec SavingsProducts = new(
        "Savings Products", "savingsproducts",
        [
            Name,
            new("Interest Rate", "nominalAnnualInterestRate", CellKind.Percent, 1),
            new("Min Opening Balance", "minRequiredOpeningBalance", CellKind.Money, 1),
            new("Min Balance", "minRequiredBalance", CellKind.Money, 1),
        ],
        "savingsproducts/{id}", "None yet.", "id");

    public static readonly CatalogSpec FixedDepositProducts = new(
        "Fixed Deposit Products", "fixeddepositproducts",
        [
            Name,
            new("Deposit Amount", "depositAmount", CellKind.Money, 1),
            new("Min Deposit Term", "minDepositTerm", CellKind.Number, 1),
            new("Term Type", "minDepositTermType.value", CellKind.Text, 1),
        ],
        "fixeddepositproducts/{id}", "None yet.", "id");

    public static readonly CatalogSpec RecurringDepositProducts = new(
        "Recurring Deposit Products", "recurringdepositproducts",
        [
            Name,
            new("Deposit Amount", "depositAmount", CellKind.Money, 1),
            new("Min Deposit Term", "minDepositTerm", CellKind.Number, 1),
            new("Term Type", "minDepositTermType.value", CellKind.Text, 1),
        ],
        "recurringdepositproducts/{id}", "None yet.", "id");

    public static readonly CatalogSpec ShareProducts = new(
        "Share Products", "products/share",
        [
            Name,
            new("Unit Price", "unitPrice", CellKind.Money, 1),
            new("Total Shares", "totalShares", CellKind.Number, 1),
            new("Share Capital", "shareCapital", CellKind.Money, 1),
        ],
        "products/share/{id}", "None yet.", "id");

    /// <summary>
    /// The column widths here add up to 7.6 so that seven columns fit; the other specs mostly use 1
    /// per column.
    /// </summary>
    public static readonly CatalogSpec Charges = new(
        "Charges", "charges",
        [
            Name,
            new("Applies To", "chargeAppliesTo.value", CellKind.Text, 1),
            new("Charge Time", "chargeTimeType.value", CellKind.Text, 1.3),
            new("Calculation", "chargeCalculationType.value", CellKind.Text, 1.3),
            new("Amount", "amount", CellKind.Money, 0.8),
            new("Penalty", "penalty", CellKind.YesNo, 0.6),
            new("Active", "active", CellKind.YesNo, 0.6),
        ],
        "charges/{id}", "None yet.", "id");

    public static readonly CatalogSpec FloatingRates = new(
        "Floating Rates", "floatingrates",
        [
            Name,
            new("Created By", "createdBy", CellKind.Text, 1),
            new("Base Lending Rate", "isBaseLendingRate", CellKind.YesNo, 1),
            new("Active", "isActive", CellKind.YesNo, 1),
        ],
        "floatingrates/{id}", "No floating rates yet.", "id");

    public static readonly CatalogSpec Collaterals = new(
        "Collaterals", "collateral-management",
        [
            Name,
            new("Quality", "quality", CellKind.Text, 1),
            new("Base Price", "basePrice", CellKind.Money, 1),
            new("Base Percentage", "pctToBase", CellKind.Percent, 1),
            new("Unit Type", "unitType", CellKind.Text, 1),
        ],
        "collateral-management/{id}", "No collateral types yet.", "id");

    public static readonly CatalogSpec TaxComponents = new(
        "Tax Components", "taxes/component",
        [
            Name,
            new("Percentage", "percentage", CellKind.Percent, 1),
            new("Start Date", "startDate", CellKind.Date, 1),
            new("Credit Account", "creditAccount.name", CellKind.Text, 1.6),
        ],
        "taxes/component/{id}", "None yet.", "id");

    public static readonly CatalogSpec TaxGroups = new(
        "Tax Groups", "taxes/group",
        [Name],
        "taxes/group/{id}", "None yet.", "id");

    public static readonly CatalogSpec DelinquencyBuckets = new(
        "Delinquency Buckets", "delinquency/buckets",
        [Name],
        "delinquency/buckets/{id}", "No delinquency buckets yet.", "id");

    /// <summary>
    /// Ranges carry no name, so Classification takes the wide lead slot in its place.
    /// </summary>
    public static readonly CatalogSpec DelinquencyRanges = new(
        "Delinquency Ranges", "delinquency/ranges",
        [
            new("Classification", "classification", CellKind.Text, 2),
            new("From Day", "minimumAgeDays", CellKind.Number, 1),
            new("To Day", "maximumAgeDays", CellKind.Number, 1),
        ],
        "delinquency/ranges/{id}", "No delinquency ranges yet.", "id");

    /// <summary>
    /// The record's own bookkeeping, left off its detail card.
    /// </summary>
    static readonly HashSet<string> Internal =
    [
        "restartFrequency", "freeWithdrawal", "freeWithdrawalChargeFrequency",
        "isPaymentType", "isDefault",
    ];

    /// <summary>
    /// Fineract answers a product list either as pageItems beside a total or, when asked
    /// without paging, as the bare array - so take whichever arrives.
    /// </summary>
    public static async Task<IReadOnlyList<CatalogRow>> CatalogAsync(this LedgerApi api, CatalogSpec spec)
        => Rows(spec, await api.GetAsync(spec.Endpoint));

    /// <summary>
    /// Each row carries its cells in the same order as spec.Columns, so a column's index is also
    /// its cell's index.
    /// </summary>
    internal static IReadOnlyList<CatalogRow> Rows(CatalogSpec spec, JsonElement reply)
    {
        // When the reply is an object without pageItems, the first array-valued property stands in
        // for the list; an object with no array property leaves items Undefined, and the next
        // check turns that into an empty list.
        var items = reply.ValueKind == JsonValueKind.Object
            ? reply.TryGetProperty("pageItems", out var page) ? page
              : reply.EnumerateObject().Select(x => x.Value)
                  .FirstOrDefault(x => x.ValueKind == JsonValueKind.Array)
            : reply;
        if (items.ValueKind != JsonValueKind.Array) return [];
        return items.EnumerateArray()
            .Select(i => new CatalogRow(
                i.TryGetProperty(spec.IdKey, out var id) && id.ValueKind == JsonValueKind.Number
                    ? id.GetInt64() : 0,
                spec.Columns.Select(c =>
                    c.Path.Contains('+') ? string.Join(' ',
                        c.Path.Split('+').Select(part => Format(At(i, part), c.Kind))
                            .Where(s => s.Length > 0))
                    : Format(At(i, c.Path), c.Kind)).ToList()))
            .ToList();
    }

    /// <summary>
    /// One record's own screen in the back office: its name on the lead, then every
    /// other answer it has as a label and its value.
    /// </summary>
    public static async Task<(string Name, IReadOnlyList<KeyValuePair<string, string>> Pairs)>
        CatalogDetailAsync(this LedgerApi api, CatalogSpec spec, long id)
        => Details(await api.GetAsync(spec.Detail.Replace("{id}", id.ToString())));

    /// <summary>
    /// Every label-to-value row in <paramref name="e"/>, whatever shape Fineract answered
    /// it in. A scalar stands as itself; a nested object stands as its own most telling
    /// label - its value, else its name, else its display label. An array answers as its
    /// names, when it has any, joined in a sentence - "Applies to: Loan, Savings" reads;
    /// "Applies to: 1, 2" does not. A three-number array is a date.
    /// </summary>
    internal static (string Name, IReadOnlyList<KeyValuePair<string, string>> Pairs)
        Details(JsonElement e)
    {
        var pairs = new List<KeyValuePair<string, string>>();
        // Ids, the name (it becomes the lead), picklists ending "Options", raw codes ending "Enum"
        // and the Internal set are kept off the card; a name merely ending in "Id", such as
        // "paid", is also dropped because the check is case-sensitive.
        foreach (var prop in e.EnumerateObject())
            if (prop.Name is not ("id" or "name")
                && !prop.Name.EndsWith("Id", StringComparison.Ordinal)
                && !prop.Name.EndsWith("Options", StringComparison.Ordinal)
                && !prop.Name.EndsWith("Enum", StringComparison.Ordinal)
                && !Internal.Contains(prop.Name))
            {
                var v = prop.Value;
                // An object is shown by its string "value", then its string "name", then
                // "displayLabel"; an object with none of these yields null and its row is skipped.
                string? s = v.ValueKind switch
                {
                    JsonValueKind.Object =>
                        v.TryGetProperty("value", out var text) && text.ValueKind == JsonValueKind.String
                            ? text.GetString()
                        : v.TryGetProperty("name", out var named) && named.ValueKind == JsonValueKind.String
                            ? named.GetString()
                        : v.TryGetProperty("displayLabel", out var label)
                            ? label.GetString()
                        : null,
                    JsonValueKind.Array =>
                        v.GetArrayLength() > 0 && v[0].ValueKind == JsonValueKind.Object
                        && v[0].TryGetProperty("name", out _)
                            ? string.Join(", ", v.EnumerateArray()
                                .Select(x => x.TryGetProperty("name", out var n) ? n.GetString() : null)
                                .Where(n => !string.IsNullOrEmpty(n)))
                        : v.GetArrayLength() == 3 && v[0].ValueKind == JsonValueKind.Number
                            ? Display.Date(v)
                        : null,
                    JsonValueKind.String => Display.Date(v.GetString()),
                    JsonValueKind.Number => Number(v, prop.Name),
                    JsonValueKind.True => "Yes",
                    JsonValueKind.False => "No",
                    _ => null,
                };
                // Blank or null values are dropped, so a card never shows a label with nothing
                // beside it.
                if (!string.IsNullOrWhiteSpace(s))
                    pairs.Add(KeyValuePair.Create(Label(prop.Name), Status(s)));
            }
        // The lead is the first non-empty string among these keys in this order; a record with
        // none of them gets an empty lead, never null.
        return (new[] { "name", "displayName", "criteriaName", "campaignName",
                           "reportName", "username" }
                .Select(k => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString() : null)
                .FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "",
            pairs);
    }

    /// <summary>
    /// A camelCase property name as the label an operator reads: "productName" is "Product
    /// Name", "hasImage" is "Has Image".
    /// </summary>
    public static string Label(string camel)
    {
        // A word starts at an uppercase letter that follows a non-uppercase one, so a run of
        // capitals stays together: "baseURLPath" gives "Base URLPath".
        var words = new List<string>();
        var start = 0;
        for (var i = 1; i < camel.Length; i++)
            if (char.IsUpper(camel[i]) && !char.IsUpper(camel[i - 1]))
                { words.Add(camel[start..i]); start = i; }
        // An empty name would fail at w[0] below, because the single word added here would be
        // empty.
        words.Add(camel[start..]);
        return string.Join(' ',
            words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>Follow a dotted path; anything short of it is Undefined.</summary>
    internal static JsonElement At(JsonElement e, string path)
    {
        // Each step needs an object to look into; a missing step or a scalar in the middle yields
        // default, whose ValueKind is Undefined, and Format renders that as an empty cell.
        foreach (var step in path.Split('.'))
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(step, out e))
                return default;
        return e;
    }

    /// <summary>
    /// One cell in its own unit. Dates arrive as an array, or as text in a date column;
    /// other text is a code, and a dotted code reads as its last part, capitalised.
    /// </summary>
    internal static string Format(JsonElement v, CellKind kind) => v.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        JsonValueKind.True => "Yes",
        JsonValueKind.False => "No",
        JsonValueKind.Number => kind switch
        {
            CellKind.Money => v.GetDecimal().ToString("N0"),
            CellKind.Percent => $"{v.GetDecimal():0.##}%",
            CellKind.Date => Display.EpochTime(v),
            _ => v.GetRawText(),
        },
        JsonValueKind.Array => Display.Date(v),
        JsonValueKind.String => kind == CellKind.Date
            ? Display.Date(v.GetString())
            : Status(v.GetString() ?? ""),
        _ => "",
    };

    /// <summary>
    /// Only a single-dot code with no spaces is shortened: "loanStatusType.active" gives "Active",
    /// while "a.b.c", "1.5 kg", an email address "ann@example.test" and a trailing dot "x." stay
    /// as they are.
    /// </summary>
    static string Status(string s) =>
        s.Contains('.') && !s.Contains(' ') && !s.Contains('@')
        && s.Split('.') is { Length: 2 } parts && parts[1].Length > 0
            ? char.ToUpperInvariant(parts[1][0]) + parts[1][1..]
            : s;

    /// <summary>
    /// Amounts grouped in whole units; rates and counts trimmed - "5.25" a rate, "30" a
    /// count of repayments, never "30.000000" a rate.
    /// </summary>
    static string Number(JsonElement v, string name)
    {
        // GetDecimal throws when a number does not fit a decimal, which would stop the whole card
        // from being built.
        var value = v.GetDecimal();
        // The name is matched case-insensitively as a substring, so "minRequiredOpeningBalance"
        // and "unitPrice" are grouped as money, for example 1500000 as "1,500,000", and any
        // fraction is rounded away.
        return name.Contains("Amount", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Principal", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Balance", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Price", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Capital", StringComparison.OrdinalIgnoreCase)
            ? value.ToString("N0")
            : value == decimal.Truncate(value) ? value.ToString("0") : value.ToString("0.##");
    }
}

/// <summary>
/// The extra settings behind individual products: a loan product's blacklist, a share
/// product's dividend declarations, and the external services configured alongside the
/// products. Each is its own Fineract resource, reached from the one card it belongs to.
/// </summary>
public static class ProductExtrasApi
{
    /// <summary>
    /// A missing key, a non-string value or a JSON null all come back as "", so callers never get
    /// null.
    /// </summary>
    static string S(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// A loan product's blacklist: the products its borrowers may not also hold, and the
    /// products still open to be added to it.
    /// </summary>
    public static async Task<(IReadOnlyList<Option> Restricted, IReadOnlyList<Option> Allowed)>
        ProductMixAsync(this LedgerApi api, long productId)
    {
        // The template form answers with both lists even when no mix has been saved yet.
        var t = await api.GetAsync($"loanproducts/{productId}/productmix?template=true");
        return (Options(t, "restrictedProducts"), Options(t, "allowedProducts"));
    }

    /// <summary>
    /// Replace the product's blacklist outright: POST when it has none to replace, PUT when
    /// it has, DELETE to clear it.
    /// </summary>
    public static Task SaveProductMixAsync(
        this LedgerApi api, long productId, IReadOnlyCollection<long> restricted, bool existed) =>
        restricted.Count == 0
            ? existed
                ? api.DeleteAsync($"loanproducts/{productId}/productmix")
                : Task.CompletedTask
            : !existed
                ? api.PostAsync($"loanproducts/{productId}/productmix", new { restrictedProducts = restricted.ToArray() })
                : api.PutAsync($"loanproducts/{productId}/productmix", new { restrictedProducts = restricted.ToArray() });

    /// <summary>A share product's dividend declarations, as reviewable records.</summary>
    public static async Task<IReadOnlyList<RecordCard>> DividendsAsync(this LedgerApi api, long shareProductId)
    {
        // The dividends come back only through pageItems; a reply without it gives an empty list.
        var t = await api.GetAsync($"shareproduct/{shareProductId}/dividend");
        return (t.TryGetProperty("pageItems", out var page) ? page.EnumerateArray()
                : Enumerable.Empty<JsonElement>())
            .Select(d =>
            {
                // A missing end leaves "... to " with nothing after it, and a missing start leaves
                // " to ..." with nothing before it.
                var span = (d.TryGetProperty("dividendPeriodStartDate", out var from)
                            ? Display.Date(from) : "")
                         + " to " + (d.TryGetProperty("dividendPeriodEndDate", out var to)
                            ? Display.Date(to) : "");
                // GetProperty throws when a dividend has no "id", unlike every other field here,
                // which is optional.
                return new RecordCard(
                    span,
                    d.TryGetProperty("status", out var s) ? new[] { S(s, "value") } : [],
                    d.TryGetProperty("amount", out var a) && a.ValueKind == JsonValueKind.Number
                        ? new[] { KeyValuePair.Create("Amount (UGX)", a.GetDecimal().ToString("N0")) }
                        : [],
                    d.GetProperty("id").GetInt64(),
                    "");
            })
            .ToList();
    }

    /// <summary>Declare a dividend for a period and amount.</summary>
    public static Task DeclareDividendAsync(
        this LedgerApi api, long shareProductId, DateTime from, DateTime to, long amount) =>
        api.PostAsync($"shareproduct/{shareProductId}/dividend", new Dictionary<string, object>
        {
            ["dividendPeriodStartDate"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["dividendPeriodEndDate"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["dividendAmount"] = amount,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        });

    /// <summary>Approve a declared dividend, which fixes the shares owed each holder.</summary>
    public static Task ApproveDividendAsync(this LedgerApi api, long shareProductId, long dividendId) =>
        api.PutAsync($"shareproduct/{shareProductId}/dividend/{dividendId}?command=approve", new { });

    /// <summary>Remove a declared dividend that has not yet been paid out.</summary>
    public static Task DeleteDividendAsync(this LedgerApi api, long shareProductId, long dividendId) =>
        api.DeleteAsync($"shareproduct/{shareProductId}/dividend/{dividendId}");

    /// <summary>
    /// The integrations Fineract can reach through, as the office set them up: an SMTP
    /// account to email through, an SMS gateway to text through, an S3 bucket for the
    /// branch's documents, a push service for the members' app - each as its settings'
    /// names and values.
    /// </summary>
    public static async Task<IReadOnlyList<(string Name, string Value)>> ExternalServiceAsync(
        this LedgerApi api, string service) =>
        await api.GetAsync("externalservice/" + service) is { ValueKind: JsonValueKind.Array } t
            ? t.EnumerateArray().Select(x => (S(x, "name"),
                  x.TryGetProperty("value", out var v) && v.ValueKind != JsonValueKind.Null
                      ? v.ToString() : "")).ToList()
            : [];

    /// <summary>
    /// The values are sent as the body just as they are, keyed by setting name.
    /// </summary>
    public static Task SaveExternalServiceAsync(
        this LedgerApi api, string service, IReadOnlyDictionary<string, string> values) =>
        api.PutAsync("externalservice/" + service, values);

    /// <summary>Fields whose names mark them as secrets, so their form is masked.</summary>
    public static bool IsSecret(string name) =>
        name.Contains("password", StringComparison.OrdinalIgnoreCase)
        || name.Contains("secret", StringComparison.OrdinalIgnoreCase)
        || name.Contains("key", StringComparison.OrdinalIgnoreCase);

    /// <summary>Fineract's integrations, in the order its setup screens keep.</summary>
    public static readonly IReadOnlyList<(string Service, string Title)> Services =
    [
        ("SMTP", "Email (SMTP)"), ("SMS", "SMS Gateway"),
        ("S3", "Amazon S3"), ("NOTIFICATION", "Push Notifications"),
    ];

    /// <summary>
    /// Each option must carry an "id" that fits an Int64, or GetProperty or GetInt64 throws; a
    /// missing name becomes "".
    /// </summary>
    internal static IReadOnlyList<Option> Options(JsonElement t, string k) =>
        t.TryGetProperty(k, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Select(p => new Option(p.GetProperty("id").GetInt64(), S(p, "name"))).ToList()
            : [];
}
