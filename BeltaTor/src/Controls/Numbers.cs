using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>Reads a NumberBox by what is on screen, not by its bound double.</summary>
/// <remarks>
/// The box text is read with thousands separators removed and parsed with the invariant
/// culture, so an amount typed as "1,234" reads as 1234. When the text does not parse, the
/// bound Value is returned instead.
/// </remarks>
public static class Numbers
{
    public static double Read(this NumberBox box)
    {
        // Only commas are stripped, so a decimal written with a comma separator, such as "1,5",
        // reads as 15.
        string? text = box.Text?.Replace(",", "").Trim();
        // A null or blank text fails to parse and falls back to the bound Value, which may be NaN
        // when the box is empty.
        return double.TryParse(text, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out double value)
            ? value : box.Value;
    }
}
