/*
 * Runs a global search for the text passed on navigation and lists the API hits grouped by
 * section, followed by matching app pages. The layout, with an indeterminate progress bar, is
 * shown before the search is awaited, and the combined list is assigned in one step afterwards. A
 * failed search opens the error banner, but page matches and the empty-state line are still
 * listed.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Linq;

namespace BeltaTor.Views;

public sealed partial class GlobalSearchPage : Page
{
    public GlobalSearchPage() => InitializeComponent();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // A missing or non-string parameter searches for the empty string.
        var q = e.Parameter as string ?? "";
        var list = new ListView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
        AutomationProperties.SetAutomationId(list, "SearchResults");
        // Only items with a non-null Tag open anything; the empty-state TextBlock has none, so
        // clicking it does nothing.
        list.ItemClick += (_, a) => { if (a.ClickedItem is FrameworkElement fe && fe.Tag != null) BeltaTor.Controls.SearchResults.Open(fe.Tag); };
        var busy = new ProgressBar { IsIndeterminate = true };
        var problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(new TextBlock
        {
            Text = "Search Results for “" + q + "”",
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        });
        var statusRow = new StackPanel { Children = { busy, problem } };
        Microsoft.UI.Xaml.Controls.Grid.SetRow(statusRow, 1);
        root.Children.Add(statusRow);
        Microsoft.UI.Xaml.Controls.Grid.SetRow(list, 2);
        root.Children.Add(list);
        Content = root;

        var items = new List<object>();
        try
        {
            // GroupBy keeps the sections in the order they first appear in the results, with each
            // header followed by its rows.
            foreach (var g in (await GlobalSearch.GlobalSearchAsync(App.Api, q, 25)).GroupBy(h => h.Section))
            {
                items.Add(BeltaTor.Controls.SearchResults.Header($"{g.Key} ({g.Count()})"));
                items.AddRange(g.Select(BeltaTor.Controls.SearchResults.Row));
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
            problem.IsOpen = true;
        }
        // Page matches do not depend on the search call, so they are added even after it failed.
        var pages = BeltaTor.Controls.SearchResults.MatchPages(q, 20);
        if (pages.Count > 0)
        {
            items.Add(BeltaTor.Controls.SearchResults.Header($"Pages ({pages.Count})"));
            items.AddRange(pages.Select(BeltaTor.Controls.SearchResults.PageRow));
        }
        // Shown only when both sources give nothing, which after a failure can appear next to the
        // banner.
        if (items.Count == 0)
            items.Add(new TextBlock { Text = "Nothing matches. Check the spelling, or search by number, ID or phone.", Opacity = 0.7 });
        list.ItemsSource = items;
        // The progress bar hides in every outcome, since failures are caught above.
        busy.Visibility = Visibility.Collapsed;
    }
}
