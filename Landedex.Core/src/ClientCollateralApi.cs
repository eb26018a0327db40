using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Landedex.Core;

/// <summary>
/// A collateral type from `collateral-management` — mirrors Android's
/// CollateralType.
/// </summary>
public sealed record CollateralType(long Id, string Name, string Quality, string UnitType, decimal BasePrice, decimal PctToBase)
{
    /// <summary>
    /// (value, collateral value) for the current quantity — the same
    /// `basePrice * quantity` and `% * quantity` numbers Android's
    /// ClientCollateralDetailsManagementFragment shows in its hints.
    /// </summary>
    public (decimal Value, decimal CollateralValue) Values(decimal quantity)
        => (BasePrice * quantity, BasePrice * PctToBase * quantity / 100m);
}

/// <summary>
/// Client collateral management — mirrors Android's ClientCollateral* screens.
/// Each card carries the exact endpoint values (Quantity, Total Value,
/// Total Collateral Value) plus the record id, so a tap opens the manage edit.
/// </summary>
public static class ClientCollateralApi
{
    public static async Task<IReadOnlyList<CollateralType>> CollateralTypesAsync(this LedgerApi api)
        => Types(await api.GetAsync("collateral-management"));

    /// <summary>Tolerant decode (Android's optDouble/optLong readers).</summary>
    internal static IReadOnlyList<CollateralType> Types(JsonElement list)
        => list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(t => new CollateralType(
                (long)(N(t, "id") ?? 0), S(t, "name"), S(t, "quality"), S(t, "unitType"),
                N(t, "basePrice") ?? 0, N(t, "pctToBase") ?? 0)).ToList()
            : new List<CollateralType>();

    public static async Task<IReadOnlyList<RecordCard>> ClientCollateralAsync(this LedgerApi api, long clientId)
        => Cards(await api.GetAsync($"clients/{clientId}/collaterals"));

    internal static IReadOnlyList<RecordCard> Cards(JsonElement list)
        => list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(c =>
            {
                // Quantity keeps up to two decimals with grouping, so 1234.5 shows as "1,234.5".
                var rows = new (string Label, string? Value)[]
                {
                    ("Quantity", N(c, "quantity")?.ToString("#,0.##", CultureInfo.InvariantCulture)),
                    ("Total Value (UGX)", M(c, "total")),
                    ("Total Collateral Value (UGX)", M(c, "totalCollateral")),
                };
                // Rows whose field was missing or non-numeric are left off the card, and a card
                // without an id gets record id 0.
                return new RecordCard(S(c, "name"), System.Array.Empty<string>(),
                    rows.Where(x => !string.IsNullOrEmpty(x.Value))
                        .Select(x => KeyValuePair.Create(x.Label, x.Value!)).ToList(),
                    N(c, "id") is { } i ? (long)i : 0, "");
            }).ToList()
            : new List<RecordCard>();

    /// <summary>
    /// Manage-screen validation — mirrors the ClientCollateralManagementForm
    /// rules the form enforces client-side on save.
    /// </summary>
    public static IReadOnlyList<string> Validate(long? collateralId, decimal? quantity, bool create)
    {
        var errors = new List<string>();
        if (create && collateralId is null) errors.Add("Collateral is required.");
        // Null, zero and negative quantities all fail; the collateral is only required on create
        // because edits keep their existing collateral.
        if (quantity is null or <= 0m) errors.Add("Quantity must be more than zero.");
        return errors;
    }

    /// <summary>POST `clients/{id}/collaterals` — ClientApi.addClientCollateral.</summary>
    public static Task AddClientCollateralAsync(this LedgerApi api, long clientId, long collateralId, decimal quantity)
        => api.PostAsync($"clients/{clientId}/collaterals",
            new Dictionary<string, object?> { ["collateralId"] = collateralId, ["quantity"] = quantity, ["locale"] = "en" });

    /// <summary>PUT `clients/{id}/collaterals/{id}` — ClientApi.editClientCollateral.</summary>
    public static Task UpdateClientCollateralAsync(this LedgerApi api, long clientId, long id, decimal quantity)
        => api.PutAsync($"clients/{clientId}/collaterals/{id}",
            new Dictionary<string, object?> { ["quantity"] = quantity, ["locale"] = "en" });

    /// <summary>DELETE `clients/{id}/collaterals/{id}` — ClientApi.deleteClientCollateral.</summary>
    public static Task DeleteClientCollateralAsync(this LedgerApi api, long clientId, long id)
        => api.DeleteAsync($"clients/{clientId}/collaterals/{id}");

    /// <summary>
    /// Returns null for a missing property or any non-number, including numeric strings.
    /// </summary>
    private static decimal? N(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    /// <summary>
    /// Returns "" for a missing property or any non-string value.
    /// </summary>
    private static string S(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static string? M(JsonElement e, string n)
        => N(e, n) is { } d ? d.ToString("N0", CultureInfo.InvariantCulture) : null;
}
