namespace Landedex.Core;

/// <summary>A number tile with an optional change value.</summary>
public sealed record DashboardTile(
    string Label, string Value, string? Change = null, bool ChangeIsGood = true);

/// <summary>A titled group of tiles.</summary>
public sealed record DashboardSection(string Title, IReadOnlyList<DashboardTile> Tiles);

/// <summary>The period, date range, offices and sections of one dashboard view.</summary>
public sealed record DashboardView(
    string Period, string FromDate, string ToDate,
    IReadOnlyList<Option> Offices, IReadOnlyList<DashboardSection> Sections);
