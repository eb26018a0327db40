using System.Text.Json;

namespace Landedex.Core;

/// <summary>An SMS length estimate: the encoding, the units used, the limit and the segment count.</summary>
public sealed record SmsEstimate(string Encoding, int Units, int Limit, int Segments)
{
    public bool Fits => Units <= Limit;

    /// <summary>
    /// This goes negative when the message is over the limit.
    /// </summary>
    public int Remaining => Limit - Units;
}
