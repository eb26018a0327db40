/*
 * Shows the server's report catalogue, narrowed to the reports this user may run, and builds a
 * filter form for the chosen report from its parameter list. Load fetches the list and fills the
 * category box, and setting its first selection makes Filter draw the catalogue rows. Clicking a
 * row, or a name passed on navigation, calls Open. Open asks for the report's parameters, creates
 * one control per parameter and stores in readers a function that reads each control. Run and
 * Export both call Values, so they send whatever the form shows at click time.
 */
using System.Globalization;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

// Reports, driven by Landedex's own report definitions. The catalogue is
// searchable and grouped by category. Every report takes its filters from the
// definition, so a report added on the server appears here with nothing to add.
//
// A report named on navigation opens straight into its form.
public sealed partial class ReportsPage : Page
{
    private readonly TextBox find = new() { Header = "Find a Report", Width = 320 };
    private readonly ComboBox category = new() { Header = "Category", Width = 220 };
    private readonly ListView catalogue = new() { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None };
    private readonly StackPanel form = new() { Spacing = 12 };
    private readonly StackPanel results = new() { Spacing = 8 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly ProgressBar busy = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Maps each parameter's Variable to a function that reads its control when called; Open clears
    /// it per report, and a Variable written twice keeps the last function.
    /// </summary>
    private readonly Dictionary<string, Func<string>> readers = [];

    /// <summary>
    /// Reports this user may run, set by Load; Filter always narrows this list and never asks the
    /// server again.
    /// </summary>
    private IReadOnlyList<ReportEntry> reports = [];
    /// <summary>
    /// The report whose form is on show; Run and Export do nothing while it is null.
    /// </summary>
    private ReportEntry? current;
    private readonly Grid catalogueView;
    private readonly ScrollViewer runView;
    private readonly StackPanel rightPanel;
    private readonly Button backToList = new() { Content = "Back to Reports" };
    private readonly TextBlock count = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The report name passed on navigation; when set, Load opens that report directly and the back
    /// button leaves the page instead of returning to the catalogue.
    /// </summary>
    private string? only;

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // Only a non-empty string parameter counts; the run view is shown at once, so the
        // catalogue stays hidden while Load fetches.
        if (e.Parameter is string name && name.Length > 0)
        {
            only = name;
            ShowRun(true);
            // The button is hidden when the frame has no page to return to, since its click would
            // then do nothing.
            backToList.Visibility = Frame.CanGoBack ? Visibility.Visible : Visibility.Collapsed;
            backToList.Content = "Back";
        }
    }

