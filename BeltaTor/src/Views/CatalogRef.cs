using Landedex.Core;

namespace BeltaTor.Views;

/// <summary>
/// A catalog and the id of one of its records.
/// </summary>
public sealed record CatalogRef(CatalogSpec Spec, long Id);
