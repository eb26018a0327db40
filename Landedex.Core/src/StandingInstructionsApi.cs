// StandingInstruction.cs — Fineract standing instructions: transfers the backend executes on a schedule.
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Extension methods on LedgerApi and static helpers that read standing-instruction JSON into
/// records and turn an InstructionForm into request bodies; the private readers at the end return
/// null or "" instead of throwing on missing or wrongly typed JSON.
/// </summary>
public static class StandingInstructionsApi
{
    /// <summary>
    /// Every body carries this pattern as "dateFormat", and validFrom and validTill are written
    /// with the same pattern, so the server can read them back.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Every pick list the form needs — transfer and instruction types, accounts, destination
    /// offices and beneficiaries — fetched together, because the accounts offered depend on the
    /// chosen type. Pass the in-flight pickers back to re-offer a narrower account list.
    /// </summary>
    public static async Task<InstructionOptions> InstructionTemplateAsync(this LedgerApi api,
        long clientId, long fromAccountType, InstructionForm? chosen = null)
    {
        // A FromAccountType already picked on the form wins over the parameter: with
        // fromAccountType 2 and chosen.FromAccountType 1 the path asks for 1.
        string path = $"standinginstructions/template?fromAccountType={chosen?.FromAccountType ?? fromAccountType}"
            + $"&fromClientId={clientId}";
        if (chosen is not null)
        {
            // Each picker is appended only when it holds a value, so unset pickers leave the
            // template unnarrowed; for example, TransferType 1 and FromAccountId 7 add
            // "&transferType=1&fromAccountId=7" and nothing else.
            foreach ((string qualifier, long? id) in new (string, long?)[]
            {
                ("transferType", chosen.TransferType), ("fromAccountId", chosen.FromAccountId),
                ("toOfficeId", chosen.ToOfficeId), ("toClientId", chosen.ToClientId),
                ("toAccountType", chosen.ToAccountType), ("toAccountId", chosen.ToAccountId)
            })
            {
                if (id is { } value) path += $"&{qualifier}={value}";
            }
        }
        return Options(await api.GetAsync(path));
    }

    /// <summary>A single standing instruction, with its embedded template.</summary>
    public static async Task<StandingInstruction> InstructionAsync(this LedgerApi api, long id) =>
        Instruction(await api.GetAsync($"standinginstructions/{id}?associations=template"));

    /// <summary>The pick lists a template response carries.</summary>
    internal static InstructionOptions Options(JsonElement t)
    {
        // Builds options from the array under key: a missing or non-array property gives an empty
        // list, and entries without a numeric id are skipped, so the later GetProperty("id")
        // cannot fail.
        IReadOnlyList<Option> L(string key, Func<JsonElement, string> name)
        {
            if (!t.TryGetProperty(key, out JsonElement a) || a.ValueKind != JsonValueKind.Array)
                return new List<Option>();
            return a.EnumerateArray()
                .Where(o => o.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.Number)
                .Select(o => new Option(o.GetProperty("id").GetInt64(), name(o)))
                .ToList();
        }

        // Enum-style entries are labelled by their "value" text passed through Display.TitleCase.
        string Value(JsonElement o) => Display.TitleCase(S(o, "value"));
        // Labels accounts as "productName accountNo"; Trim drops the joining space when either
        // part is missing, and both missing gives "".
        string Account(JsonElement o) => (S(o, "productName") + " " + S(o, "accountNo")).Trim();

        // Arguments are positional and must follow the InstructionOptions constructor order. The
        // office id falls back to 0 when fromClient or its numeric officeId is absent, and
        // frequency options whose title-cased name is "Invalid" are filtered out.
        return new InstructionOptions(
            Child(t, "fromClient", "displayName"),
            t.TryGetProperty("fromClient", out JsonElement fc) ? N(fc, "officeId") ?? 0 : 0,
            L("transferTypeOptions", Value), L("priorityOptions", Value), L("statusOptions", Value),
            L("fromAccountTypeOptions", Value), L("fromAccountOptions", Account),
            L("toOfficeOptions", o => S(o, "name")), L("toClientOptions", o => S(o, "displayName")),
            L("toAccountTypeOptions", Value), L("toAccountOptions", Account),
            L("instructionTypeOptions", Value), L("recurrenceTypeOptions", Value),
            L("recurrenceFrequencyOptions", Value).Where(o => o.Name != "Invalid").ToList());
    }

