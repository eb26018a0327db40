/*
 * Immutable positional record that holds the fields submitted for one collateral item.
 */
namespace Landedex.Core;

/// <summary>
/// ForcedSaleValue and SpouseConsent are nullable and may be left unset, while ValuedOn and
/// RegisteredOn stay plain strings.
/// </summary>
public sealed record CollateralInput(
    long TypeId,
    long Value,
    long? ForcedSaleValue,
    string Description,
    string Tenure,
    string Reference,
    string Location,
    string OwnerName,
    bool? SpouseConsent,
    string ValuedOn,
    string Valuer,
    string RegistrationKind,
    string RegistrationNumber,
    string RegisteredOn);
