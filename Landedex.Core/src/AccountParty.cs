namespace Landedex.Core;

/// <summary>A party on a loan: the client, its name, the account number, the role it was registered under,
/// the date it took effect and whether it is current.</summary>
public sealed record AccountParty(long ClientId, string Name, string AccountNo, string Role, string ValidFrom, bool Current);
