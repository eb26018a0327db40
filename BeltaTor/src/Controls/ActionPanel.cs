/*
 * Builds an "Actions" drop-down button whose flyout lists a record's actions in two roughly
 * balanced columns under group headings, with a search box that filters them. Create asks
 * RecordActions.Group to group the entry labels once. The inner Render closure then rebuilds both
 * columns from RecordActions.Filter each time the search text changes. Each time the flyout opens,
 * the search box is cleared, which re-renders the full list when it held text. Item turns one
 * placed action into a button with an icon badge and danger styling taken from its spec, and its
 * click runs the matching entry's delegate.
 */
using Landedex.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace BeltaTor.Controls;

/// <summary>The record's actions as one searchable two-column surface, not a long flat menu.
/// Grouping and filtering come from Landedex.Core.RecordActions; what the button runs and
/// shows stays here.</summary>
public static class ActionPanel
{
    /// <summary>
    /// Label is also the key that ties a grouped action back to its entry. AutomationId is applied
    /// to the button only when it is non-null.
    /// </summary>
    public sealed record Entry(string Label, Func<Task> Run, string? AutomationId = null);

    private static readonly SolidColorBrush Danger =
        new(Color.FromArgb(255, 180, 35, 24));
    private static readonly SolidColorBrush DangerTint =
        new(Color.FromArgb(255, 254, 243, 242));

    /// <summary>
    /// Maps a spec's Icon name to a glyph in the Segoe icon fonts set in Item. Several names share
    /// one glyph, and Item shows the "ellipsis" glyph for any name missing from this map.
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new()
    {
        ["check-circle"] = "\uE73E", ["pen"] = "\uE70F", ["edit"] = "\uE70F", ["user-tie"] = "\uE77B",
        ["undo"] = "\uE7A7", ["redo"] = "\uE7A6", ["ban"] = "\uE711", ["times-circle"] = "\uE711",
        ["sign-out-alt"] = "\uE7E8", ["trash"] = "\uE74D", ["hand-holding-usd"] = "\uE8C7",
        ["coins"] = "\uE8C7", ["money-bill"] = "\uE8C7", ["money-check"] = "\uE8C7",
        ["donate"] = "\uE8C7", ["receipt"] = "\uE8C7", ["handshake"] = "\uE8C7", ["chart-line"] = "\uE9D2",
        ["mobile-screen-button"] = "\uE8EA", ["exchange"] = "\uE8AB", ["university"] = "\uE825",
        ["piggy-bank"] = "\uE825", ["users"] = "\uE716", ["user-plus"] = "\uE8FA", ["shield-alt"] = "\uEA18",
        ["plus-circle"] = "\uE710", ["minus-circle"] = "\uE738", ["pause"] = "\uE769", ["play"] = "\uE768",
        ["calendar-alt"] = "\uE787", ["calendar-check"] = "\uE787", ["clock"] = "\uE823", ["calculator"] = "\uE8EF",
        ["lock"] = "\uE72E", ["lock-open"] = "\uE785", ["heart-broken"] = "\uE7BA",
        ["exclamation-triangle"] = "\uE7BA", ["stop"] = "\uE71A", ["tag"] = "\uE8EC",
        ["arrow-down"] = "\uE74B", ["arrow-up"] = "\uE74A", ["file-export"] = "\uEDE1",
        ["file-signature"] = "\uE8A5", ["file-pdf"] = "\uE8A5", ["sync"] = "\uE895", ["list"] = "\uEA37",
        ["ellipsis"] = "\uE712",
    };

    public static DropDownButton Create(string title, IReadOnlyList<Entry> entries,
        IReadOnlyDictionary<string, ActionSpec> catalog, IReadOnlyList<string> order,
        string fallback, string automationId)
    {
        // Entries that share a label collapse to the first one, so ToDictionary cannot throw on
        // duplicate keys, and every lookup by that label gets the first entry's Run and
        // AutomationId.
        var byLabel = entries.GroupBy(e => e.Label).ToDictionary(g => g.Key, g => g.First());
        // Grouping happens only here, so later renders just filter this result. Changing the
        // entries after Create does not change the panel.
        var groups = RecordActions.Group(entries.Select(e => e.Label), catalog, order, fallback);

        var flyout = new Flyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        flyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
        {
            Setters =
            {
                new Setter(FrameworkElement.MaxWidthProperty, 720.0),
                new Setter(FrameworkElement.MaxHeightProperty, 680.0),
                new Setter(Control.PaddingProperty, new Thickness(16)),
                new Setter(Control.CornerRadiusProperty, new CornerRadius(16)),
            },
        };

        var columns = new Grid { ColumnSpacing = 24 };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());

