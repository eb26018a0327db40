/*
 * Immutable records carry the signed-in user's profile and roles, notification entries, and a
 * teller's till summary with its transactions.
 */
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Sign-in profile, notification bell, and the Office branch's till.
/// </summary>
public sealed record Profile(
    string Name, string Email, string Office,
    IReadOnlyList<(string Name, string Description)> Roles);

/// <summary>
/// Entity and ObjectId default to "" and 0 when they are not supplied.
/// </summary>
public sealed record Notification(
    long Id, string Content, string ObjectType, string When, bool IsRead,
    string Entity = "", long ObjectId = 0);

/// <summary>
/// Summary is kept as an ordered list of key-value pairs, so its entries stay in their given order.
/// </summary>
public sealed record Till(
    string Teller, string Office, string Staff, string Period,
    IReadOnlyList<KeyValuePair<string, string>> Summary,
    IReadOnlyList<RecordCard> Transactions);
