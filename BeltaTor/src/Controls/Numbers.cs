using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>Reads a NumberBox by what is on screen, not by its bound double.</summary>
/// <remarks>
/// The box text is parsed with the user's culture, as the box shows it, thousands separators
/// allowed, so an amount typed as "1,234" reads as 1234 in English and "1,5" as 1.5 where the
/// comma is the decimal separator. When the text does not parse, the bound Value is returned
/// instead.
/// </remarks>
public static class Numbers
{
    public static double Read(this NumberBox box)
    {
        string? text = box.Text?.Trim();
        // A null or blank text fails to parse and falls back to the bound Value, which may be NaN
        // when the box is empty.
        return double.TryParse(text, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                               System.Globalization.CultureInfo.CurrentCulture, out double value)
            ? value : box.Value;
    }
}
