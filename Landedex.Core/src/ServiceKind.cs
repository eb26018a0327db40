namespace Landedex.Core;

/// <summary>
/// Identity + humanized labels for each service: the JSON property names
/// and display strings used when reporting its balance.
/// </summary>
public sealed record ServiceKind(
    string Path, string Title, string Unit,
    string Remaining, string Used, string? Reserved = null,
    string BundleQuantity = "smsCount")
{
    /// <summary>
    /// Passes BundleQuantity explicitly even though it matches the record's default.
    /// </summary>
    public static readonly ServiceKind Sms = new(
        Path: "sms", Title: "SMS", Unit: "SMS Credits",
        Remaining: "remaining", Used: "used", Reserved: "reserved",
        BundleQuantity: "smsCount");

    /// <summary>
    /// Reserved is left null here, so a USSD balance has no reserved field to read; only Sms sets
    /// one.
    /// </summary>
    public static readonly ServiceKind Ussd = new(
        Path: "ussd", Title: "USSD", Unit: "Seconds",
        Remaining: "remainingSeconds", Used: "usedSeconds",
        BundleQuantity: "seconds");

    /// <summary>
    /// Like Ussd, no Reserved field. Quantities are counted in credits, not seconds or SMS.
    /// </summary>
    public static readonly ServiceKind Ai = new(
        Path: "ai", Title: "AI Assessment", Unit: "Assessments",
        Remaining: "remainingCredits", Used: "usedCredits",
        BundleQuantity: "credits");
}
