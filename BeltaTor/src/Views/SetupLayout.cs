/*
 * Holds helpers shared by the setup forms. They cover a session permission check, a three-row
 * layout (title, then a problem InfoBar, then a body that fills the remaining height), showing an
 * error message in an InfoBar and opening it, and filtering out blank fields for display.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using UI = Microsoft.UI.Xaml.Controls.InfoBar;

namespace BeltaTor.Views;

internal static class SetupLayout
{
    public static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    // ---- layout pieces shared by the setup forms ----
    public static Grid Wrap(string title, UI problem, FrameworkElement body)
    {
        // The first two rows size to their content and the third takes all the remaining space, so
        // the body scrolls or stretches below the bar.
        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12, RowDefinitions =
        {
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = GridLength.Auto },
            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
        }};
        root.Children.Add(new TextBlock { Text = title,
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        Grid.SetRow(problem, 1);
        root.Children.Add(problem);
        Grid.SetRow(body, 2);
        root.Children.Add(body);
        return root;
    }

    public static void Show(UI bar, Exception ex)
    {
        // Only ApiException messages are shown as they are. Any other exception gets the generic
        // connection text.
        bar.Message = ex is ApiException
            ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        bar.IsOpen = true;
    }

    /// <summary>
    /// A pair like ("Office", "  ") is dropped, while ("Office", "Main") is kept in its original
    /// order.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Fields(
        params (string, string)[] f) =>
        f.Where(x => !string.IsNullOrWhiteSpace(x.Item2))
         .Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList();
}
