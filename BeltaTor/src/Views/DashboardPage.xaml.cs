/*
 * Shows a dashboard page whose controls are built in code, then filled from a single server call
 * each time the page loads or the period or office selection changes. Load reads the two
 * selections, fetches the view, fills the office list once, and rebuilds every section's tiles
 * from scratch. A shared loading flag keeps calls from overlapping. Tile turns one metric into a
 * card, using label keywords to pick its badge glyph and its risk colouring.
 */
using System.Net.Http;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace BeltaTor.Views;

/// <summary>The dashboard. A period and an office, then every section the server
/// publishes, each under its own caption.</summary>
public sealed partial class DashboardPage : Page
{
    private readonly ComboBox period;
    private readonly ComboBox office;
    private readonly TextBlock range;
    /// <summary>
    /// Holds alternating caption and tile-grid children; each load clears and refills it.
    /// </summary>
    private readonly StackPanel sections;
    private readonly InfoBar problem;
    private readonly ProgressBar busy;
    /// <summary>
    /// True while Load is running; selection changes that arrive meanwhile are dropped, not queued.
    /// </summary>
    private bool loading;

    public DashboardPage()
    {
        // Controls are built before InitializeComponent and populated after it.
        period = new ComboBox { Header = "Period", Width = 200 };
        office = new ComboBox { Header = "Office", Width = 260, DisplayMemberPath = "Name" };
        range = new TextBlock { Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6) };
        sections = new StackPanel { Spacing = 20 };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        busy = new ProgressBar { IsIndeterminate = true };

        InitializeComponent();
        AutomationProperties.SetAutomationId(period, "DashboardPeriod");
        AutomationProperties.SetAutomationId(range, "DashboardRange");

