/*
 * Immutable records describing a titled list view: where its data comes from, its columns with
 * cell kind and relative width, and its rows.
 */
namespace Landedex.Core;

public sealed record CatalogColumn(
    string Label,
    string Path,
    CellKind Kind = CellKind.Text,
    double Width = 1);

public sealed record CatalogSpec(
    string Title,
    string Endpoint,
    IReadOnlyList<CatalogColumn> Columns,
    string? Detail = null,
    string Empty = "None yet.",
    string IdKey = "id");

public sealed record CatalogRow(long Id, IReadOnlyList<string> Cells);
