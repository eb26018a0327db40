namespace Landedex.Core;

/// <summary>One group member in a share of an amount - the client, a
/// display name and the member's principal, zero unless given.</summary>
public sealed record GroupMemberShare(long ClientId, string Name, long Principal = 0);