    internal static StandingInstruction Instruction(JsonElement i)
    {
        // An absent client leaves a default JsonElement; N and S check for an object first, so
        // reading it yields null or "" rather than throwing.
        JsonElement fromClient = i.TryGetProperty("fromClient", out JsonElement fc) ? fc : default;
        JsonElement toClient = i.TryGetProperty("toClient", out JsonElement tc) ? tc : default;
        // clientId comes from the top-level "id" and fromClientId from fromClient's "id"; both
        // fall back to 0.
        long fromClientId = N(fromClient, "id") ?? 0, clientId = N(i, "id") ?? 0;
        string? name = S(i, "name");
        long fromOfficeId = N(fromClient, "officeId") ?? 0;
        string? fromClientName = S(fromClient, "displayName");
        string transferType = Display.TitleCase(Child(i, "transferType", "value"));
        long? priority = EnumId(i, "priority"), status = EnumId(i, "status");
        string fromAccountType = Display.TitleCase(Child(i, "fromAccountType", "value"));
        string? fromAccount = Account(i, "fromAccount");
        string? toOfficeName = Child(i, "toOffice", "name");
        string? toClientName = S(toClient, "displayName");
        string toAccountType = Display.TitleCase(Child(i, "toAccountType", "value"));
        string? toAccount = Account(i, "toAccount");
        // True only when fromClient has a nonzero id equal to toClient's id; a missing toClient id
        // makes N return null, and the comparison is then false.
        bool selfClient = fromClientId != 0 && fromClientId == N(toClient, "id");
        long? instructionType = EnumId(i, "instructionType");
        // A missing or non-numeric amount stays null instead of becoming zero.
        decimal? amount = i.TryGetProperty("amount", out JsonElement am) && am.ValueKind == JsonValueKind.Number
            ? am.GetDecimal() : null;
        DateTime? validFrom = Day(i, "validFrom"), validTill = Day(i, "validTill");
        long? recurrenceType = EnumId(i, "recurrenceType");
        int? recurrenceInterval = N(i, "recurrenceInterval") is { } iv ? (int)iv : null;
        long? recurrenceFrequency = EnumId(i, "recurrenceFrequency");
        // When recurrenceOnMonthDay is absent, the default element reaches MonthDay, which returns
        // null for it.
        JsonElement monthDay = i.TryGetProperty("recurrenceOnMonthDay", out JsonElement md) ? md : default;

        // Options reads the pick lists from this same element, since InstructionAsync fetches it
        // with associations=template.
        return new StandingInstruction(
            clientId, name, fromClientId, fromOfficeId, fromClientName, transferType,
            priority, status, fromAccountType, fromAccount, toOfficeName, toClientName, toAccountType,
            toAccount, selfClient, instructionType, amount, validFrom, validTill, recurrenceType,
            recurrenceInterval, recurrenceFrequency, MonthDay(monthDay), Options(i));
    }

    /// <summary>Problems with the form; <c>create</c> also checks the fields only a new instruction sets.</summary>
    public static IReadOnlyList<string> Validate(InstructionForm f, bool create)
    {
        // Gathers every message instead of stopping at the first; an empty list means the form
        // passes.
        var problems = new List<string>();
        // Only CreateBody sends name, transfer type and the from/to account, office and client
        // ids, so these are checked only on create. Amount, instruction type and the recurrence
        // fields are also required only here, although UpdateBody sends them when set.
        if (create)
        {
            if (string.IsNullOrWhiteSpace(f.Name)) problems.Add("Name is required.");
            if (f.TransferType is null) problems.Add("Transfer Type is required.");
            if (f.FromAccountType is null) problems.Add("From Account Type is required.");
            if (f.FromAccountId is null) problems.Add("From Account is required.");
            if (f.ToOfficeId is null) problems.Add("Office is required.");
            if (f.ToClientId is null) problems.Add("Beneficiary is required.");
            if (f.ToAccountType is null) problems.Add("To Account Type is required.");
            if (f.ToAccountId is null) problems.Add("To Account is required.");
            if (f.InstructionType is null) problems.Add("Standing Instruction Type is required.");
            // "is not > 0" matches null as well as zero or negative values, so an Amount of null
            // or 0 both add this message.
            if (f.Amount is not > 0) problems.Add("Amount must be more than zero.");
            if (f.RecurrenceInterval is not > 0) problems.Add("Interval must be at least 1.");
            if (f.RecurrenceFrequency is null) problems.Add("Recurrence Frequency is required.");
            if (f.RecurrenceOnMonthDay is null) problems.Add("On Month Day is required.");
        }
        // These checks run for both create and update.
        if (f.Priority is null) problems.Add("Priority is required.");
        if (f.Status is null) problems.Add("Status is required.");
        if (f.ValidFrom is null) problems.Add("Valid From is required.");
        if (f.ValidTill is null) problems.Add("Valid Till is required.");
        // Runs only when both dates are present and compares date parts only, so a till on the
        // same day as from passes whatever the times.
        if (f.ValidFrom is { } from && f.ValidTill is { } till && till.Date < from.Date)
            problems.Add("Valid Till cannot be before Valid From.");
        if (f.RecurrenceType is null) problems.Add("Recurrence Type is required.");
        return problems;
    }

