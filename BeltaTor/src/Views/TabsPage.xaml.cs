/*
 * Shows a module as a row of pill-style toggle buttons above a Frame that hosts the selected tab's
 * page. The navigation parameter is either a TabsRef or a bare list of tabs. Clicking a button
 * checks only that button and navigates the frame to its page. The first tab shown is the one
 * whose title matches Open, or the first tab when none matches.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

// A module's outer page: a strip of tabs, each showing one inner page in a frame.
public sealed record ModuleTab(string Title, Type Page, object? Parameter = null);

// How a module is opened: every tab it has, and which one to show first.
public sealed record TabsRef(IReadOnlyList<ModuleTab> Tabs, string? Open = null);

public sealed partial class TabsPage : Page
{
    public TabsPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // A bare tab list is wrapped with no Open title, which leads to the first tab being shown.
        var target = e.Parameter as TabsRef ?? new TabsRef((IReadOnlyList<ModuleTab>)e.Parameter);
        var tabs = target.Tabs;
        var frame = new Frame();
        var bar = new BeltaTor.Controls.WrapPanel { Spacing = 8, Margin = new Thickness(24, 20, 24, 16) };
        var buttons = new List<ToggleButton>();
        foreach (var tab in tabs)
        {
            var button = new ToggleButton { Content = tab.Title, Style = (Style)Application.Current.Resources["TabPillStyle"] };
            // Spaces are stripped, so a "Data Tables" tab gets the id "TabDataTables".
            AutomationProperties.SetAutomationId(button, "Tab" + tab.Title.Replace(" ", ""));
            button.Click += (_, _) =>
            {
                // ToggleButtons toggle on their own, so every button is reset and the clicked one
                // set to true; clicking the current tab keeps it checked and navigates again.
                foreach (var other in buttons) other.IsChecked = other == button;
                frame.Navigate(tab.Page, tab.Parameter);
            };
            buttons.Add(button);
            bar.Children.Add(button);
        }
        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Child = bar,
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardLineBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
        });
        Microsoft.UI.Xaml.Controls.Grid.SetRow(frame, 1);
        body.Children.Add(frame);
        Content = body;
        var first = tabs.ToList().FindIndex(t => t.Title == target.Open);
        // FindIndex gives -1 when Open is null or matches no title, which falls back to index 0;
        // at least one tab is needed.
        first = Math.Max(0, first);
        buttons[first].IsChecked = true;
        frame.Navigate(tabs[first].Page, tabs[first].Parameter);
    }
}