    public ReportsPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(find, "ReportFind");
        AutomationProperties.SetAutomationId(catalogue, "ReportList");
        AutomationProperties.SetAutomationId(backToList, "ReportBack");
        find.Width = 420;
        // Stretching item content lets each row's star column take the full list width.
        catalogue.ItemContainerStyle = new Style(typeof(ListViewItem))
        {
            Setters = { new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) }
        };
        find.PlaceholderText = "Search reports by name or description";
        find.TextChanged += (_, _) => Filter();
        // Any change of category redraws the catalogue, including the first selection made in
        // Load.
        category.SelectionChanged += (_, _) => Filter();
        // ClickedItem is the row Grid built by Filter, whose Tag holds its ReportEntry.
        catalogue.ItemClick += async (_, e) => { ShowRun(true); await Open((ReportEntry)((FrameworkElement)e.ClickedItem).Tag); };

        // Opened by name, the button goes back in the frame; otherwise it
        // returns to the catalogue.
        backToList.Click += (_, _) =>
        {
            if (only is not null)
            {
                if (Frame.CanGoBack) Frame.GoBack();
            }
            else ShowRun(false);
        };

        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        title.Children.Add(new TextBlock { Text = "Reports", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        title.Children.Add(new Border
        {
            Background = (Brush)Application.Current.Resources["BrandTintBrush"],
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 2, 10, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = count
        });
        count.Foreground = (Brush)Application.Current.Resources["BrandDeepBrush"];
        count.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        var search = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { find, category } };

        // Two views kept apart: the library to choose from in one, the report
        // being set up in the other.
        catalogueView = new Grid
        {
            Padding = new Thickness(24),
            RowSpacing = 16
        };
        catalogueView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        catalogueView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        catalogueView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        catalogueView.Children.Add(title);
        Grid.SetRow(search, 1);
        catalogueView.Children.Add(search);
        var panel = new Border
        {
            Child = catalogue,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardLineBrush"]
        };
        Grid.SetRow(panel, 2);
        catalogueView.Children.Add(panel);

        // Back button, error bar, progress bar, form and results stack in this order; Open fills
        // form and Run fills results.
        rightPanel = new StackPanel
        {
            Spacing = 16,
            Padding = new Thickness(24),
            Children = { backToList, problem, busy, form, results }
        };
        runView = new ScrollViewer { Content = rightPanel, Visibility = Visibility.Collapsed };
        // Both views share one grid cell and ShowRun keeps just one of them visible; runView
        // starts collapsed.
        Content = new Grid { Children = { catalogueView, runView } };

        // Load runs on the Loaded event and reads the name that OnNavigatedTo stored in only.
        Loaded += async (_, _) => await Load();
    }

    private void ShowRun(bool run)
    {
        catalogueView.Visibility = run ? Visibility.Collapsed : Visibility.Visible;
        runView.Visibility = run ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task Load()
    {
        try
        {
            var all = await ReportsApi.ReportsAsync(App.Api);
            // Only the reports this user is allowed to run.
            reports = all.Where(r => App.Api.Session?.CanRunReport(r.Name) ?? true).ToList();
            // All is always first and blank categories are dropped, so reports without one are
            // listed only under All; categories Loans, blank, Loans, Savings give All, Loans,
            // Savings.
            category.ItemsSource = new[] { "All" }.Concat(reports.Select(r => r.Category).Where(c => c.Length > 0).Distinct()).ToList();
            category.SelectedIndex = 0;
            // A name not in the allowed list still opens, through a new entry carrying only that
            // name, so the form shows no description.
            if (only is not null)
                await Open(reports.FirstOrDefault(r => r.Name == only) ?? new ReportEntry(0, only, "Table", "", ""));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    // The report library is live: typing or a category narrows it.
    private void Filter()
    {
        // Search matches the trimmed text anywhere in the name or description, ignoring case; an
        // empty box matches every report.
        var text = find.Text.Trim();
        // Before Load fills the box there is no selected item, which counts as All.
        var cat = category.SelectedItem as string ?? "All";
        var shown = reports.Where(r =>
            (cat == "All" || r.Category == cat)
            && (text.Length == 0 || r.Name.Contains(text, StringComparison.OrdinalIgnoreCase) || r.Description.Contains(text, StringComparison.OrdinalIgnoreCase)))
            .Select(r =>
            {
                // Three columns: name and description, the category at a fixed width of 180, then
                // the arrow; Tag carries the entry back to the click handler.
                var row = new Grid { Tag = r, Padding = new Thickness(8, 10, 8, 10), ColumnSpacing = 16 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var text = new StackPanel { Spacing = 2 };
                text.Children.Add(new TextBlock { Text = r.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                if (r.Description.Length > 0)
                    text.Children.Add(new TextBlock { Text = r.Description, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = (Brush)Application.Current.Resources["MutedTextBrush"] });
                row.Children.Add(text);
                var group = new TextBlock { Text = r.Category, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)Application.Current.Resources["MutedTextBrush"] };
                Grid.SetColumn(group, 1);
                row.Children.Add(group);
                // A forward arrow signals that a report opens.
                var arrow = new FontIcon { Glyph = "\uE76C", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)Application.Current.Resources["MutedTextBrush"] };
                Grid.SetColumn(arrow, 2);
                row.Children.Add(arrow);
                // The row's accessible name is the report name, so assistive tools announce the
                // report rather than a bare grid.
                AutomationProperties.SetName(row, r.Name);
                return row;
            }).ToList();
        catalogue.ItemsSource = shown;
        // Formatted with the current culture's group separators, so 1234 shows as 1,234 under
        // en-US.
        count.Text = shown.Count.ToString("N0");
    }

    private async Task Open(ReportEntry report)
    {
        current = report;
        // Clearing readers here keeps the previous report's filters from being sent with this one.
        form.Children.Clear(); results.Children.Clear(); readers.Clear(); problem.IsOpen = false;
        form.Children.Add(new TextBlock { Text = report.Name, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"], TextWrapping = TextWrapping.Wrap });
        if (report.Description.Length > 0)
            form.Children.Add(new TextBlock { Text = report.Description, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        busy.Visibility = Visibility.Visible;
        try
        {
            var fields = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 240, ItemHeight = 70 };
            var all = await ReportsApi.ReportParamsAsync(App.Api, report.Name);
            // The financial year's start month, fetched only when a filter needs it.
            var fyMonth = all.Any(p => p.Name == "fyStartDateSelect") ? await ReportsApi.FinancialYearStartMonthAsync(App.Api) : 1;
            // Children are parameters whose Parent names another parameter in this same list; a
            // Parent naming nothing present leaves the parameter at top level.
            var children = all.Where(p => p.Parent.Length > 0 && all.Any(x => x.Name == p.Parent)).ToList();

            // Each child's field goes directly after its parent's field. A child of a fixed filter
            // gets no field, because the loop moves on before reaching its children.
            foreach (var p in all.Except(children))
            {
                // Fixed (non-editable) filters get no on-screen field: their
                // default is sent as it stands.
                if (p.DisplayType == "none")
                {
                    readers[p.Variable] = () => p.Default;
                    continue;
                }
                var field = await Field(p, fyMonth);
                fields.Children.Add(field);
                foreach (var child in children.Where(c => c.Parent == p.Name))
                {
                    // A choice nested under a combo fills from the parent's choice.
                    if (child.DisplayType != "select" || field is not ComboBox parentBox)
                    {
                        // Children that are not selects, or whose parent is not a combo, get an
                        // ordinary field of their own kind.
                        fields.Children.Add(await Field(child, fyMonth));
                        continue;
                    }
                    // Select registers the child's reader now, so it sends -1 until a parent
                    // choice fills it.
                    var box = Select(child);
                    fields.Children.Add(box);

                    async Task Refill()
                    {
                        // With no parent choice there is nothing to filter by, so the child keeps
                        // its current options.
                        if (parentBox.SelectedItem is not Option o) return;
                        // The parent's Input name and chosen Id go with the request, so the
                        // child's options depend on the parent's choice.
                        try { Fill(box, child, await ReportsApi.ParamOptionsAsync(App.Api, child, (p.Input, o.Id.ToString()))); }
                        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
                    }

                    parentBox.SelectionChanged += async (_, _) => await Refill();
                    // The first fill is awaited here, so the child already matches the parent's
                    // initial choice when the form appears.
                    await Refill();
                }
            }
            form.Children.Add(fields);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var run = new Button { Content = "Run Report", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            AutomationProperties.SetAutomationId(run, "ReportRun");
            run.Click += async (_, _) => await Run();
            actions.Children.Add(run);
            // Adds Export PDF, then Export Excel; each handler captures its own loop value.
            foreach (var pdf in new[] { true, false })
            {
                var export = new Button { Content = pdf ? "Export PDF" : "Export Excel" };
                export.Click += async (_, _) => await Export(pdf);
                actions.Children.Add(export);
            }
            form.Children.Add(actions);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        finally { busy.Visibility = Visibility.Collapsed; }
    }

    // A filter input keeps the kind Landedex gave it: a date picker for a
    // date, a combo of options for a choice, and a text box for the rest.
    private async Task<FrameworkElement> Field(ReportParam p, int fyMonth)
    {
        if (p.DisplayType == "date")
        {
            var date = new CalendarDatePicker
            {
                Header = p.Label,
                Width = 225,
                Date = ReportsApi.DefaultDate(p, DateTime.Today, fyMonth)
            };
            // Dates are sent as yyyy-MM-dd in the invariant culture, whatever the user's locale; a
            // cleared picker sends an empty string.
            readers[p.Variable] = () => date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
            return date;
        }
        if (p.DisplayType == "select")
        {
            var box = Select(p);
            // The reader was registered by Select before the options arrived.
            Fill(box, p, await ReportsApi.ParamOptionsAsync(App.Api, p));
            return box;
        }
        // A default of n/a shows as an empty box, and the empty text is what gets sent.
        var text = new TextBox { Header = p.Label, Width = 225, Text = p.Default == "n/a" ? "" : p.Default };
        readers[p.Variable] = () => text.Text;
        return text;
    }

    private ComboBox Select(ReportParam p)
    {
        var box = new ComboBox { Header = p.Label, Width = 225, DisplayMemberPath = "Name" };
        // Sends the chosen option's Id, or -1 when nothing is chosen.
        readers[p.Variable] = () => ((box.SelectedItem as Option)?.Id ?? -1).ToString();
        return box;
    }

    private static void Fill(ComboBox box, ReportParam p, IReadOnlyList<Option> options)
    {
        // The selection is set again after every fill, so a refilled child never keeps a choice
        // made under the parent's earlier option.
        box.ItemsSource = options;
        // The first row is chosen, except on the one-account filter, which starts empty.
        box.SelectedIndex = options.Count > 0 && p.Name != "glAccountSelectOne" ? 0 : -1;
    }

    /// <summary>
    /// Calls every reader once, giving a Variable-to-value map of the form as it stands now.
    /// </summary>
    private Dictionary<string, string> Values() => readers.ToDictionary(r => r.Key, r => r.Value());

    private async Task Run()
    {
        if (current is null) return;
        // Clearing results first puts the row count at index 0, where the automation id below
        // expects it.
        results.Children.Clear(); problem.IsOpen = false; busy.Visibility = Visibility.Visible;
        try
        {
            // Errors here appear inside results, not in the top error bar: server messages as
            // sent, connection failures as a fixed retry notice.
            var layout = await ReportLayouts.RunReportLayoutAsync(App.Api, current.Name, Values());
            results.Children.Add(new TextBlock { Text = $"{layout.Rows.Count:N0} rows", Foreground = (Brush)Application.Current.Resources["MutedTextBrush"] });
            AutomationProperties.SetAutomationId(results.Children[0], "ReportCount");
            if (layout.Rows.Count == 0)
                results.Children.Add(Notice("No records matched the current filters.", error: false));
            else
                results.Children.Add(new ReportGrid(layout, (kind, id) =>
                {
                    // Client and group cells open the entity page; any other kind opens an account
                    // page for that kind.
                    if (kind is "client" or "group") ShellPage.OpenEntity(Frame, kind, id);
                    else ShellPage.OpenAccount(Frame, kind, id);
                }));
        }
        catch (ApiException ex) { results.Children.Add(Notice(ex.Message, error: true)); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { results.Children.Add(Notice("Records could not be loaded. Try again.", error: true)); }
        finally { busy.Visibility = Visibility.Collapsed; }
    }

    private async Task Export(bool pdf)
    {
        if (current is null) return;
        busy.Visibility = Visibility.Visible;
        try
        {
            // Root, name and format are copied before the await, so the preview uses the values
            // from this click.
            var root = XamlRoot;
            var name = current.Name;
            var asPdf = pdf;
            var bytes = await ReportsApi.ExportReportAsync(App.Api, current.Name, Values(), pdf);
            // An IOException from exporting or previewing is caught along with the API errors and
            // shown in the error bar.
            await FilePreview.ShowAsync(root, name, asPdf, bytes);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or IOException) { Show(ex); }
        finally { busy.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Notices stay in place because they cannot be closed; anything that is not an error shows as
    /// success.
    /// </summary>
    private static InfoBar Notice(string message, bool error) => new()
    {
        Message = message,
        IsOpen = true,
        IsClosable = false,
        Severity = error ? InfoBarSeverity.Error : InfoBarSeverity.Success
    };

    private void Show(Exception ex)
    {
        // Only server errors show their own message; every other caught error gets the same
        // connection notice.
        problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        problem.IsOpen = true;
    }
}
