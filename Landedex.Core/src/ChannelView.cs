using System.Text.Json;

namespace Landedex.Core;

/// <summary>
///     What a channel screen shows about a client: its record cards, whether the
///     client is registered and whether the account is disabled, with the
///     account's number and daily limit where known.
/// </summary>
public sealed record ChannelView(
    IReadOnlyList<RecordCard> Cards,
    bool Registered,
    bool Disabled,
    string Msisdn = "",
    long? DailyLimit = null);
