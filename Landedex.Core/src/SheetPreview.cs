namespace Landedex.Core;

/// <summary>One sheet of a workbook as preview rows.</summary>
public sealed record SheetPreview(string Name, IReadOnlyList<IReadOnlyList<string>> Rows,
    int ColumnCount, bool Truncated);
