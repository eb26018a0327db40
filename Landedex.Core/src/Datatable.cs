namespace Landedex.Core;

/// <summary>
/// One column of a datatable, with the values it may take when it is picked from a list –
/// picked by id, shown by name.
/// </summary>
public sealed record DatatableColumn(
    string Name,
    string DisplayType,
    bool Nullable,
    bool Key,
    IReadOnlyList<Option> Values,
    string Code = "",
    int? Length = null)
{
    /// <summary>
    /// Key columns, an id, any column ending in _id other than code_id, and the two timestamps
    /// count as system columns.
    /// </summary>
    public bool System => Key || Name == "id"
        || (Name.EndsWith("_id", StringComparison.Ordinal) && Name != "code_id")
        || Name is "created_at" or "updated_at";
}

/// <summary>One datatable – its table, how its rows are keyed, and its columns as edgerunner declares them.</summary>
public sealed record Datatable(
    string Name,
    string AppTable,
    bool MultiRow,
    IReadOnlyList<DatatableColumn> Columns,
    string EntitySubType = "");
