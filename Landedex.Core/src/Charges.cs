namespace Landedex.Core;

/// <summary>
/// A charge template's choices — each list you pick from. Straight off
/// <c>fineract/charges/template</c>.
/// </summary>
public sealed record ChargeTemplate(
    IReadOnlyList<Option> AppliesTo,
    IReadOnlyList<string> Currencies,
    /// <summary>Time-type choices, keyed by applies-to — each one only offers its own times.</summary>
    IReadOnlyDictionary<long, IReadOnlyList<Option>> TimeTypes,
    /// <summary>Calculation choices, keyed by applies-to.</summary>
    IReadOnlyDictionary<long, IReadOnlyList<Option>> Calculations,
    IReadOnlyList<Option> PaymentModes,
    IReadOnlyList<Option> FeeFrequencies,
    IReadOnlyList<Option> TaxGroups,
    IReadOnlyList<Option> IncomeAccounts);

/// <summary>
/// The fields of a charge. A mutable class, not a record — its whole
/// lifetime is one form being filled in, where a <c>with</c> copy for every
/// keystroke is all ceremony.
/// </summary>
public sealed class ChargeForm
{
    public string Name { get; set; } = "";
    public long? AppliesTo { get; set; }
    public string Currency { get; set; } = "UGX";
    public long? TimeType { get; set; }
    public long? Calculation { get; set; }
    public long? PaymentMode { get; set; }
    public decimal? Amount { get; set; }

    /// <summary>Whether the charge is active.</summary>
    public bool Active { get; set; }

    /// <summary>Penalty rather than a fee.</summary>
    public bool Penalty { get; set; }

    public long? TaxGroupId { get; set; }

    /// <summary>For percentage calculations.</summary>
    public decimal? MinCap { get; set; }
    public decimal? MaxCap { get; set; }

    /// <summary>The day and month an annual or monthly fee falls due.</summary>
    public (int Month, int Day)? FeeOnMonthDay { get; set; }

    /// <summary>Recurrence: every N months (monthly) or every N weeks (weekly).</summary>
    public int? FeeInterval { get; set; }

    /// <summary>Overdue fees only: what the recurring fee falls on.</summary>
    public bool AddFeeFrequency { get; set; }
    public long? FeeFrequency { get; set; }

    public long? IncomeAccountId { get; set; }
}

/// <summary>
/// The <c>/charges</c> endpoints.
/// </summary>
public static partial class ChargesApi
{
    /// <summary>Where each kind of charge is applied — loan, savings, client, share.</summary>
    public const long Loan = 1, Savings = 2,
        Client = 3, Shares = 4;

    /// <summary>
    /// The time-type ids with a meaning this tool relies on.
    /// </summary>
    public const long AnnualFee = 6, MonthlyFee = 7,
        OverdueFee = 9, WeeklyFee = 11,
        TrancheDisbursement = 12;

    public static async Task<ChargeTemplate> ChargeTemplateAsync(this LedgerApi api) =>
        Template(await api.GetAsync("charges/template"));

    internal static ChargeTemplate Template(System.Text.Json.JsonElement t)
    {
        // The key prefixes used to find each applies-to's time-type and calculation lists in the
        // template.
        var appliesTo = new[] { (Loan, "loan"), (Savings, "savings"), (Client, "client"), (Shares, "share") };

        // Income accounts sit one level down and are labelled "glCode - name"; a missing group
        // gives an empty list.
        var income = t.TryGetProperty("incomeOrLiabilityAccountOptions", out var n)
                     && n.TryGetProperty("incomeAccountOptions", out var accts)
            ? accts.EnumerateArray().Select(a => new Option(a.GetProperty("id").GetInt64(),
                S(a, "glCode") + " - " + S(a, "name"))).ToList()
            : [];

        return new ChargeTemplate(
            AppliesTo: Options(t, "chargeAppliesToOptions"),
            Currencies: t.TryGetProperty("currencyOptions", out var c)
                ? c.EnumerateArray().Select(x => S(x, "code")).ToList() : ["UGX"],
            TimeTypes: appliesTo.ToDictionary(k => k.Item1, k => Options(t, k.Item2 + "ChargeTimeTypeOptions")),
            Calculations: appliesTo.ToDictionary(k => k.Item1, k => Options(t, k.Item2 + "ChargeCalculationTypeOptions")),
            PaymentModes: Options(t, "chargePaymetModeOptions"),
            FeeFrequencies: Options(t, "feeFrequencyOptions"),
            TaxGroups: Options(t, "taxGroupOptions", "name"),
            IncomeAccounts: income);
    }

