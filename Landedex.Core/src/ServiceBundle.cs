namespace Landedex.Core;

/// <summary>
/// A service bundle: a name, a quantity and a price in UGX.
/// </summary>
public sealed record ServiceBundle(long Id, string Name, long Quantity, long PriceUgx);
