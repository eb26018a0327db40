namespace Landedex.Core;

/// <summary>How one column of a report table is read.</summary>
public enum ReportColumnKind
{
    /// <summary>Words, shown as they are.</summary>
    Text,

    /// <summary>A figure.</summary>
    Number,
}

/// <summary>One column of a report table.</summary>
public sealed record ReportColumn(string Name, string Heading, ReportColumnKind Kind);

/// <summary>
/// One row of a report table: its cells, its style and indentation, the record it opens, and the
/// figures read from its cells.
/// </summary>
public sealed record ReportRow(IReadOnlyList<string> Cells, string Style, int Indent,
                               string? OpenKind, long OpenId, IReadOnlyList<decimal?> Numbers);
