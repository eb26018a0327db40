namespace Landedex.Core;

/// <summary>
/// The group's governance details: type, legal capacity, registration and
/// constitution references.
/// </summary>
public sealed record Governance(
    string GroupType,
    string LegalCapacity,
    string RegisteringAuthority,
    string RegistrationReference,
    DateTime? RegistrationDate,
    DateTime? RenewalDate,
    string ConstitutionReference,
    string ResolutionReference)
{
    /// <summary>
    /// Any capacity other than exactly "UNREGISTERED", including an empty string or a different
    /// casing, counts as registered.
    /// </summary>
    public bool Registered => LegalCapacity != "UNREGISTERED";
}

/// <summary>One assigned office-bearer of a group.</summary>
public sealed record GroupRole(long Id, long ClientId, string ClientName, string Role);
