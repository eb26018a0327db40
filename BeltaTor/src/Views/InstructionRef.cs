namespace BeltaTor.Views;

/// <summary>
/// Navigation payload for the instructions page.
/// </summary>
/// <param name="Id">Saved instruction primary key, or null.</param>
/// <param name="ClientId">Client primary key; 0 when not specified.</param>
/// <param name="ClientName">Client display name; empty when not specified.</param>
/// <param name="Edit">Draft flag; false by default.</param>
/// <param name="FromAccountType">Account-type PK for the From leg; defaults to 2.</param>
public sealed record InstructionRef(
    long? Id,
    long ClientId = 0,
    string ClientName = "",
    bool Edit = false,
    long FromAccountType = 2);