        period.ItemsSource = DashboardApi.Periods.Select(p => p.Label).ToList();
        // Selects the third period before the handlers below are attached, so this first selection
        // does not start a load; the Loaded handler does that instead.
        period.SelectedIndex = 2;
        period.SelectionChanged += async (_, _) => await Load();
        office.SelectionChanged += async (_, _) => await Load();

        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children = { period, office, range },
        };
        var stack = new StackPanel
        {
            Spacing = 16,
            Padding = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "Dashboard", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                bar, problem, busy, sections,
            },
        };
        Content = new ScrollViewer { Content = stack };
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // Skips a call while another is in progress, so a result is never built from two
        // overlapping fetches. Should filling the office list below raise SelectionChanged, this
        // guard drops it too.
        if (loading) return;
        loading = true;
        busy.Visibility = Visibility.Visible;
        problem.IsOpen = false;
        try
        {
            // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into the first
            // period.
            var p = DashboardApi.Periods[Math.Max(0, period.SelectedIndex)];
            // The office is null until the list exists, so the first request has no office. The
            // synthetic "All Offices" entry sends its Id of -1.
            var picked = office.SelectedItem as Option;
            var view = await DashboardApi.DashboardAsync(App.Api, p.Id, picked?.Id);

            // The office list is built only once, on the first response that reports more than one
            // office. It is prefixed with the synthetic entry, so three offices give four choices.
            // Later responses never replace it.
            if (office.ItemsSource == null && view.Offices.Count > 1)
            {
                office.ItemsSource = new[] { new Option(-1, "All Offices") }.Concat(view.Offices).ToList();
            }
            office.Visibility = view.Offices.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            range.Text = $"{view.FromDate} to {view.ToDate}";

            // Old sections are removed only after the fetch succeeds, so on an error the previous
            // tiles stay on screen under the error bar.
            sections.Children.Clear();
            foreach (var section in view.Sections)
            {
                sections.Children.Add(new TextBlock
                {
                    Text = section.Title,
                    Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                });
                var grid = new VariableSizedWrapGrid
                {
                    Orientation = Orientation.Horizontal,
                    ItemWidth = 300,
                    ItemHeight = 172,
                };
                // Populating a grid that is already on screen runs tiles up to the
                // width it had earlier, or to nothing. Build first, attach once done.
                foreach (var tile in section.Tiles) grid.Children.Add(Tile(tile));
                sections.Children.Add(grid);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // An ApiException shows its own message; network and timeout failures get a fixed
            // text.
            problem.Message = ex is ApiException a ? a.Message : "Landedex could not be reached. Check your connection and try again.";
            problem.IsOpen = true;
        }
        finally
        {
            busy.Visibility = Visibility.Collapsed;
            loading = false;
        }
    }

    /// <summary>One tile: a caption, a soft badge carrying a glyph, a large number,
    /// and the movement beneath it.</summary>
    private static Border Tile(DashboardTile t)
    {
        var red = Microsoft.UI.ColorHelper.FromArgb(255, 180, 35, 24);
        // Risk is decided by case-sensitive label keywords, so "Overdue Loans" counts but "overdue
        // loans" does not.
        var risk = t.Label.Contains("Risk") || t.Label.Contains("Overdue");

        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        head.Children.Add(new TextBlock
        {
            Text = t.Label,
            Foreground = Res("MutedTextBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Top,
        });

        // The badge carrying the metric's own glyph: a soft tint with the icon on top of it.
        var badge = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(10),
            Background = risk
                ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(26, 180, 35, 24))
                : Res("BrandTintBrush"),
            Child = new FontIcon
            {
                Glyph = Glyph(t.Label),
                FontSize = 16,
                Foreground = risk ? new SolidColorBrush(red) : Res("BrandDeepBrush"),
            },
        };
        Grid.SetColumn(badge, 1);
        head.Children.Add(badge);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(head);
        stack.Children.Add(new TextBlock
        {
            Text = t.Value,
            FontSize = 28,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI Variable Display"),
            // A nonzero risk reads in red, anything else in the primary text colour.
            Foreground = risk && t.Value != "0" && t.Value != "0.0%" && t.Value != "0%"
                ? new SolidColorBrush(red)
                : Res("TextFillColorPrimaryBrush"),
        });

        if (t.Change != null)
        {
            // The colour follows ChangeIsGood, not the sign, so a falling figure can be shown in
            // green.
            var tone = t.ChangeIsGood ? Microsoft.UI.ColorHelper.FromArgb(255, 46, 107, 62) : red;
            // Any change not starting with a minus after trimming counts as up, including "0" and
            // "+3".
            var up = !t.Change.TrimStart().StartsWith('-');
            stack.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3, 10, 3),
                Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(26, tone.R, tone.G, tone.B)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new FontIcon { Glyph = up ? "\uE74A" : "\uE74B", FontSize = 11,
                            Foreground = new SolidColorBrush(tone) },
                        new TextBlock { Text = t.Change, FontSize = 12,
                            Foreground = new SolidColorBrush(tone) },
                    },
                },
            });
        }
        // The right and bottom margin sets the gap between cards inside the grid's fixed 300 by
        // 172 cells.
        return new Border
        {
            Padding = new Thickness(20, 18, 20, 18),
            Margin = new Thickness(0, 0, 14, 14),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = Res("CardLineBrush"),
            Background = Res("CardBrush"),
            Child = stack,
        };
    }

    /// <summary>
    /// Returns the glyph of the first rule the label matches, checked top to bottom with
    /// case-sensitive Contains. For "Pending Disbursements" the Awaiting/Pending rule wins before
    /// the Disburse rule is reached. A label matching no rule gets the final default glyph.
    /// </summary>
    private static string Glyph(string label)
    {
        if (label.Contains("Risk") || label.Contains("Overdue") || label.Contains("Arrears")) return "\uE7BA";
        if (label.Contains("Awaiting") || label.Contains("Pending")) return "\uE823";
        if (label.Contains("Disburse")) return "\uE724";
        if (label.Contains("Provision")) return "\uEA18";
        if (label.Contains("Borrower") || label.Contains("Customer")
            || label.Contains("Member") || label.Contains("Client")) return "\uE716";
        if (label.Contains("Saving") || label.Contains("Deposit") || label.Contains("Share")) return "\uE8C7";
        // A label holding the currency code gets the same glyph as the savings rule above.
        if (label.Contains("UGX")) return "\uE8C7";
        return "\uE9D2";
    }

    /// <summary>
    /// Looks up an application-wide resource by key and casts it to Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
