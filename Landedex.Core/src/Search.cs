namespace Landedex.Core;

// One widget the user gets (a dropdown / date field / typeahead). Their entries
// are whatever exists in the data - nothing typed by hand, so nothing to typo.
public sealed record SearchFilter(
    string Label,                 // what they see
    string Param,                 // query-string parameter when picked
    FilterKind Kind,
    string Empty = "",            // label of the "no filter" entry, Combo only
    IReadOnlyList<(string Code, string Name)>? Choices = null,  // Combo
    int? DaysAgo = null,          // Date: preset to "today minus this"
    Func<LedgerApi, Task<IReadOnlyList<Option>>>? Lookup = null);

// One column/field the result table shows.
public sealed record SearchColumn(
    string Header,
    string Column,
    ColumnKind Kind = ColumnKind.Text,
    double Width = 1,
    bool Bold = false);

// WHAT a screen is - all it takes to build one. Add a new way to search by
// adding a spec, not by writing a screen.
public sealed record SearchSpec(
    string Title,
    string Report,                // .rpt file for the search itself
    IReadOnlyList<SearchFilter> Filters,
    IReadOnlyList<SearchColumn> Columns,
    string RowId,                 // result column that names the row
    string ExportName,            // PDF/Excel file name
    string? Open = null)          // screen to jump to with that row's id
{
    // Always travels along, for searches already scoped to one area.
    public IReadOnlyDictionary<string, string> Fixed { get; init; } =
        new Dictionary<string, string>();
}

// One page of results, straight from the report.
public sealed record SearchResult(
    IReadOnlyList<Dictionary<string, System.Text.Json.JsonElement>> Rows,
    long Total);
