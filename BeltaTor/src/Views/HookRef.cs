/*
 * Holds an optional numeric Id and an Edit flag; records compare by value.
 */
namespace BeltaTor.Views;

/// <summary>
/// Id may be null, and Edit defaults to false.
/// </summary>
public sealed record HookRef(long? Id, bool Edit = false);