    public static Dictionary<string, object?> UpdateBody(InstructionForm f)
    {
        // The format and locale keys go into every body, even when no date field is set, so that
        // the server can read the date and month-day strings.
        var body = new Dictionary<string, object?>
        {
            ["dateFormat"] = DateFormat, ["locale"] = "en", ["monthDayFormat"] = "dd MMMM"
        };

        // Skips nulls, so unset form fields are left out of the body rather than sent as null.
        void Put(string key, object? value)
        {
            if (value is not null) body[key] = value;
        }

        Put("amount", f.Amount);
        Put("instructionType", f.InstructionType);
        Put("priority", f.Priority);
        Put("recurrenceFrequency", f.RecurrenceFrequency);
        Put("recurrenceInterval", f.RecurrenceInterval);
        Put("recurrenceType", f.RecurrenceType);
        Put("status", f.Status);
        // The format matches the "dd MMMM" sent as monthDayFormat; 5 March becomes "05 March".
        Put("recurrenceOnMonthDay", f.RecurrenceOnMonthDay?.ToString("dd MMMM", CultureInfo.InvariantCulture));
        // Formatted with invariant culture so the year is Gregorian; DateFormat uses only digits and dashes.
        Put("validFrom", f.ValidFrom?.ToString(DateFormat, CultureInfo.InvariantCulture));
        Put("validTill", f.ValidTill?.ToString(DateFormat, CultureInfo.InvariantCulture));
        return body;
    }

    public static Dictionary<string, object?> CreateBody(InstructionForm f, long clientId, long officeId)
    {
        // Starts from the update body, so a create request carries every update field plus the
        // fields set below.
        Dictionary<string, object?> body = UpdateBody(f);
        // Validate with create rejects a blank Name before this point, and Trim strips surrounding
        // spaces from the stored name.
        body["name"] = f.Name.Trim();
        body["fromClientId"] = clientId;
        body["fromOfficeId"] = officeId;
        // Ids are added only when set, in the same way as Put in UpdateBody.
        foreach ((string key, long? id) in new (string, long?)[]
        {
            ("transferType", f.TransferType), ("fromAccountType", f.FromAccountType),
            ("fromAccountId", f.FromAccountId), ("toOfficeId", f.ToOfficeId),
            ("toClientId", f.ToClientId), ("toAccountType", f.ToAccountType),
            ("toAccountId", f.ToAccountId)
        })
        {
            if (id is { } value) body[key] = value;
        }
        return body;
    }

    /// <summary>
    /// Returns the new instruction's id from "resourceId", or null when the response has no numeric
    /// resourceId.
    /// </summary>
    public static async Task<long?> CreateInstructionAsync(this LedgerApi api, InstructionForm f,
        long clientId, long officeId)
    {
        JsonElement r = await api.PostAsync("standinginstructions", CreateBody(f, clientId, officeId));
        return N(r, "resourceId");
    }

    /// <summary>
    /// The update goes as a PUT with command=update and only the fields UpdateBody includes.
    /// </summary>
    public static Task UpdateInstructionAsync(this LedgerApi api, long id, InstructionForm f) =>
        api.PutAsync($"standinginstructions/{id}?command=update", UpdateBody(f));

    /// <summary>Fineract deletes a standing instruction with an empty payload under this command.</summary>
    public static Task DeleteInstructionAsync(this LedgerApi api, long id) =>
        api.PutAsync($"standinginstructions/{id}?command=delete", new Dictionary<string, object?>());

    /// <summary>
    /// A fixed two-entry list with ids 1 and 2, built here rather than read from a template.
    /// </summary>
    public static readonly IReadOnlyList<Option> Destinations =
    [
        new(1, "Own Account"), new(2, "Within Bank")
    ];

    /// <summary>
    /// Value is what the filter sends and Label is what is shown; apart from the "All" entry, each
    /// pair uses the same text for both.
    /// </summary>
    private static readonly IReadOnlyList<(string Value, string Label)> TransferTypes =
    [
        ("", "All"), ("Account Transfer", "Account Transfer"), ("Loan Repayment", "Loan Repayment"),
        ("Charge Payment", "Charge Payment"), ("Interest Transfer", "Interest Transfer"),
        ("Loan Down Payment", "Loan Down Payment")
    ];

