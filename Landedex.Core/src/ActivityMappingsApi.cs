namespace Landedex.Core;

/// <summary>A closed accounting period.</summary>
public sealed record Closure(long Id, string Office, string ClosingDate, string? Comments, string CreatedBy);

/// <summary>A financial activity ↔ GL account mapping.</summary>
public sealed record ActivityMapping(long Id, long ActivityId, string Activity,
    long GlAccountId, string GlAccount);

/// <summary>A financial activity.</summary>
public sealed record FinancialActivity(long Id, string Name, string AccountType);

/// <summary>
/// AccountsByType groups GL account options under the key matched against an activity's
/// AccountType.
/// </summary>
public sealed record MappingTemplate(IReadOnlyList<FinancialActivity> Activities,
    IReadOnlyDictionary<string, IReadOnlyList<Option>> AccountsByType);
