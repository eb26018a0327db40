namespace BeltaTor.Views;

/// <summary>
/// Reference to an account: its id and its type.
/// </summary>
public sealed record TransferRef(long AccountId, int AccountType);
