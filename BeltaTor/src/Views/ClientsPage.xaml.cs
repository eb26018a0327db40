/*
 * Shows a paged, filterable list of clients fetched from the server. Typing in the search box
 * restarts a 300 ms timer whose tick searches from page zero; the search button, page-size picker
 * and page load also search from the start, while previous and next only move the page. Each
 * search takes a new request number, and only the latest request may update the rows, range text,
 * paging buttons, error bar or busy indicator, so replies to older searches are dropped. Exports
 * send the same filters and show the returned bytes in a preview.
 */
using System.Globalization;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>The tenant's customer directory with server-side search, filters and paging.</summary>
public sealed partial class ClientsPage : Page
{
    private readonly DispatcherTimer debounce = new()
    {
        Interval = TimeSpan.FromMilliseconds(300)
    };
    private int page;
    private int pageSize = 50;
    private long total;
    /// <summary>
    /// Counter bumped by every search; a reply whose number no longer matches it is stale.
    /// </summary>
    private int request;
    /// <summary>
    /// Stays false until the office list has been tried, so text set from the navigation parameter
    /// does not start the timer; the first search then uses that text.
    /// </summary>
    private bool ready;

    public ClientsPage()
    {
        InitializeComponent();
        debounce.Tick += (_, _) =>
        {
            // Stopping makes each tick fire once per pause in typing.
            debounce.Stop();
            Search(reset: true);
        };

        StatusBox.ItemsSource = ClientsApi.Statuses;
        StatusBox.SelectedIndex = 0;
        SizeBox.ItemsSource = new[] { 10, 50, 100 };
        // Selecting the current size hits the equal-size check in OnSizeChanged, so no search runs
        // here.
        SizeBox.SelectedItem = pageSize;
        CreateButton.Visibility = App.Api.Session?.Can("CREATE_CLIENT") ?? false
            ? Visibility.Visible
            : Visibility.Collapsed;
        Loaded += OnLoaded;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        if (e.Parameter is string query && query.Length > 0)
            SearchBox.Text = query;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var offices = await ClientsApi.OfficesAsync(App.Api);

            // The -1 entry matches the -1 that CurrentFilters sends when no office is selected.
            OfficeBox.ItemsSource = new List<Option> { new(-1, "All offices") }
                .Concat(offices).ToList();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }

        // Reached even when offices failed to load, so the client list still loads.
        ready = true;
        await Search(reset: true);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!ready) return;
        debounce.Stop();
        debounce.Start();
    }

    private async void OnSearch(object sender, RoutedEventArgs e) => await Search(reset: true);

    private async void OnPrevious(object sender, RoutedEventArgs e)
    {
        page--;
        await Search(reset: false);
    }

    private async void OnNext(object sender, RoutedEventArgs e)
    {
        page++;
        await Search(reset: false);
    }

    private async void OnSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SizeBox.SelectedItem is not int size || size == pageSize) return;
        pageSize = size;
        if (ready)
            await Search(reset: true);
    }

    /// <summary>
    /// An unselected office or status becomes -1, and unset dates become empty strings; set dates
    /// use invariant yyyy-MM-dd.
    /// </summary>
    private ClientFilters CurrentFilters() => new(
        (OfficeBox.SelectedItem as Option)?.Id ?? -1,
        (int)((StatusBox.SelectedItem as Option)?.Id ?? -1),
        SearchBox.Text,
        FromBox.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
        ToBox.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");

    private async void OnExportPdf(object sender, RoutedEventArgs e) => await Export(pdf: true);

    private async void OnExportExcel(object sender, RoutedEventArgs e) => await Export(pdf: false);

    private async Task Export(bool pdf)
    {
        Problem.IsOpen = false;
        Busy.Visibility = Visibility.Visible;
        try
        {
            var root = XamlRoot;
            bool asPdf = pdf;
            var bytes = await ClientsApi.ExportAsync(App.Api, CurrentFilters(), asPdf);
            await FilePreview.ShowAsync(root, "Clients", asPdf, bytes);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
        finally
        {
            Busy.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCreate(object sender, RoutedEventArgs e)
        => Frame.Navigate(typeof(CreateClientPage));

    private void OnOpen(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is ClientRow row)
            Frame.Navigate(typeof(ClientViewPage), row.ClientId);
    }

    private async Task Search(bool reset)
    {
        if (reset) page = 0;
        int id = ++request;
        var filters = CurrentFilters();
        Problem.IsOpen = false;
        Busy.Visibility = Visibility.Visible;
        try
        {
            var result = await ClientsApi.SearchAsync(App.Api, filters, page, pageSize);
            // A newer search started while this one waited, so its results win.
            if (id != request) return;

            Rows.ItemsSource = result.Rows;
            total = result.Total;
            // With page 2, size 50, 30 rows and total 130 the text reads "101 – 130 of 130" and
            // Next is disabled, since 150 is not below 130.
            int first = total == 0 ? 0 : page * pageSize + 1;
            Range.Text = $"{first} – {page * pageSize + result.Rows.Count} of {total}";
            Previous.IsEnabled = page > 0;
            Next.IsEnabled = (page + 1) * pageSize < total;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            if (id == request) Show(ex);
        }
        finally
        {
            // An older request finishing first must not hide the indicator while the newest is
            // still pending.
            if (id == request)
                Busy.Visibility = Visibility.Collapsed;
        }
    }

    private void Show(Exception ex)
    {
        // Server errors show their own message; network failures and cancellations get a generic
        // one.
        Problem.Message = ex is ApiException
            ? ex.Message
            : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }
}