    /// <summary>
    /// Search over one client's instructions, with three filters and nine columns, keyed by
    /// standing_instruction_id.
    /// </summary>
    public static SearchSpec ForClient(long clientId) => new(
        "Standing Instructions", "Standing Instructions Search",
        [
            new("Account No", "R_accountNo", FilterKind.Text),
            new("Transfer Type", "R_transferType", FilterKind.Choice, "", TransferTypes),
            new("Status", "R_status", FilterKind.Choice, "",
            [
                ("", "All"), ("Active", "Active"), ("Disabled", "Disabled"), ("Deleted", "Deleted")
            ])
        ],
        [
            new("Instruction", "instruction", ColumnKind.Text, 1.6, true),
            new("From Account", "from_account", ColumnKind.Text, 1.2),
            new("Beneficiary", "beneficiary", ColumnKind.Text, 1.4),
            new("To Account", "to_account", ColumnKind.Text, 1.2),
            new("Transfer Type", "transfer_type", ColumnKind.Text),
            new("Amount", "amount", ColumnKind.Money),
            new("Valid From", "valid_from", ColumnKind.Date),
            new("Valid Till", "valid_till", ColumnKind.Date),
            new("Status", "status", ColumnKind.Text, 0.8)
        ],
        "standing_instruction_id", "Standing Instructions", "instruction")
    {
        // The client id is fixed here from clientId rather than taken from a filter, so every
        // search stays on this client.
        Fixed = new Dictionary<string, string> { ["R_clientId"] = clientId.ToString(), ["R_clientName"] = "" }
    };

    /// <summary>
    /// Search over the transfers made under one instruction, narrowed by a date range, with
    /// R_standingInstructionId fixed from instructionId.
    /// </summary>
    public static SearchSpec Transfers(long instructionId) => new(
        "Instruction Transfers", "Standing Instruction Transfers Search",
        [
            new("From Date", "R_startDate", FilterKind.Date),
            new("To Date", "R_endDate", FilterKind.Date)
        ],
        [
            new("Date", "transaction_date", ColumnKind.Date),
            new("Amount", "amount", ColumnKind.Money),
            new("Description", "description", ColumnKind.Text, 2.5),
            new("Status", "status", ColumnKind.Text)
        ],
        "transaction_date", "Instruction Transfers")
    {
        Fixed = new Dictionary<string, string> { ["R_standingInstructionId"] = instructionId.ToString() }
    };

    /// <summary>Fineract sends the month-day as a pair; a raw ISO <c>--MM-DD</c> form reads too.</summary>
    internal static DateTime? MonthDay(JsonElement v)
    {
        // The current year is used because only month and day matter, and it decides the clamp
        // below: a pair [2, 30] becomes 28 February, or the 29th in a leap year.
        int year = DateTime.Today.Year;
        // The pair is read as [month, day], and the day is clamped into that month.
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 2)
        {
            int pairMonth = v[0].GetInt32();
            return new DateTime(year, pairMonth, Math.Clamp(v[1].GetInt32(), 1, DateTime.DaysInMonth(year, pairMonth)));
        }
        // Matches a seven-character "--MM-DD": for "--04-31", d[2..4] is "04" and d[5..7] is "31",
        // which is clamped to 30 April. A month outside 1 to 12 falls through to null.
        if (v.ValueKind == JsonValueKind.String && v.GetString() is { Length: 7 } d
            && d.StartsWith("--") && int.TryParse(d[2..4], out int month) && int.TryParse(d[5..7], out int day)
            && month is >= 1 and <= 12)
            return new DateTime(year, month, Math.Clamp(day, 1, DateTime.DaysInMonth(year, month)));
        return null;
    }

    /// <summary>
    /// Display.Date turns the property into text, which must then parse exactly as "d MMM yyyy" in
    /// the invariant culture; an empty or non-matching result gives null.
    /// </summary>
    private static DateTime? Day(JsonElement e, string n) =>
        e.TryGetProperty(n, out JsonElement d) && Display.Date(d) is { Length: > 0 } s
            && DateTime.TryParseExact(s, "d MMM yyyy", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime v) ? v : null;

    /// <summary>
    /// Enum fields arrive as objects carrying an "id"; any other shape yields null.
    /// </summary>
    private static long? EnumId(JsonElement e, string n) =>
        e.TryGetProperty(n, out JsonElement o) && o.ValueKind == JsonValueKind.Object ? N(o, "id") : null;

    /// <summary>
    /// Gives the same "productName accountNo" label as in Options, for a named property, or "" when
    /// that property is absent or not an object.
    /// </summary>
    private static string Account(JsonElement e, string n) => e.TryGetProperty(n, out JsonElement o)
        && o.ValueKind == JsonValueKind.Object ? (S(o, "productName") + " " + S(o, "accountNo")).Trim() : "";

    /// <summary>
    /// Returns "" when the outer element is not an object or the child is missing; S covers a child
    /// that is not an object.
    /// </summary>
    private static string Child(JsonElement e, string n, string field) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement c) ? S(c, field) : "";

    /// <summary>
    /// Returns null for a non-object element, a missing property or a non-numeric value.
    /// </summary>
    private static long? N(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v)
            && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;

    /// <summary>
    /// Returns "" for a non-object element, a missing property, a non-string value or a JSON null.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
