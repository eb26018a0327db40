namespace Landedex.Core;

/// <summary>Basic client details surfaced by the detail page header and overview card.</summary>
public sealed record ClientDetails(
    long Id,
    string DisplayName,
    string Status,
    string AccountNo,
    string Office,
    string FieldOfficer,
    string? ActivationDate,
    string? MobileNo,
    string? Email,
    long? StaffId = null);
