/*
 * Wraps the server's SMS and e-mail campaign endpoints. It reads rules and campaigns from loosely
 * typed JSON into CampaignRule and Campaign records. Then it builds the request bodies the editor
 * saves through SaveCampaignAsync, and runs lifecycle commands and deletes. Alongside the calls it
 * keeps static tables of types, recurrences and e-mail placeholders, plus SMS segment counting,
 * which the UI uses to offer choices that match the chosen rule. The two channels share the
 * command and delete paths, but read and write different field names, which the email flag picks.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

/// <summary>
/// Campaigns — rule-driven SMS and email automation. Rules (reports) bring their
/// own parameters; the campaign says what, when and to whom.
/// </summary>
public static class CampaignsApi
{
    /// <summary>
    /// These values are sent as the campaign or trigger type and compared against the type read
    /// back by Read, so they must match the server's ids.
    /// </summary>
    public const int Direct = 1, Scheduled = 2, TriggeredType = 3;

    /// <summary>Defaults for a new E-Statement email campaign — the backend substitutes
    /// the {{productName}}, {{period}} and {{firstName}} tokens per recipient.</summary>
    public const string
        EStatementReport = "E-Statement Recipients",
        EStatementSubject = "Your {{productName}} statement for {{period}}",
        EStatementMessage = "Dear {{firstName}},\n\nPlease find attached your {{productName}} statement for {{period}}.\n\n" +
                            "If you notice any transaction you do not recognise, please contact us or visit your nearest branch.";

    public static readonly IReadOnlyList<Option> Types =
    [
        new Option(Direct, "Direct"),
        new Option(Scheduled, "Schedule"),
        new Option(TriggeredType, "Triggered")
    ];

    // Fineract schedules accept a fixed FREQ set — no fortnightly.
    public static readonly IReadOnlyList<(string code, string label, int n)> Recurrences =
    [
        ("FREQ=DAILY;INTERVAL=1", "Daily", 1),
        ("FREQ=WEEKLY;INTERVAL=1", "Weekly", 2),
        ("FREQ=MONTHLY;INTERVAL=1", "Monthly", 3)
    ];

    /// <summary>
    /// Strips a trailing channel suffix in two passes. "Loan Approved - Email" loses " - Email" in
    /// the first pass, and "Birthday SMS" loses " SMS" in the second. A null name gives an empty
    /// label.
    /// </summary>
    public static string RuleLabel(string reportName)
        => Regex.Replace(Regex.Replace(reportName ?? "", @"\s*-\s*(SMS|Email)$", "", RegexOptions.IgnoreCase), @"\s+(SMS|Email)$", "", RegexOptions.IgnoreCase).Trim();
    /// <summary>
    /// A triggered rule leaves only the Triggered option. A non-triggered rule, or no rule at all,
    /// leaves Direct and Schedule.
    /// </summary>
    public static IReadOnlyList<Option> TypesFor(CampaignRule? rule) => Types.Where(t => (t.Id == TriggeredType) == (rule?.Triggered ?? false)).ToList();
    public static string MatchRecurrence(string recurrence)
    {
        // The match is case-sensitive and takes the first FREQ only. A pattern with no FREQ gives
        // an empty value.
        var freq = Regex.Match(recurrence ?? "", "FREQ=([A-Z]+)").Groups[1].Value;
        // Maps any interval to the canonical entry, so "FREQ=WEEKLY;INTERVAL=2" returns the weekly
        // code. Unmatched or missing frequencies return null.
        return Recurrences.Select(r => r.code).FirstOrDefault(r => freq.Length > 0 && r.StartsWith("FREQ=" + freq + ";", StringComparison.Ordinal));
    }

    /// <summary>SMS parts the way the carrier counts them: GSM-7's basic set costs 1 per
    /// character (2 for the extension chars), anything else drops the whole message to
    /// Unicode — 70/segment instead of 160 — and one stray character is enough to do it.</summary>
    public static SmsEstimate EstimateSms(string text)
    {
        // Each character is tested by membership in these sets, so the loop costs one scan of each
        // set per character.
        const string gsmBasic = "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";
        const string gsmExtension = "\f^{}\\[~]|€";
        // This counts GSM-7 units rather than characters, because extension characters add 2.
        int chars = 0;
        foreach (var c in text)
        {
            // The first character outside both sets returns at once with Unicode counting. Its
            // units are then text.Length in UTF-16 code units. For example, 100 such units give
            // ceil(100/67) = 2 segments.
            if (gsmBasic.Contains(c)) chars++;
            else if (gsmExtension.Contains(c)) chars += 2;
            else return new("Unicode", text.Length, 70, text.Length <= 70 ? 1 : (int)Math.Ceiling(text.Length / 67d));
        }
        // An example is 150 basic characters plus 5 from the extension set. That makes 160 units,
        // which is over 158, so ceil(160/153) = 2 segments. Empty text gives 0 units and 1
        // segment.
        return new("GSM-7", chars, 158, chars <= 158 ? 1 : (int)Math.Ceiling(chars / 153d));
    }
    /// <summary>
    /// Placeholder tokens are removed before counting, so "Dear {{firstName}}" is measured as "Dear
    /// ".
    /// </summary>
    public static SmsEstimate EstimateMessage(string message) => EstimateSms(Regex.Replace(message ?? "", @"\{\{[^}]*}}", ""));

    /// <summary>The {{tokens}} Fineract substitutes per recipient for each email rule —
    /// shown as chips so senders write "Dear {{firstName}}" without having to remember the
    /// rule's register. Unknown rules get none rather than a guess.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> EmailPlaceholders = new Dictionary<string, string[]>
    {
        ["Loan Approved - Email"] = ["{{firstName}}", "{{clientName}}", "{{productName}}", "{{loanAccountNo}}", "{{currency}}", "{{approvedAmount}}", "{{expectedDisbursementDate}}"],
        ["Loan Rejected - Email"] = ["{{firstName}}", "{{clientName}}", "{{productName}}", "{{loanAccountNo}}", "{{currency}}", "{{requestedAmount}}", "{{rejectedOn}}"],
        ["Loan Repayment - Email"] = ["{{firstName}}", "{{clientName}}", "{{productName}}", "{{loanAccountNo}}", "{{currency}}", "{{repaymentAmount}}", "{{repaymentDate}}", "{{outstandingBalance}}"],
        ["Client Activated - Email"] = ["{{firstName}}", "{{clientName}}", "{{customerNo}}"],
        ["Savings Account Activated - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{activatedOn}}"],
        ["Savings Deposit - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{amount}}", "{{transactionDate}}"],
        ["Savings Withdrawal - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{amount}}", "{{transactionDate}}"],
        ["Fixed Deposit Activated - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{depositAmount}}", "{{maturityAmount}}", "{{maturityDate}}", "{{term}}", "{{interestRate}}"],
        ["Recurring Deposit Activated - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{installmentAmount}}", "{{nextDueDate}}", "{{maturityDate}}"],
        ["Recurring Deposit Payment - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{amount}}", "{{transactionDate}}"],
        ["Share Account Activated - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{shares}}", "{{unitPrice}}", "{{shareValue}}"],
        ["Loan Disbursed - Email"] = ["{{firstName}}", "{{clientName}}", "{{loanAccountNo}}", "{{productName}}", "{{currency}}", "{{disbursedAmount}}", "{{disbursedOn}}", "{{firstRepaymentDate}}", "{{firstRepaymentAmount}}"],
        ["Loan Fully Repaid - Email"] = ["{{firstName}}", "{{clientName}}", "{{loanAccountNo}}", "{{productName}}", "{{currency}}", "{{closedOn}}"],
        ["Loan Repayment Reminder - Email"] = ["{{firstName}}", "{{clientName}}", "{{loanAccountNo}}", "{{productName}}", "{{currency}}", "{{amountDue}}", "{{dueDate}}"],
        ["Loan Overdue - Email"] = ["{{firstName}}", "{{clientName}}", "{{loanAccountNo}}", "{{productName}}", "{{currency}}", "{{amountDue}}", "{{dueDate}}", "{{daysOverdue}}", "{{totalOverdue}}"],
        ["Client Birthday - Email"] = ["{{firstName}}", "{{clientName}}"],
        ["Fixed Deposit Maturity Reminder - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{maturityAmount}}", "{{maturityDate}}"],
        ["Recurring Deposit Reminder - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{amountDue}}", "{{dueDate}}"],
        ["Interest Posted - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{amount}}", "{{interestDate}}"],
        ["Savings Dormancy Warning - Email"] = ["{{firstName}}", "{{clientName}}", "{{accountNo}}", "{{productName}}", "{{currency}}", "{{balance}}", "{{dormantOn}}"],
    };

    /// <summary>
    /// The lookup needs an exact ReportName match. A renamed or unlisted rule gets an empty list.
    /// </summary>
    public static IReadOnlyList<string> PlaceholdersFor(CampaignRule? rule)
        => rule is not null && EmailPlaceholders.TryGetValue(rule.ReportName, out var tokens) ? tokens : Array.Empty<string>();

    // ----- rules and campaigns ------------------------------------------

    public static async Task<IReadOnlyList<CampaignRule>> CampaignRulesAsync(this LedgerApi api, bool email)
    {
        // The template may be a bare array or an object holding businessRulesOptions. Any other
        // shape falls to a default element, whose kind is Undefined, and so yields an empty list.
        var tpl = await api.GetAsync(email ? "email/campaign/template" : "smscampaigns/template");
        var list = tpl.ValueKind == JsonValueKind.Array ? tpl : (tpl.TryGetProperty("businessRulesOptions", out var o) ? o : default);
        return list.ValueKind != JsonValueKind.Array ? new List<CampaignRule>()
            : list.EnumerateArray().Select(Rule).OrderBy(r => r.Label, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// A missing or non-numeric reportId becomes 0. From reportParamName only the values are kept,
    /// in object order, with non-string values as raw JSON text.
    /// </summary>
    internal static CampaignRule Rule(JsonElement r) => new(
        r.TryGetProperty("reportId", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt64() : 0,
        S(r, "reportName"), S(r, "reportSubType"),
        r.TryGetProperty("reportParamName", out var pn) && pn.ValueKind == JsonValueKind.Object
            ? pn.EnumerateObject().Select(p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText()).ToList()
            : new List<string>());

    public static async Task<Campaign> CampaignAsync(this LedgerApi api, bool email, long id)
        => Read(email, await api.GetAsync(email ? $"email/campaign/{id}" : $"smscampaigns/{id}"));

    /// <summary>
    /// A field missing from the JSON falls back to an empty string, 0, false or null, so a sparse
    /// response still yields a Campaign.
    /// </summary>
    internal static Campaign Read(bool email, JsonElement c)
    {
        // Keeps the text after the last dot of the status code, for example
        // "campaignStatus.active" becomes "active", which is what Campaign.Active compares
        // against.
        var status = c.TryGetProperty("campaignStatus", out var ss) && ss.ValueKind == JsonValueKind.Object ? S(ss, "code").Split('.').Last() : "";
        // E-mail campaigns carry campaignType either as a number or as an object with an id. SMS
        // campaigns carry the same choice in triggerType.id. Any other shape reads as 0.
        var type = email
            ? (c.TryGetProperty("campaignType", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32()
               : t.ValueKind == JsonValueKind.Object && t.TryGetProperty("id", out var tid) ? tid.GetInt32() : 0)
            : (c.TryGetProperty("triggerType", out var tt) && tt.ValueKind == JsonValueKind.Object && tt.TryGetProperty("id", out var ti) ? ti.GetInt32() : 0);
        // A string paramValue is kept as is. An object is kept as its raw JSON so Campaign.Params
        // can parse it. Anything else becomes empty.
        var param = c.TryGetProperty("paramValue", out var pv)
            ? (pv.ValueKind == JsonValueKind.String ? pv.GetString() ?? "" : pv.ValueKind == JsonValueKind.Object ? pv.GetRawText() : "")
            : "";
        // The rule id and message come from channel-specific fields. The id is read with GetInt64
        // without a kind check, unlike the other numbers.
        return new Campaign(
            c.TryGetProperty("id", out var id) ? id.GetInt64() : 0, email, S(c, "campaignName"),
            c.TryGetProperty(email ? "businessRuleId" : "runReportId", out var rr) && rr.ValueKind == JsonValueKind.Number ? rr.GetInt64() : 0,
            S(c, "reportName"), type, S(c, email ? "emailMessage" : "campaignMessage"),
            S(c, "emailSubject"), S(c, "recurrence"),
            c.TryGetProperty("recurrenceStartDate", out var sd) ? DateTimeOf(sd) : null,
            status, param,
            c.TryGetProperty("notification", out var n) && n.ValueKind == JsonValueKind.True,
            c.TryGetProperty("providerId", out var p) && p.ValueKind == JsonValueKind.Number ? p.GetInt64() : null);
    }

    /// <summary>
    /// Arrays are read as year, month, day and optional hour and minute. Numbers below 1e12 are
    /// taken as seconds, so 1700000000 is multiplied by 1000 before conversion to local time, while
    /// larger numbers are read as milliseconds. Strings are parsed with the invariant culture.
    /// </summary>
    internal static DateTime? DateTimeOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Array when v.GetArrayLength() >= 3 => new DateTime(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32(), v.GetArrayLength() > 3 ? v[3].GetInt32() : 0, v.GetArrayLength() > 4 ? v[4].GetInt32() : 0, 0),
        JsonValueKind.Number => DateTimeOffset.FromUnixTimeMilliseconds((long)(v.GetDouble() < 1e12 ? v.GetDouble() * 1000 : v.GetDouble())).LocalDateTime,
        JsonValueKind.String when DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d,
        _ => null,
    };

    /// <summary>
    /// Both formats are also sent to the server as the dateFormat, so the format string and the
    /// formatted values must stay in step.
    /// </summary>
    private const string DateTimeFormat = "dd MMMM yyyy HH:mm", DateFormat = "dd MMMM yyyy";

    /// <summary>
    /// The SMS body always sends Direct as campaignType and puts the chosen type into triggerType.
    /// The notification flag and provider id are copied from the saved campaign, so they default to
    /// false and null on create.
    /// </summary>
    public static Dictionary<string, object?> SmsBody(bool create, string name, long ruleId, int type, string message,
        IReadOnlyDictionary<string, object?> paramValue, string? recurrence, DateTime start, Campaign? saved, DateTime today)
    {
        var body = new Dictionary<string, object?>
        {
            ["campaignName"] = name.Trim(),
            ["campaignType"] = Direct,
            ["triggerType"] = type,
            ["runReportId"] = ruleId,
            ["paramValue"] = paramValue,
            ["message"] = message,
            ["isNotification"] = saved?.Notification ?? false,
            ["providerId"] = saved?.ProviderId,
            ["dateTimeFormat"] = DateTimeFormat,
            ["dateFormat"] = DateFormat,
            ["locale"] = "en",
        };
        // The submission date is only sent when creating.
        if (create) body["submittedOnDate"] = today.ToString(DateFormat, CultureInfo.InvariantCulture);
        if (type == Scheduled) Schedule(body, create, recurrence, start);
        return body;
    }

    /// <summary>
    /// Unlike SmsBody, the parameters travel as a serialized JSON string. There is no submission
    /// date and no notification or provider field.
    /// </summary>
    public static Dictionary<string, object?> EmailBody(bool create, string name, long ruleId, string ruleName, int type,
        string subject, string message, IReadOnlyDictionary<string, object?> parameters, string? recurrence, DateTime start)
    {
        // reportName is written first, so a caller parameter with the same key overwrites it.
        var param = new Dictionary<string, object?> { ["reportName"] = ruleName };
        foreach (var (k, v) in parameters) param[k] = v;

        var body = new Dictionary<string, object?>
        {
            ["campaignName"] = name.Trim(),
            ["campaignType"] = type,
            ["businessRuleId"] = ruleId,
            ["paramValue"] = JsonSerializer.Serialize(param),
            ["emailSubject"] = subject,
            ["emailMessage"] = message,
            ["locale"] = "en",
        };
        if (type == Scheduled)
        {
            // The recurrence code is sent unchanged here, with no fallback to daily as in
            // Schedule.
            body["recurrence"] = recurrence;
            body["recurrenceStartDate"] = start.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            // The start value carries a time, so dateFormat switches to the date-time pattern for
            // scheduled campaigns only.
            body["dateFormat"] = DateTimeFormat;
        }
        else body["dateFormat"] = DateFormat;
        // New E-Statement campaigns get attachment file format 2.
        if (create && ruleName == EStatementReport) body["emailAttachmentFileFormatId"] = 2;
        return body;
    }

    private static void Schedule(Dictionary<string, object?> body, bool create, string? recurrence, DateTime start)
    {
        // The start is always sent with its time, in DateTimeFormat. SmsBody still sets dateFormat
        // to DateTimeFormat and leaves it there.
        body["recurrenceStartDate"] = start.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
        // Looks up the recurrence by exact code match. A null or custom pattern finds nothing and
        // returns the default tuple, whose code is null.
        var r = Recurrences.FirstOrDefault(x => x.code == recurrence);
        if (r.code == null) r = Recurrences[0]; // unknown custom pattern — default to daily
        // Creation sends the numeric frequency and an interval of 1, so Weekly sends frequency 2.
        // Updates send the FREQ code instead.
        if (create) { body["frequency"] = r.n; body["interval"] = 1; }
        else body["recurrence"] = r.code;
    }

    public static async Task<long> SaveCampaignAsync(this LedgerApi api, bool email, long? id, Dictionary<string, object?> body)
    {
        // An id means PUT to update that campaign. A null id means POST to create one.
        var res = id is { } i
            ? await api.PutAsync($"{(email ? "email/campaign" : "smscampaigns")}/{i}", body)
            : await api.PostAsync(email ? "email/campaign" : "smscampaigns", body);
        // Returns the server's resourceId when it is numeric. Otherwise it falls back to the
        // passed id, or 0 on a create that returned none.
        return res.TryGetProperty("resourceId", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetInt64() : id ?? 0;
    }

    /// <summary>Lifecycle commands are POSTs to the entity itself with a command parameter:
    /// close takes a closure date, every other command an activation date. The same endpoints
    /// serve both channels.</summary>
    public static Dictionary<string, object?> CommandBody(string command, DateTime today)
    {
        // The date key and its value both use DateFormat, which is the day-only pattern.
        var body = new Dictionary<string, object?> { ["locale"] = "en", ["dateFormat"] = DateFormat };
        var key = command == "close" ? "closureDate" : "activationDate";
        body[key] = today.ToString(DateFormat, CultureInfo.InvariantCulture);
        return body;
    }

    /// <summary>
    /// The date is taken from DateTime.Today when the call is made, in local time.
    /// </summary>
    public static Task CampaignCommandAsync(this LedgerApi api, bool email, long id, string command)
        => api.PostAsync($"{(email ? "email/campaign" : "smscampaigns")}/{id}?command={command}", CommandBody(command, DateTime.Today));

    /// <summary>
    /// Deletes on the same channel-specific path used for reads and updates.
    /// </summary>
    public static Task DeleteCampaignAsync(this LedgerApi api, bool email, long id)
        => api.DeleteAsync($"{(email ? "email/campaign" : "smscampaigns")}/{id}");

    /// <summary>
    /// Yields an empty string when e is not an object, when the property is missing or when its
    /// value is not a string.
    /// </summary>
    private static string S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
