/*
 * Builds a search screen at runtime from the SearchSpec passed as the navigation parameter: a
 * header with export and create actions, one filter control per spec filter, a status area, a
 * paged result list and a footer with range text and paging buttons. Each filter control registers
 * a reader closure in a shared dictionary, so every search or export reads the current filter
 * values as parameter-name to string pairs at the moment it runs. Navigation builds the layout,
 * then fills the office list, then runs the first search; the office box only exists after Build
 * has created it. Clicking a result row opens a detail page chosen by the spec's Open value, using
 * the id or key stored in the row's Tag.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace BeltaTor.Views;

public sealed partial class SearchPage : Page
{
    /// <summary>
    /// Rows per page; the page index times this gives the zero-based offset of the first row shown.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// One reader per filter, keyed by the filter's Param; a repeated Param replaces the earlier
    /// reader, so only the last control with that name is read.
    /// </summary>
    private readonly Dictionary<string, Func<string>> readers = [];
    private readonly ListView rows = new() { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None };
    private readonly TextBlock range = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button previous = new() { Content = "Previous" };
    private readonly Button next = new() { Content = "Next" };
    private readonly ProgressBar busy = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = false };
    private SearchSpec spec = ReportSearch.Groups;
    /// <summary>
    /// page is zero-based; request counts searches started so that a response can tell whether a
    /// newer search has begun since it was sent.
    /// </summary>
    private int page, request;
    /// <summary>
    /// Assigned only when the spec has an Office filter; otherwise it stays null and LoadOffices
    /// does nothing.
    /// </summary>
    private ComboBox? officeBox;

    public SearchPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The order matters: Build creates officeBox and the readers, LoadOffices needs that box, and
    /// the first search reads the readers with page reset to 0.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        spec = (SearchSpec)e.Parameter;
        Build();
        await LoadOffices();
        await Search(true);
    }

    private void Build()
    {
        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        // Five rows: header, filters, status, results (taking all remaining height), footer.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
        {
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        }

        var header = new Grid();
        header.Children.Add(new TextBlock { Text = spec.Title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Each lambda captures its own pdf value, so the first button exports PDF and the second
        // Excel.
        foreach (var pdf in new[] { true, false })
        {
            var export = new Button { Content = pdf ? "Export PDF" : "Export Excel" };
            export.Click += async (_, _) => await Export(pdf);
            actions.Children.Add(export);
        }

        // Group and centre searches get a create button, except when the report is the share
        // accounts search.
        if (spec.Open is "group" or "centre" && spec.Report != "Share Accounts Search")
        {
            var kind = spec.Open == "centre" ? GroupKind.Centre : GroupKind.Group;
            var create = new Button { Content = "Create " + kind.Noun, Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            AutomationProperties.SetAutomationId(create, "Create" + kind.Noun);
            create.Click += (_, _) => Frame.Navigate(typeof(CreateGroupPage), kind);
            // Inserted at index 0 so it appears before the export buttons.
            actions.Children.Insert(0, create);
        }

        // Shown only when a session exists and grants the journal-entry permission; with no
        // session the null check yields false.
        if (spec.Open == "journal" && (App.Api.Session?.Can("CREATE_JOURNALENTRY") ?? false))
        {
            var create = new Button { Content = "Create Journal Entries", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            AutomationProperties.SetAutomationId(create, "CreateJournal");
            create.Click += (_, _) => Frame.Navigate(typeof(CreateJournalEntryPage));
            actions.Children.Insert(0, create);
            if (spec.Open == "journal")
            {
                var frequent = new Button { Content = "Frequent Postings" };
                AutomationProperties.SetAutomationId(frequent, "FrequentPostings");
                frequent.Click += (_, _) => Frame.Navigate(typeof(CreateJournalEntryPage), "frequent");
                // Index 1 puts it right after the create button and before the export buttons.
                actions.Children.Insert(1, frequent);
            }
        }
        header.Children.Add(actions);
        root.Children.Add(header);

        var filters = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 230, ItemHeight = 70 };
        foreach (var f in spec.Filters)
        {
            filters.Children.Add(FilterControl(f));
        }

        var search = new Button { Content = "Search", Style = (Style)Application.Current.Resources["AccentButtonStyle"], VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 4) };
        AutomationProperties.SetAutomationId(search, "SearchGo");
        search.Click += async (_, _) => await Search(true);
        filters.Children.Add(search);
        Grid.SetRow(filters, 1);
        root.Children.Add(filters);

        var status = new StackPanel { Spacing = 8 };
        status.Children.Add(busy);
        status.Children.Add(problem);
        Grid.SetRow(status, 2);
        root.Children.Add(status);

        // The header row is built by the same RowGrid as data rows, so its star column widths
        // match the rows below.
        rows.Header = RowGrid(spec.Columns.Select(c => c.Header).ToList(), header: true);
        var itemBox = rows;
        var centered = new Style(typeof(ListViewItem));
        // Stretching the item content lets each row grid fill the list width, which keeps its star
        // columns aligned with the header.
        centered.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        itemBox.ItemContainerStyle = centered;
        AutomationProperties.SetAutomationId(rows, "SearchRows");
        rows.ItemClick += OnOpen;
        Grid.SetRow(rows, 3);
        root.Children.Add(rows);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetAutomationId(range, "SearchRange");
        // The page index is changed before Search(false), which keeps it instead of resetting to
        // 0.
        previous.Click += async (_, _) => { page--; await Search(false); };
        next.Click += async (_, _) => { page++; await Search(false); };
        footer.Children.Add(range);
        footer.Children.Add(previous);
        footer.Children.Add(next);
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);
        Content = root;
    }

    private FrameworkElement FilterControl(SearchFilter f)
    {
        switch (f.Kind)
        {
            case FilterKind.Office:
                officeBox = new ComboBox { Header = f.Label, DisplayMemberPath = nameof(Option.Name), Width = 215 };
                // Returns "-1" when nothing is selected, the same id as the "All" entry added in
                // LoadOffices.
                readers[f.Param] = () => officeBox.SelectedItem is Option o ? o.Id.ToString() : "-1";
                return officeBox;
            case FilterKind.Lookup:
                var lookup = new ComboBox { Header = f.Label, DisplayMemberPath = nameof(Option.Name), Width = 215 };
                readers[f.Param] = () => lookup.SelectedItem is Option o ? o.Id.ToString() : "-1";
                // Not awaited: the list fills later, and until then the reader returns "-1".
                _ = FillLookup(lookup, f);
                return lookup;
            case FilterKind.Choice:
                var choice = new ComboBox { Header = f.Label, ItemsSource = f.Choices!.Select(c => c.Name).ToList(), SelectedIndex = 0, Width = 215 };
                // SelectedIndex is -1 when nothing is selected; clamping to 0 falls back to the
                // first choice's code.
                readers[f.Param] = () => f.Choices![Math.Max(0, choice.SelectedIndex)].Code;
                return choice;
            case FilterKind.Date:
                var date = new CalendarDatePicker { Header = f.Label, Width = 215 };
                if (f.DaysAgo is { } days) date.Date = DateTimeOffset.Now.AddDays(-days);
                // Dates go out as invariant yyyy-MM-dd, for example 2 March becomes -03-02 after
                // the year; an unset date becomes an empty string.
                readers[f.Param] = () => date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
                return date;
            case FilterKind.Amount:
                var amount = new AmountBox { Header = f.Label, Width = 215 };
                // An empty box yields an empty string rather than a number.
                readers[f.Param] = () => amount.Amount?.ToString() ?? "";
                return amount;
            case FilterKind.Check:
                var check = new CheckBox { Content = f.Label, VerticalAlignment = VerticalAlignment.Bottom, MinWidth = 0 };
                AutomationProperties.SetAutomationId(check, "Filter" + f.Param);
                readers[f.Param] = () => check.IsChecked == true ? "true" : "false";
                return check;
            default:
                var text = new TextBox { Header = f.Label, Width = 215 };
                AutomationProperties.SetAutomationId(text, "Filter" + f.Param);
                readers[f.Param] = () => text.Text;
                return text;
        }
    }

    private Grid RowGrid(IReadOnlyList<string> cells, bool header, bool[]? bold = null)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = header ? new Thickness(12, 0, 12, 8) : new Thickness(0) };
        // cells, and bold when given, must hold at least Columns.Count entries, since both are
        // indexed by column position.
        for (var i = 0; i < spec.Columns.Count; i++)
        {
            var column = spec.Columns[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(column.Width, GridUnitType.Star) });
            // Header cells are always semibold; data cells only where the column's Bold flag is
            // set.
            var text = new TextBlock { Text = cells[i], TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = header || bold is { } b && b[i] ? FontWeights.SemiBold : FontWeights.Normal };
            // Money and number columns are right-aligned so digits line up.
            text.HorizontalAlignment = column.Kind is ColumnKind.Money or ColumnKind.Number ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }

        return grid;
    }

    private async Task LoadOffices()
    {
        if (officeBox == null) return;
        try
        {
            // "All" with id -1 is placed first and selected below, so the initial search is
            // unfiltered by office.
            var offices = new List<Option> { new(-1, "All") };
            offices.AddRange(await ClientsApi.OfficesAsync(App.Api));
            officeBox.ItemsSource = offices;
            officeBox.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
    }

    private async Task FillLookup(ComboBox box, SearchFilter f)
    {
        try
        {
            var options = new List<Option> { new(-1, "All") };
            options.AddRange(await f.Lookup!(App.Api));
            box.ItemsSource = options;
            box.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
    }

    /// <summary>
    /// Calls every reader now, so the values reflect the controls at the moment of the call.
    /// </summary>
    private Dictionary<string, string> Values() => readers.ToDictionary(r => r.Key, r => r.Value());

    private async Task Search(bool reset)
    {
        if (reset) page = 0;
        // Tags this search; later searches raise request, marking this one as stale.
        var id = ++request;
        problem.IsOpen = false;
        busy.Visibility = Visibility.Visible;
        try
        {
            var result = await ReportSearch.RunSearchAsync(App.Api, spec, Values(), page, PageSize);
            // A newer search has started since this one began, so its result is dropped to avoid
            // overwriting newer rows.
            if (id != request) return;
            var bold = spec.Columns.Select(c => c.Bold).ToArray();
            rows.ItemsSource = result.Rows.Select(r =>
            {
                var row = RowGrid(spec.Columns.Select(c => ReportSearch.Cell(r, c)).ToList(), header: false, bold);
                // Journal searches store a key in Tag, other searches an id; OnOpen tells them
                // apart by the Tag's type.
                row.Tag = spec.Open == "journal" ? ReportSearch.RowKey(r, spec.RowId) : ReportSearch.RowId(r, spec.RowId);
                return row;
            }).ToList();
            // Example: page 2 with 20 rows of 120 total shows "101 - 120 of 120"; with 0 total it
            // shows "0 - 0 of 0".
            range.Text = $"{(result.Total == 0 ? 0 : page * PageSize + 1)} - {page * PageSize + result.Rows.Count} of {result.Total}";
            previous.IsEnabled = page > 0;
            // Example: on page 2 of 120 rows, 3 * 50 = 150 is not below 120, so Next is disabled.
            next.IsEnabled = (page + 1) * PageSize < result.Total;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Only the latest search reports errors or hides the progress bar, so a stale failure
            // cannot hide a newer search's state.
            if (id == request) Show(ex);
        }
        finally
        {
            if (id == request) busy.Visibility = Visibility.Collapsed;
        }
    }

    private void OnOpen(object sender, ItemClickEventArgs e)
    {
        // A non-empty string Tag comes from a journal search and opens that entry; an empty string
        // falls through and, not being a long, opens nothing.
        if (e.ClickedItem is FrameworkElement { Tag: string key } && key.Length > 0)
        {
            Frame.Navigate(typeof(JournalEntryPage), key);
            return;
        }

        // Rows without a long id are ignored; an Open value not listed below also does nothing.
        if (e.ClickedItem is not FrameworkElement { Tag: long id })
        {
            return;
        }

        switch (spec.Open)
        {
            case "group":
                Frame.Navigate(typeof(RecordPage), new RecordRef("group", id));
                break;
            case "centre":
                Frame.Navigate(typeof(RecordPage), new RecordRef("centre", id));
                break;
            case "fixed":
                Frame.Navigate(typeof(DepositAccountPage), new DepositRef(DepositKind.Fixed, id));
                break;
            case "recurring":
                Frame.Navigate(typeof(DepositAccountPage), new DepositRef(DepositKind.Recurring, id));
                break;
            case "share":
                Frame.Navigate(typeof(RecordPage), new RecordRef("share", id));
                break;
            case "savings":
                Frame.Navigate(typeof(SavingsAccountPage), id);
                break;
            case "loan":
                Frame.Navigate(typeof(LoanAccountPage), id);
                break;
            case "client":
                Frame.Navigate(typeof(ClientViewPage), id);
                break;
            case "instruction":
                Frame.Navigate(typeof(StandingInstructionPage), new InstructionRef(id, 0, "", false, 2));
                break;
        }
    }

    private async Task Export(bool pdf)
    {
        try
        {
            var xaml = XamlRoot;
            var name = spec.ExportName;
            var pdfRequested = pdf;
            // Uses the same filter values as a search but no page, with the pdf flag choosing the
            // format.
            var bytes = await ReportSearch.ExportSearchAsync(App.Api, spec, Values(), pdf);
            await FilePreview.ShowAsync(xaml, name, pdfRequested, bytes, false);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
    }

    private void Show(Exception ex)
    {
        // API errors show their own message; network failures and cancellations show a generic
        // connection message.
        problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        problem.IsOpen = true;
    }
}
