/*
 * Carries the originating client and office, plus one read-only list of Option choices for each
 * instruction field.
 */
namespace Landedex.Core;

/// <summary>
/// Record equality compares the lists by reference, not by their contents.
/// </summary>
public sealed record InstructionOptions(
    string FromClient,
    long FromOfficeId,
    IReadOnlyList<Option> TransferTypes,
    IReadOnlyList<Option> Priorities,
    IReadOnlyList<Option> Statuses,
    IReadOnlyList<Option> FromAccountTypes,
    IReadOnlyList<Option> FromAccounts,
    IReadOnlyList<Option> ToOffices,
    IReadOnlyList<Option> ToClients,
    IReadOnlyList<Option> ToAccountTypes,
    IReadOnlyList<Option> ToAccounts,
    IReadOnlyList<Option> InstructionTypes,
    IReadOnlyList<Option> RecurrenceTypes,
    IReadOnlyList<Option> RecurrenceFrequencies
);
