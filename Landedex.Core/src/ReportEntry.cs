namespace Landedex.Core;

/// <summary>A report from the configured catalogue.</summary>
public sealed record ReportEntry(long Id, string Name, string Type, string Category, string Description);
