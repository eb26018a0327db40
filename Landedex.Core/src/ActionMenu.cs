namespace Landedex.Core;

/// <summary>One column of a report table.</summary>
public sealed record ReportColumn(string Name, string Heading, ReportColumnKind Kind);

/// <summary>
/// One row of a report table: its cells, its style and indentation, the record it opens, and the
/// figures read from its cells.
/// </summary>
public sealed record ReportRow(IReadOnlyList<string> Cells, string Style, int Indent,
                               string? OpenKind, long OpenId, IReadOnlyList<decimal?> Numbers);