    /// <summary>
    /// Which calculations a charge can take, for where it is applied.
    /// </summary>
    /// <remarks>
    /// The tranche charge does not offer calculations 3 and 4, and only the
    /// tranche charge offers calculation 5. A savings charge offers
    /// calculation 2 only for time types 5, 16 and 17.
    /// </remarks>
    public static IReadOnlyList<Option> CalculationsFor(ChargeTemplate t, long appliesTo, long? timeType) =>
        t.Calculations.GetValueOrDefault(appliesTo, [])
         .Where(c => timeType != TrancheDisbursement || c.Id is not (3 or 4))
         .Where(c => timeType == TrancheDisbursement || c.Id != 5)
         .Where(c => !(appliesTo == Savings && timeType is not (5 or 16 or 17))
                     || c.Id != 2)
         .ToList();

    /// <summary>
    /// Whether the min/max cap boxes apply to this charge.
    /// </summary>
    public static bool ShowsCaps(long? appliesTo, long? timeType, long? calculation) => appliesTo switch
    {
        Loan    => calculation is 2 or 3 or 4 or 5,
        Savings => timeType is 5 or 16
                   && calculation == 2,
        Client  => false,
        Shares  => timeType is 14 or 15
                   && calculation == 2,
        _ => false,
    };

    /// <summary>Rules that need more than one field — checked before saving.</summary>
    public static IReadOnlyList<string> Validate(ChargeForm f)
    {
        var problems = new List<string>();
        if (f.AppliesTo is null) problems.Add("Charge Applies To is required.");
        if (string.IsNullOrWhiteSpace(f.Name)) problems.Add("Name is required.");
        if (f.TimeType is null) problems.Add("Charge Time Type is required.");
        if (f.Calculation is null) problems.Add("Charge Calculation is required.");
        if (f.AppliesTo == Loan && f.PaymentMode is null)
            problems.Add("Charge Payment Mode is required.");
        // A null amount fails this pattern too, so missing and non-positive amounts share one
        // message.
        if (f.Amount is not > 0) problems.Add("Amount must be more than zero.");
        // Only compared when both caps are set; either one alone passes.
        if (f.MinCap is { } lo && f.MaxCap is { } hi && lo > hi)
            problems.Add("Minimum Cap cannot be more than Maximum Cap.");
        if (f.TimeType is AnnualFee && f.FeeOnMonthDay is null)
            problems.Add("Fee On Month Day is required for an annual fee.");
        // A monthly interval outside 1 to 12, or none at all, is rejected; weekly only needs at
        // least 1.
        if (f.TimeType is MonthlyFee && f.FeeInterval is not (>= 1 and <= 12))
            problems.Add("Repeat every must be 1 to 12 months.");
        if (f.TimeType is WeeklyFee && f.FeeInterval is not >= 1)
            problems.Add("Repeat every must be at least 1 week.");
        // Only checked when the overdue frequency box is ticked; unticked, Payload sends neither
        // field.
        if (f.TimeType is OverdueFee && f.AddFeeFrequency && (f.FeeFrequency is null || f.FeeInterval is not >= 1))
            problems.Add("Choose the frequency and how often the overdue fee repeats.");
        return problems;
    }

    /// <summary>
    /// Expects a form that passed Validate: the required values are read with ! and a null one
    /// throws.
    /// </summary>
    public static Dictionary<string, object?> Payload(ChargeForm f)
    {
        var p = new Dictionary<string, object?>
        {
            ["chargeAppliesTo"] = f.AppliesTo!.Value,
            ["name"] = f.Name.Trim(),
            ["currencyCode"] = f.Currency,
            ["chargeTimeType"] = f.TimeType!.Value,
            ["chargeCalculationType"] = f.Calculation!.Value,
            ["amount"] = f.Amount!.Value,
            ["active"] = f.Active,
            ["penalty"] = f.Penalty,
            ["locale"] = "en",
        };
        // Payment mode goes with loan charges only; a value kept from another applies-to is
        // dropped.
        if (f.AppliesTo == Loan && f.PaymentMode is not null) p["chargePaymentMode"] = f.PaymentMode;
        // The income account goes with client charges only.
        if (f.AppliesTo == Client && f.IncomeAccountId is not null) p["incomeAccountId"] = f.IncomeAccountId;
        if (f.TaxGroupId is not null) p["taxGroupId"] = f.TaxGroupId;

        // Caps are sent only where the boxes are shown, so values left over after switching
        // calculation or time type are dropped.
        if (ShowsCaps(f.AppliesTo, f.TimeType, f.Calculation))
        {
            // A cap of zero or less is left out of the body rather than sent.
            if (f.MinCap is > 0) p["minCap"] = f.MinCap;
            if (f.MaxCap is > 0) p["maxCap"] = f.MaxCap;
        }

        // Only annual and monthly fees send a fee day, though the form may still hold one from an
        // earlier time type.
        if (f.TimeType is AnnualFee or MonthlyFee && f.FeeOnMonthDay is { } day)
        {
            // The year 2000 is a leap year, so a 29 February fee day still builds a date; only day
            // and month go out, e.g. (3, 5) becomes "05 Mar".
            p["feeOnMonthDay"] = new DateTime(2000, day.Month, day.Day).ToString("dd MMM", System.Globalization.CultureInfo.InvariantCulture);
            p["monthDayFormat"] = "dd MMM";
        }
        // feeInterval is every N months (monthly) or every N WEEKS (weekly) —
        // the same field, named once here.
        if (f.TimeType is MonthlyFee or WeeklyFee && f.FeeInterval is { } every)
            p["feeInterval"] = every;
        // Overdue fees reuse the feeInterval key; since an overdue time type never matches the
        // monthly/weekly branch, the two never both write it.
        if (f.TimeType is OverdueFee && f.AddFeeFrequency && f.FeeFrequency is { } freq && f.FeeInterval is { } eachTimes)
        {
            p["feeFrequency"] = freq;
            p["feeInterval"] = eachTimes;
        }
        return p;
    }

