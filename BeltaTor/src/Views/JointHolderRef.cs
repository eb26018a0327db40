/*
 * Immutable value pairing a client's numeric id with a display name.
 */
namespace BeltaTor.Views;

public sealed record JointHolderRef(long ClientId, string Name);
