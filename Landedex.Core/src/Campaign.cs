using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// A report the server offers as a campaign rule. The <c>SubType</c> tells triggered rules from
/// the others.
/// </summary>
public sealed record CampaignRule(long ReportId, string ReportName, string SubType, IReadOnlyList<string> Parameters)
{
    /// <summary>
    /// The label comes from the report name, so two rules with the same name get the same label.
    /// </summary>
    public string Label => CampaignsApi.RuleLabel(ReportName);
    public bool Triggered => SubType == "Triggered";
}

/// <summary>
/// One campaign, e-mail or SMS. <see cref="Params"/> holds the campaign's parameters read from
/// <see cref="ParamValue"/>.
/// </summary>
public sealed record Campaign(
    long Id, bool Email, string Name, long RuleId, string RuleName, int Type, string Message,
    string Subject, string Recurrence, DateTime? Start, string Status, string ParamValue,
    bool Notification, long? ProviderId)
{
    /// <summary>
    /// The match is exact and case-sensitive, so any other status text counts as inactive.
    /// </summary>
    public bool Active => Status == "active";

    /// <summary>"Active" or "Inactive" for display.</summary>
    public string StatusLabel => Active ? "Active" : "Inactive";

    /// <summary>
    /// The parameters as displayable text, read from the JSON object in ParamValue
    /// (<c>{"staffId":2}</c>); empty when it is not a JSON object.
    /// </summary>
    public IReadOnlyDictionary<string, string> Params
    {
        // The parameters are parsed again on every read, so callers reading them repeatedly should
        // keep the result.
        get
        {
            try
            {
                // Empty text parses as an empty object, and malformed JSON is caught below, so
                // this never throws for bad input.
                using var doc = JsonDocument.Parse(ParamValue.Length == 0 ? "{}" : ParamValue);
                // Non-string values keep their raw JSON text, so {"staffId":2} gives "2" and
                // nested objects stay as JSON.
                return doc.RootElement.ValueKind != JsonValueKind.Object ? new Dictionary<string, string>()
                    : doc.RootElement.EnumerateObject().ToDictionary(
                        p => p.Name,
                        p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText());
            }
            catch (JsonException) { return new Dictionary<string, string>(); }
        }
    }
}
