namespace Landedex.Core;

/// <summary>
/// A currency's code paired with its display name, held as given.
/// </summary>
public sealed record Currency(string Code, string Name);

/// <summary>A loan that can still be handed to another loan officer.</summary>
public sealed record ReassignableLoan(long Id, string Client, string AccountNo, string Product);
