using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
///     Presentation formats for the values Fineract returns in their raw form:
///     dates as arrays, readable strings or epoch numbers, labels and phone numbers.
/// </summary>
public static class Display
{
    // Words a headline-cased label keeps lower when they are not its first or
    // last word.
    private static readonly HashSet<string> SmallWords = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "as", "at", "by", "for", "in", "of", "on", "or", "per", "the", "to"
    };

    /// <summary>"27 May 2026" from a date, whichever shape Fineract sent — a JSON
    /// array <c>[2026, 5, 27]</c> or the readable <c>yyyy-MM-dd</c> string.
    /// Empty when it is none of those.</summary>
    public static string Date(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Array && value.GetArrayLength() == 3)
        {
            // Array order is year, month, day; an out-of-range value throws rather than returning
            // "".
            return new DateOnly(value[0].GetInt32(), value[1].GetInt32(), value[2].GetInt32())
                .ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        }

        if (value.ValueKind is not JsonValueKind.String)
        {
            return "";
        }

        return Date(value.GetString());
    }

    /// <summary>"27 May 2026 09:55" from epoch milliseconds or seconds — the form
    /// Fineract's "Local Date Time" rows return instead of a readable string.</summary>
    public static string EpochTime(JsonElement value)
    {
        var number = value.GetDouble();
        // Values under 100 billion are read as seconds and scaled to milliseconds, since a
        // millisecond count that small would fall in early 1973; 1780000000 seconds becomes
        // 1780000000000 ms.
        var milliseconds = Math.Abs(number) < 100_000_000_000 ? number * 1000 : number;
        // The cast drops any fraction of a millisecond, and the result is shown in the machine's
        // local time zone.
        return DateTimeOffset.FromUnixTimeMilliseconds((long)milliseconds)
            .ToLocalTime()
            .ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>The date part of a Fineract timestamp as "27 May 2026" — an
    /// unparseable value passes through, an empty one becomes "".</summary>
    public static string Date(string? value)
    {
        // Only the first ten characters are parsed, so "2026-05-27T09:55:00" reads as 27 May 2026;
        // shorter strings are tried whole.
        var datePart = value?.Length >= 10 ? value[..10] : value;
        return DateOnly.TryParseExact(datePart, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var date)
            ? date.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : value ?? "";
    }

    /// <summary>A space-separated label in title case, small words inside the
    /// label left lower.</summary>
    public static string TitleCase(string? value)
    {
        // Empty entries are dropped so repeated spaces cannot leave an empty word for lower[0] to
        // index.
        var words = (value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words.Select((word, i) =>
        {
            var lower = word.ToLowerInvariant();
            // The first and last words are always capitalised, so "rate of" becomes "Rate Of"
            // while "rate of interest" keeps "of" lower.
            return i > 0 && i < words.Length - 1 && SmallWords.Contains(lower)
                ? lower
                : char.ToUpperInvariant(lower[0]) + lower[1..];
        }));
    }

    /// <summary>A 12-digit Ugandan number renders as "+256 " and the rest; anything else unchanged.</summary>
    public static string Phone(string? value)
    {
        // Only exactly 12 characters starting "256" qualify; "256771234567" becomes "+256
        // 771234567", and a local "0771234567" is returned as given.
        return value?.Length == 12 && value.StartsWith("256", StringComparison.Ordinal)
            ? "+256 " + value[3..]
            : value ?? "";
    }
}
