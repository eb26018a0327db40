namespace Landedex.Core;

/// <summary>An id and a name to pick from.</summary>
public sealed record Option(long Id, string Name);
