/*
 * Builds a teller's cashier transaction view entirely in code: a header with cashier and currency
 * pickers, a summary strip below them, and a frame underneath that holds the search results.
 * Navigation supplies the teller id, and the pickers are filled from the API. Any change of either
 * picker calls Show, which runs the search for that cashier and currency and reloads the summary
 * totals into the strip.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// A teller's cashier transactions: the search results for the chosen cashier and currency,
/// with that cashier's summary totals.
/// </summary>
public sealed partial class CashierTransactionsPage : Page
{
    /// <summary>
    /// Error bar used for load failures in both OnNavigatedTo and Show; Show closes it before each
    /// new search.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly ComboBox cashier = new() { Header = "Cashier", DisplayMemberPath = "Name", Width = 260 };
    private readonly ComboBox currency = new() { Header = "Currency", Width = 140 };
    private readonly VariableSizedWrapGrid summary = new() { Orientation = Orientation.Horizontal, ItemWidth = 220, ItemHeight = 52 };
    /// <summary>
    /// A nested frame, so the search page appears inside this page below the header instead of
    /// replacing it.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Frame results = new();
    /// <summary>
    /// Set from the navigation parameter and reused by Show for the summary request.
    /// </summary>
    private long tellerId;

    public CashierTransactionsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The parameter must be a boxed long; any other type throws here, before the page content
        // is built.
        tellerId = (long)e.Parameter;
        AutomationProperties.SetAutomationId(summary, "CashierSummary");
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        var header = new StackPanel
        {
            Spacing = 12,
            Padding = new Thickness(24, 24, 24, 0),
            Children =
            {
                back,
                new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Cashier Transactions", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                problem,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { cashier, currency } },
                summary,
            },
        };
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 sizes to the header, and row 1 takes the remaining height for the results frame.
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        page.Children.Add(header);
        page.Children.Add(results);
        Grid.SetRow(results, 1);
        Content = page;
        try
        {
            var cashiers = await CashiersApi.CashiersAsync(App.Api, tellerId);
            cashier.ItemsSource = cashiers.Select(c => new Option(c.Id, c.Title)).ToList();
            currency.ItemsSource = await AccountingApi.CurrenciesAsync(App.Api);
            // The handlers are attached only after this preset, so choosing the currency does not
            // start a search while no cashier is selected.
            currency.SelectedIndex = 0;
            cashier.SelectionChanged += async (_, _) => await Show();
            currency.SelectionChanged += async (_, _) => await Show();
            // Selecting the first cashier fires the handler attached just above, which gives one
            // initial search; with no cashiers no search runs and the message explains why.
            if (cashiers.Count > 0) cashier.SelectedIndex = 0;
            else FormLayout.Show(problem, "This teller has no cashiers yet.");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    private async Task Show()
    {
        // Both pickers must hold a choice of the expected type, so a change that leaves either
        // empty does nothing.
        if (cashier.SelectedItem is not Option who || currency.SelectedItem is not string alphabeticCode) return;
        problem.IsOpen = false;
        // The search opens before the summary request, so results still appear if loading the
        // totals fails.
        results.Navigate(typeof(SearchPage), ReportSearch.CashierTransactions(who.Id, alphabeticCode));
        try
        {
            // Cleared first, so a failed request leaves an empty strip instead of the previous
            // cashier's totals.
            summary.Children.Clear();
            // Each label and value pair becomes a tile with a small faded caption above a bold
            // value.
            foreach (var (label, value) in await CashiersApi.CashierSummaryAsync(App.Api, tellerId, who.Id, alphabeticCode))
                summary.Children.Add(new StackPanel { Children = { new Microsoft.UI.Xaml.Controls.TextBlock { Text = label, Opacity = 0.7, FontSize = 12 }, new Microsoft.UI.Xaml.Controls.TextBlock { Text = value, FontWeight = FontWeights.SemiBold } } });
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }
}
