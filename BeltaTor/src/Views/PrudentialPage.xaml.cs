/*
 * Builds a prudential-indicators page entirely in code. A tab strip's first tab holds an error
 * bar, an as-on date picker and a wrap grid of coloured tiles, and its other tabs host report
 * pages in their own frames. OnNavigatedTo wires the date picker, assembles the tabs and runs the
 * first load. Load fetches indicators for the picked date and rebuilds the tiles through Tile. The
 * shared loadVersion counter lets only the newest load change the tiles or the error bar.
 */
using Landedex.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace BeltaTor.Views;

public sealed partial class PrudentialPage : Page
{
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// The picker starts on today, and MaxDate keeps later dates from being picked.
    /// </summary>
    readonly CalendarDatePicker asOn = new() { Header = "As On", Date = DateTimeOffset.Now, MaxDate = DateTimeOffset.Now };
    /// <summary>
    /// Each Load call increments this counter, and a load whose captured number no longer matches
    /// has been overtaken by a newer one.
    /// </summary>
    int loadVersion;

    readonly VariableSizedWrapGrid tiles = new()
    {
        Orientation        = Orientation.Horizontal,
        ItemWidth          = 260,
        ItemHeight         = 170,
    };

    public PrudentialPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(tiles, "PrudentialTiles");
        // Every date change reloads the tiles; a slow earlier load that finishes after a later
        // one is discarded.
        asOn.DateChanged += async (_, _) => await Load();

        var indicators = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new(24),
                Children = { problem, asOn, tiles },
            },
        };

        // Each tab factory runs only when its tab is first shown; the indicator panel already
        // exists, so its lambda just returns it.
        Content = new TabsHost(
        [
            ("Indicators",   () => indicators),
            ("Return",       () => Report("SACCO Prudential Return")),
            ("Provisioning", () => Report("Provisioning Net of Pledged Savings")),
        ]).Root;
        await Load();
    }

    /// <summary>
    /// Each report tab gets its own Frame, navigated to ReportsPage with the report name as the
    /// parameter, so the reports keep separate navigation.
    /// </summary>
    static Frame Report(string name)
    {
        var f = new Frame();
        f.Navigate(typeof(ReportsPage), name);
        return f;
    }

    async System.Threading.Tasks.Task Load()
    {
        problem.IsOpen = false;
        // For example, two quick date changes give versions 1 and 2; if version 1 finishes last, 1
        // != 2 and its result is dropped.
        var version = ++loadVersion;
        try
        {
            // A cleared date falls back to today.
            var items = await PrudentialApi.PrudentialIndicatorsAsync(App.Api, asOn.Date?.Date ?? DateTime.Today);
            if (version != loadVersion)
                return;
            // Clearing only after the fetch keeps the previous tiles visible while the request
            // runs.
            tiles.Children.Clear();
            foreach (var indicator in items)
                tiles.Children.Add(Tile(indicator));
            if (items.Count == 0)
                tiles.Children.Add(new TextBlock { Text = "No indicators for this date.", Opacity = 0.7 });
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Exceptions of other types propagate. A failed stale load stays silent, so it cannot
            // cover a newer result with an error.
            if (version == loadVersion)
                FormLayout.Show(problem, ex);
        }
    }

    static Border Tile(PrudentialIndicator i)
    {
        // A tone outside the three known values gets a neutral grey-green.
        var colour = i.Tone switch
        {
            "good"  => Color.FromArgb(255,  46, 125,  50),
            "bad"   => Color.FromArgb(255, 180,  35,  24),
            "watch" => Color.FromArgb(255, 178, 106,   0),
            _       => Color.FromArgb(255, 200, 210, 202),
        };

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock { Text = i.Name, FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = i.Display, FontSize = 22, FontWeight = FontWeights.SemiBold });
        // Status, limit and note lines are added only when non-empty, so tile content varies in
        // height inside the fixed grid cell.
        if (i.Status.Length > 0)
            body.Children.Add(new TextBlock { Text = i.Status, Foreground = new SolidColorBrush(colour), FontWeight = FontWeights.SemiBold });
        if (i.LimitText.Length > 0)
            body.Children.Add(new TextBlock { Text = i.LimitText, FontSize = 12, Opacity = 0.7 });
        if (i.Note.Length > 0)
            body.Children.Add(new TextBlock { Text = i.Note, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });

        // The thicker left edge carries the tone colour as a stripe.
        return new Border
        {
            Child        = body,
            Padding      = new(14),
            Margin       = new(0, 0, 12, 12),
            CornerRadius = new(8),
            BorderThickness = new(4, 1, 1, 1),
            BorderBrush = new SolidColorBrush(colour),
        };
    }

    // Several reports sit under one page instead of crowding the menu. Each
    // tab stays loaded once visited, so switching back is instant.
    sealed class TabsHost
    {
        public readonly Grid Root;
        readonly ContentControl body;
        /// <summary>
        /// Views keyed by tab name, each built at most once; two tabs with the same name would
        /// share one view.
        /// </summary>
        readonly Dictionary<string, FrameworkElement> made = [];

        public TabsHost(IReadOnlyList<(string Name, Func<FrameworkElement> Make)> tabs)
        {
            Root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
            };

            body = new ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment   = VerticalAlignment.Stretch,
            };

            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 6,
                Padding     = new(24, 24, 24, 0),
            };

            foreach (var (name, make) in tabs)
            {
                var tab = new Microsoft.UI.Xaml.Controls.Primitives.ToggleButton
                {
                    Content  = name,
                    MinWidth = 136,
                };
                AutomationProperties.SetAutomationId(tab, "PrudentialTab" + name);
                tab.Click += (_, _) => Show(bar, name, make);
                bar.Children.Add(tab);
            }

            Root.Children.Add(bar);
            Grid.SetRow(body, 1);
            Root.Children.Add(body);

            // The first tab is shown at construction, so an empty tab list fails here on tabs[0].
            Show(bar, tabs[0].Name, tabs[0].Make);
        }

        void Show(StackPanel bar, string name, Func<FrameworkElement> make)
        {
            // The checked state is reset from the name on every click, so clicking the active tab
            // leaves it checked even though the toggle flips itself.
            foreach (var tab in bar.Children.OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>())
                tab.IsChecked = (string)tab.Content == name;

            // The cached view is reused, so a tab's state survives switching away and back.
            if (!made.TryGetValue(name, out var view))
                made[name] = view = make();
            body.Content = view;
        }
    }
}
