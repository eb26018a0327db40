namespace Landedex.Core;

/// <summary>A key/value toggle row (feature switches and similar lists).</summary>
public sealed record ToggleItem(string Key, string Label, string Group, bool On);

/// <summary>How a toggle form is fed: its panel title, permission, load/save closures, and whether its rows only exist under an entity.</summary>
/// <param name="Load">(api, entity id or null) → items</param>
/// <param name="Save">(api, entity id or null, items key→on)</param>
public sealed record ToggleSpec(
    string Title,
    string Permission,
    Func<LedgerApi, long?, Task<IReadOnlyList<ToggleItem>>> Load,
    Func<LedgerApi, long?, IReadOnlyDictionary<string, bool>, Task> Save,
    bool Scoped = false);
