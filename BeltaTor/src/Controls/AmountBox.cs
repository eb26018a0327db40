using System.Globalization;
using Landedex.Core;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace BeltaTor.Controls;

/// <summary>A money entry field: numeric keypad, thousands separators typed in place.
/// The parse rule stays in Landedex.Core.ClientCharges.ParseAmount; this is only the field.</summary>
public sealed class AmountBox : TextBox
{
    private bool formatting;

    public AmountBox()
    {
        InputScope = new InputScope
        {
            Names = { new InputScopeName(InputScopeNameValue.Number) },
        };
        TextChanged += (_, _) =>
        {
            // Setting Text below raises TextChanged again; the flag stops that nested call from
            // reformatting a second time.
            if (formatting) return;
            formatting = true;
            // Text ParseAmount rejects is cleared, so a stray character empties the field. 1234567
            // becomes "1,234,567" whatever the user's culture.
            var formatted = ClientCharges.ParseAmount(Text)?.ToString("N0", CultureInfo.InvariantCulture) ?? "";
            if (formatted != Text)
            {
                Text = formatted;
                // Rewriting Text moves the caret, so it is put back at the end, which suits typing
                // from the right.
                SelectionStart = Text.Length;
            }
            formatting = false;
        };
    }

    /// <summary>The field's amount, or null when ParseAmount does not accept the text.</summary>
    public long? Amount
    {
        get => ClientCharges.ParseAmount(Text);
        set => Text = value?.ToString("N0", CultureInfo.InvariantCulture) ?? "";
    }
}
