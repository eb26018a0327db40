using System.Text.Json;

namespace Landedex.Core;

/// One decoded savings transaction, with the flags that decide which actions it allows.
public sealed record SavingsTransactionDetail(
    long Id,
    string Type,
    int TypeId,
    DateTime? Date,
    long Amount,
    string? Currency,
    bool Reversed,
    bool AmountHold,
    bool InterestPostedAsOn,
    IReadOnlyList<KeyValuePair<string, string>> Fields)
{
    /// Whether the transaction can be undone: never for a reversed transaction.
    public bool CanUndo => !Reversed;

    /// Whether a held amount can be released: only a hold that has not been reversed.
    public bool CanRelease => !Reversed && AmountHold;

    /// Whether the transaction can be edited: a deposit (1) or a withdrawal (2) only once
    /// interest has been posted as of a date; otherwise only a transfer.
    public bool CanEdit =>
        !(!InterestPostedAsOn && TypeId is 1 or 2) &&
        (Type == "Transfer" || TypeId is 1 or 2);
}