    // ---- Loading and saving --------------------------------------------------

    /// <summary>
    /// The form filled from a <c>GET charges/{id}</c> record: every field the edit screen shows.
    /// The fee day comes as [month, day]; a frequency present ticks the overdue frequency box.
    /// </summary>
    internal static ChargeForm FormFrom(System.Text.Json.JsonElement c) => new()
    {
        Name = S(c, "name"),
        AppliesTo = Id(c, "chargeAppliesTo"),
        Currency = c.TryGetProperty("currency", out var cur) && S(cur, "code") is { Length: > 0 } code ? code : "UGX",
        TimeType = Id(c, "chargeTimeType"),
        Calculation = Id(c, "chargeCalculationType"),
        PaymentMode = Id(c, "chargePaymentMode"),
        Amount = Dec(c, "amount"),
        Active = c.TryGetProperty("active", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.True,
        Penalty = c.TryGetProperty("penalty", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.True,
        TaxGroupId = Id(c, "taxGroup"),
        MinCap = Dec(c, "minCap"),
        MaxCap = Dec(c, "maxCap"),
        FeeOnMonthDay = c.TryGetProperty("feeOnMonthDay", out var md) && md.ValueKind == System.Text.Json.JsonValueKind.Array
            && md.GetArrayLength() == 2 ? (md[0].GetInt32(), md[1].GetInt32()) : null,
        FeeInterval = Dec(c, "feeInterval") is { } every ? (int)every : null,
        FeeFrequency = Id(c, "feeFrequency"),
        AddFeeFrequency = Id(c, "feeFrequency") is not null,
        IncomeAccountId = Id(c, "incomeOrLiabilityAccount"),
    };

    public static async Task<ChargeForm> ChargeForEditAsync(this LedgerApi api, long id) =>
        FormFrom(await api.GetAsync($"charges/{id}"));

    public static async Task<long> CreateChargeAsync(this LedgerApi api, ChargeForm f)
    {
        var r = await api.PostAsync("charges", Payload(f));
        // A response without resourceId gives 0 instead of throwing.
        return r.TryGetProperty("resourceId", out var id) ? id.GetInt64() : 0;
    }

    public static Task UpdateChargeAsync(this LedgerApi api, long id, ChargeForm f) =>
        api.PutAsync($"charges/{id}", Payload(f));

    public static Task DeleteChargeAsync(this LedgerApi api, long id) =>
        api.DeleteAsync($"charges/{id}");

    /// <summary>
    /// Returns "" for a missing or non-string property instead of throwing.
    /// </summary>
    private static string S(System.Text.Json.JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing key or non-array gives an empty list; an entry without "id" still throws.
    /// </summary>
    internal static IReadOnlyList<Option> Options(System.Text.Json.JsonElement e, string key, string name = "value") =>
        e.TryGetProperty(key, out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array
            ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(),
                o.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "")).ToList()
            : [];

    /// <summary>
    /// Reads the id of a nested object, null when the property is absent or not an object.
    /// </summary>
    internal static long? Id(System.Text.Json.JsonElement c, string n) =>
        c.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Object && v.TryGetProperty("id", out var i)
            ? i.GetInt64() : null;

    /// <summary>
    /// Null unless the property is a JSON number.
    /// </summary>
    internal static decimal? Dec(System.Text.Json.JsonElement c, string n) =>
        c.TryGetProperty(n, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDecimal() : null;
}
