/*
 * Builds the settings screen in code, with a title, a fixed English language box and a theme
 * picker. The theme picker reads the saved theme from DisplaySettings to choose its starting entry
 * and writes the chosen theme back whenever the user changes the selection.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Language and theme configuration.</summary>
public sealed partial class SettingsPage : Page
{
    public SettingsPage()
    {
        InitializeComponent();
        // Replaces whatever InitializeComponent loaded with a layout built in code. The language
        // box offers only one entry and is disabled, so it cannot be changed.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                MaxWidth = 720,
                HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new TextBlock { Text = "Settings", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    new TextBlock { Text = "Main Configuration", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
                    new ComboBox
                    {
                        Header = "Default Language", ItemsSource = new[] { "English" },
                        SelectedIndex = 0, Width = 320, IsEnabled = false,
                    },
                    new TextBlock { Text = "Theme and Font", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
                    Theme(),
                },
            },
        };
    }

    /// <summary>The theme choice.</summary>
    static ComboBox Theme()
    {
        ComboBox theme = new()
        {
            Header = "Theme",
            ItemsSource = DisplaySettings.Themes.Select(t => t.Name).ToList(),
            Width = 320,
        };
        AutomationProperties.SetAutomationId(theme, "SettingsTheme");
        // FindIndex gives -1 when the saved hex matches no theme, and Math.Max turns that into the
        // first theme. The handler is attached only afterwards, so this starting selection never
        // writes the theme back.
        theme.SelectedIndex = Math.Max(DisplaySettings.Themes.ToList().FindIndex(t => t.Hex == DisplaySettings.Theme), 0);
        theme.SelectionChanged += (_, _) =>
        {
            // Index -1 means nothing is selected. Any other index points into Themes, because the
            // items were built from that list in the same order.
            if (theme.SelectedIndex >= 0) DisplaySettings.Theme = DisplaySettings.Themes[theme.SelectedIndex].Hex;
        };
        return theme;
    }
}
