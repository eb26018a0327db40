/*
 * Builds a fund-mapping search form in code, loads office and product choices from the API, and
 * shows the matching loan groups as rows. OnNavigatedTo fills the lists, wires the handlers,
 * assembles the layout and then awaits the template. Toggle shows or hides the condition inputs
 * whenever a checkbox or condition changes. Search reads every control into a FundMappingQuery,
 * validates it locally, then requests rows and renders each one with Line. Line is also used for
 * the header, so header and rows share the same column widths.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BeltaTor.Views;

/// <summary>
/// Loans whose outstanding amount meets a condition, grouped by office
/// and product, over statuses and dates.
/// </summary>
public sealed partial class FundMappingPage : Page
{
    /// <summary>
    /// Shared by template loading and searching to show errors. Search closes it first, so an old
    /// message never lingers after a new attempt.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Items are plain status names. Search maps each selected name back to its code by looking it
    /// up in FundMappingApi.Statuses.
    /// </summary>
    private readonly ListView statuses = new()
    {
        SelectionMode = ListViewSelectionMode.Multiple, Header = "Loan Status", MaxHeight = 200
    };
    /// <summary>
    /// Items are Option objects shown by Name. Search sends their Id values.
    /// </summary>
    private readonly ListView products = new()
    {
        SelectionMode = ListViewSelectionMode.Multiple, Header = "Loan Products", DisplayMemberPath = "Name",
        MaxHeight = 200
    };
    private readonly ListView offices = new()
    {
        SelectionMode = ListViewSelectionMode.Multiple, Header = "Offices", DisplayMemberPath = "Name",
        MaxHeight = 200
    };
    private readonly ComboBox dateOption = new() { Header = "Date", HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// The defaults are taken when the page is constructed, so the range starts as the month up to
    /// that moment.
    /// </summary>
    private readonly CalendarDatePicker from = new()
    { Header = "From Date", Date = DateTimeOffset.Now.AddMonths(-1), HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CalendarDatePicker to = new()
    { Header = "To Date", Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly CheckBox byPercentage = new() { Content = "Outstanding Amount Percentage", IsChecked = true };
    /// <summary>
    /// Toggle compares the selected item with the literal "between" to choose between one value box
    /// and a min/max pair.
    /// </summary>
    private readonly ComboBox percentageCondition = new()
    { Header = "Condition", ItemsSource = FundMappingApi.Conditions, SelectedIndex = 0 };
    private readonly NumberBox percentage = new() { Header = "Percentage" };
    private readonly NumberBox minPercentage = new() { Header = "Minimum Percentage" };
    private readonly NumberBox maxPercentage = new() { Header = "Maximum Percentage" };
    private readonly CheckBox byAmount = new() { Content = "Outstanding Amount", IsChecked = true };
    private readonly ComboBox amountCondition = new()
    { Header = "Condition", ItemsSource = FundMappingApi.Conditions, SelectedIndex = 0 };
    /// <summary>
    /// Search passes the Amount of these boxes straight into the query, without the NaN check used
    /// for the number boxes.
    /// </summary>
    private readonly AmountBox amount = new() { Header = "Amount (UGX)" };
    private readonly AmountBox minAmount = new() { Header = "Minimum Amount (UGX)" };
    private readonly AmountBox maxAmount = new() { Header = "Maximum Amount (UGX)" };
    private readonly ListView results = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly TextBlock summary = new() { Opacity = 0.75 };

    public FundMappingPage() => InitializeComponent();

    /// <summary>
    /// Builds the whole page and then loads office and product data. The layout is in place before
    /// the await, so a failed load still leaves a usable form with the error shown.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // These lists come from static data, not the API, so they are filled even when the
        // template request fails.
        statuses.ItemsSource = FundMappingApi.Statuses.Select(s => s.Name).ToList();
        dateOption.ItemsSource = FundMappingApi.DateOptions.Select(d => d.Name).ToList();
        // Starts with an option selected. Search still clamps an index of -1 to 0 as a fallback.
        dateOption.SelectedIndex = 0;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(results,
            "FundMappingResults");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(byPercentage,
            "FundMappingByPercentage");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(byAmount,
            "FundMappingByAmount");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(summary,
            "FundMappingSummary");
        // Any change that affects which inputs apply runs Toggle again.
        percentageCondition.SelectionChanged += (_, _) => Toggle();
        amountCondition.SelectionChanged += (_, _) => Toggle();
        byPercentage.Click += (_, _) => Toggle();
        byAmount.Click += (_, _) => Toggle();

        var search = new Button
        {
            Content = "Search", Style = (Style)Application.Current.Resources["AccentButtonStyle"]
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(search, "FundMappingSearch");
        search.Click += async (_, _) => await Search();

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14, Padding = new Thickness(24), MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Left,
                Children =
                {
                    new TextBlock { Text = "Fund Mapping", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    problem,
                    Columns(statuses, products, offices),
                    Columns(dateOption, from, to),
                    byPercentage, Columns(percentageCondition, percentage, minPercentage, maxPercentage),
                    byAmount, Columns(amountCondition, amount, minAmount, maxAmount),
                    search, summary, Header(), results
                }
            }
        };
        // Makes the first visibility match the defaults: both boxes checked with the first
        // condition, so only the single-value inputs show unless that condition is "between".
        Toggle();
        try
        {
            // On success, the second status and all products and offices are preselected. On
            // failure, both lists stay empty.
            var (Offices, Products) = await FundMappingApi.FundMappingTemplateAsync(App.Api);
            offices.ItemsSource = Offices;
            products.ItemsSource = Products;
            statuses.SelectedIndex = 1;
            products.SelectAll();
            offices.SelectAll();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Only API, HTTP and cancellation failures are shown in the bar. Any other exception
            // is not caught here.
            FormLayout.Show(problem, ex);
        }
    }

    private void Toggle()
    {
        // Example: percentage checked with "between" shows the condition box and the min/max boxes
        // and hides the single box. Unchecked hides all four, including the condition.
        var between = percentageCondition.SelectedItem as string == "between";
        percentageCondition.Visibility = byPercentage.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        percentage.Visibility = byPercentage.IsChecked == true && !between
            ? Visibility.Visible : Visibility.Collapsed;
        minPercentage.Visibility = maxPercentage.Visibility = byPercentage.IsChecked == true && between
            ? Visibility.Visible : Visibility.Collapsed;
        var amountBetween = amountCondition.SelectedItem as string == "between";
        amountCondition.Visibility = byAmount.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        amount.Visibility = byAmount.IsChecked == true && !amountBetween
            ? Visibility.Visible : Visibility.Collapsed;
        minAmount.Visibility = maxAmount.Visibility = byAmount.IsChecked == true && amountBetween
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Makes one row of cells in proportional star columns. cells may hold at most five entries,
    /// one for each width in bands.
    /// </summary>
    private static Grid Line(string[] cells, bool bold)
    {
        var line = new Grid
        {
            ColumnSpacing = 12, Padding = new Thickness(12, 4, 12, 4)
        };
        // Proportional columns so the header and the rows line up.
        double[] bands = [2, 2, 0.8, 1.2, 1];
        for (var i = 0; i < cells.Length; i++)
        {
            line.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(bands[i], GridUnitType.Star)
            });
            var cell = new TextBlock
            {
                Text = cells[i], FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = i >= 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };
            Grid.SetColumn(cell, i);
            line.Children.Add(cell);
        }
        return line;
    }

    private static Grid Header() => Line(["Office", "Product", "Count", "Outstanding (UGX)", "Percentage"], true);

    /// <summary>
    /// An empty reading (NaN) becomes null. Any other value is cast to decimal.
    /// </summary>
    private static decimal? Num(NumberBox box) => double.IsNaN(Numbers.Read(box)) ? null : (decimal)Numbers.Read(box);

    /// <summary>
    /// Validates before any request. An invalid query shows every message together and sends
    /// nothing.
    /// </summary>
    private async System.Threading.Tasks.Task Search()
    {
        problem.IsOpen = false;
        // Inputs hidden by Toggle are still read and sent. Validate and the API decide what
        // applies. A cleared date falls back to today, and a missing condition falls back to
        // "between".
        var query = new FundMappingQuery
        {
            Statuses = statuses.SelectedItems.Cast<string>().Select(
                l => FundMappingApi.Statuses.First(s => s.Name == l).Code).ToList(),
            Products = products.SelectedItems.Cast<Option>().Select(o => o.Id).ToList(),
            Offices = offices.SelectedItems.Cast<Option>().Select(o => o.Id).ToList(),
            DateOption = FundMappingApi.DateOptions[Math.Max(0, dateOption.SelectedIndex)].Code,
            From = from.Date?.Date ?? DateTime.Today, To = to.Date?.Date ?? DateTime.Today,
            ByPercentage = byPercentage.IsChecked == true,
            PercentageCondition = percentageCondition.SelectedItem as string ?? "between",
            Percentage = Num(percentage), MinPercentage = Num(minPercentage),
            MaxPercentage = Num(maxPercentage), ByAmount = byAmount.IsChecked == true,
            AmountCondition = amountCondition.SelectedItem as string ?? "between",
            Amount = amount.Amount, MinAmount = minAmount.Amount, MaxAmount = maxAmount.Amount
        };
        // The messages are joined with spaces into the error bar, and the method returns early.
        var problems = FundMappingApi.Validate(query);
        if (problems.Count > 0) { FormLayout.Show(problem, string.Join(" ", problems)); return; }
        try
        {
            var rows = await FundMappingApi.FundMappingAsync(App.Api, query);
            // Each row becomes a non-bold Line in the header's column layout. Count is formatted
            // N0, so 12345 shows as 12,345 under an English culture.
            results.ItemsSource = rows.Select(r => Line(
                [r.Office, r.Product, r.Count.ToString("N0"), r.Outstanding, r.Percentage], false)).ToList();
            // Example: three groups with counts 10, 5 and 2 give "17 loans in 3 office and product
            // groups".
            summary.Text = rows.Count == 0 ? "No loans meet these conditions."
                : $"{rows.Sum(r => r.Count):N0} loans in {rows.Count} office and product groups";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>
    /// Places the items side by side in equal star columns and forces each one to stretch. An
    /// element can have only one parent, so each control may be passed to this method once.
    /// </summary>
    internal static Grid Columns(params FrameworkElement[] items)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        for (var i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            items[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(items[i], i);
            grid.Children.Add(items[i]);
        }
        return grid;
    }
}
