/*
 * Immutable value identifying a record by its kind and numeric id.
 */
namespace BeltaTor.Views;

public sealed record RecordRef(string Kind, long Id);