        var search = new TextBox { PlaceholderText = "Find an Action", Width = 260 };
        AutomationProperties.SetName(search, "Find an Action");
        // Render is a local function, so it can be wired here before its body appears. Each
        // keystroke rebuilds every child of the grid.
        search.TextChanged += (_, _) => Render();

        void Render()
        {
            // Clearing first makes each render replace both columns rather than append to the
            // previous ones.
            columns.Children.Clear();
            var filtered = RecordActions.Filter(groups, search.Text);
            var leftCol = new StackPanel { Spacing = 2 };
            var rightCol = new StackPanel { Spacing = 2 };
            int left = 0, right = 0;
            foreach (var (group, actions) in filtered)
            {
                // A group costs its action count plus one for its heading and goes to the lighter
                // column, with ties going left. Example: groups of 3, 2 and 1 actions give left=4,
                // then right=3, then right=5, because 4 > 3.
                var col = left <= right ? leftCol : rightCol;
                if (col == leftCol) left += actions.Count + 1; else right += actions.Count + 1;

                col.Children.Add(new TextBlock
                {
                    Text = group.ToUpperInvariant(),
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    CharacterSpacing = 40,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    Margin = new Thickness(8, 10, 0, 4),
                });
                foreach (var action in actions)
                    col.Children.Add(Item(action, byLabel[action.Label], flyout));
            }
            // When nothing matches, the message goes into the left column, and the right column is
            // still added empty.
            if (filtered.Count == 0)
                leftCol.Children.Add(new TextBlock
                {
                    Text = "No action matches your search.",
                    Margin = new Thickness(8, 16, 0, 16),
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                });
            // Both columns are added on every render, so the grid always keeps its two equal
            // star-width columns.
            Grid.SetColumn(rightCol, 1);
            columns.Children.Add(leftCol);
            columns.Children.Add(rightCol);
        }
        // The first render fills the panel before any text is typed.
        Render();

        // The search box leads the panel; it's cleared and focused each time the panel opens.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        // The Auto column sizes to the search box's fixed 260 width on the right, and the title
        // takes the remaining star width.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(search, 1);
        header.Children.Add(search);

        var panel = new StackPanel { Width = 620 };
        panel.Children.Add(header);
        panel.Children.Add(new Microsoft.UI.Xaml.Controls.Border
        {
            Height = 1,
            Background = (Brush)Application.Current.Resources["CardLineBrush"],
            Margin = new Thickness(0, 0, 0, 4),
        });
        // Capping the list at 520 lets long action lists scroll inside the panel while the header
        // and divider stay visible.
        panel.Children.Add(new ScrollViewer
        {
            Content = columns,
            MaxHeight = 520,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        flyout.Content = panel;
        // Setting the text to empty fires TextChanged only if text was present, which restores the
        // unfiltered list. Programmatic focus lets typing go straight into the filter.
        flyout.Opened += (_, _) => { search.Text = ""; search.Focus(FocusState.Programmatic); };

        var button = new DropDownButton { Content = "Actions", Flyout = flyout };
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    private static Microsoft.UI.Xaml.Controls.Button Item(
        PlacedAction action, Entry entry, Flyout flyout)
    {
        // Any icon name not in the map, including one that differs only in case, gets the ellipsis
        // glyph.
        var glyph = Glyphs.TryGetValue(action.Spec.Icon, out var found) ? found : Glyphs["ellipsis"];
        var badge = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            Background = action.Spec.Danger
                ? DangerTint
                : (Brush)Application.Current.Resources["BrandTintBrush"],
            Child = new FontIcon
            {
                Glyph = glyph,
                FontSize = 14,
                FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
                Foreground = action.Spec.Danger
                    ? Danger
                    : (Brush)Application.Current.Resources["BrandBrush"],
            },
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        content.Children.Add(badge);
        content.Children.Add(new TextBlock
        {
            Text = action.Label,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeights.Medium,
            Foreground = action.Spec.Danger
                ? Danger
                : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"],
        });

        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(10),
        };
        // The label becomes the accessible name, because the button's content is a panel rather
        // than a plain string.
        AutomationProperties.SetName(button, action.Label);
        if (entry.AutomationId is not null) AutomationProperties.SetAutomationId(button, entry.AutomationId);
        // The flyout is hidden before Run is awaited, so the panel closes at once even when the
        // action takes a long time.
        button.Click += async (_, _) => { flyout.Hide(); await entry.Run(); };
        return button;
    }
}
