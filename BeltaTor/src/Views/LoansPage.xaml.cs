/*
 * Shows a paged, filtered list of loan accounts from the Landedex API, opens a loan's account page
 * on click, and exports the same filters as PDF or Excel. On load it fills the office filter and
 * runs the first search. Every search reads the current filter controls. A reset search returns to
 * page 0, while Previous and Next move the shared page counter. A request counter lets only the
 * latest of overlapping searches update the list, range, paging buttons and busy indicator. API,
 * network and timeout errors show in the Problem bar.
 */
using System.Globalization;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class LoansPage : Page {
    private const int PageSize = 50;
    /// <summary>
    /// page is zero-based. request counts searches started, so an older response can tell it has
    /// been superseded.
    /// </summary>
    private int page, request;

    public LoansPage() {
        InitializeComponent();
        StatusBox.ItemsSource = LoansApi.Statuses;
        StatusBox.SelectedIndex = 0;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
        List<Option> offices = [new(-1, "All offices")];
        // A failed office list leaves only "All offices", and the first search still runs.
        try {
            offices.AddRange(await ClientsApi.OfficesAsync(App.Api));
        } catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) {
            Show(ex);
        }
        OfficeBox.ItemsSource = offices;
        OfficeBox.SelectedIndex = 0;
        await Search(true);
    }

    /// <summary>
    /// Missing selections and unparsable amounts become -1, and absent dates become "". Dates use
    /// yyyy-MM-dd with the invariant culture, so the request text does not depend on the user's
    /// locale.
    /// </summary>
    private LoanFilters Filters() => new(
        (OfficeBox.SelectedItem as Option)?.Id ?? -1,
        (int)((StatusBox.SelectedItem as Option)?.Id ?? -1),
        NameBox.Text,
        AccountBox.Text,
        ClientCharges.ParseAmount(MinBox.Text) ?? -1,
        ClientCharges.ParseAmount(MaxBox.Text) ?? -1,
        FromBox.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
        ToBox.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");

    private async void OnSearch(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        await Search(true);

    private async void OnPrevious(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { page--; await Search(false); }

    private async void OnNext(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) { page++; await Search(false); }

    private void OnOpen(object sender, ItemClickEventArgs e) {
        if (e.ClickedItem is LoanRow row) {
            Frame.Navigate(typeof(LoanAccountPage), row.LoanId);
        }
    }

    private async Task Search(bool reset) {
        if (reset) {
            page = 0;
        }

        // Each search takes a new id. After the await, a mismatch means a newer search started, so
        // this result, error and busy state are discarded.
        int id = ++request;
        Problem.IsOpen = false;
        Busy.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        try {
            LoanPage result = await LoansApi.SearchLoansAsync(App.Api, Filters(), page, PageSize);
            if (id != request) {
                return;
            }

            Rows.ItemsSource = result.Rows;
            // For example, page 1 with 30 rows of 80 total gives "51 - 80 of 80". With no results
            // it gives "0 - 0 of 0" instead of starting at 1.
            Range.Text = $"{(result.Total == 0 ? 0 : page * PageSize + 1)} - {page * PageSize + result.Rows.Count} of {result.Total}";
            Previous.IsEnabled = page > 0;
            // Page 1 with 80 total gives 100 < 80, which is false, so Next is disabled on the last
            // page.
            Next.IsEnabled = (page + 1) * PageSize < result.Total;
        } catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) {
            if (id == request) {
                Show(ex);
            }
        } finally {
            if (id == request) {
                Busy.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }
    }

    private void OnTransactions(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) =>
        Frame.Navigate(typeof(SearchPage), ReportSearch.LoanTransactions);

    private async void OnExportPdf(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await Export(true);

    private async void OnExportExcel(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => await Export(false);

    private async Task Export(bool pdf) {
        try {
            Microsoft.UI.Xaml.XamlRoot root = XamlRoot;
            bool wasPdf = pdf;
            byte[] bytes = await LoansApi.ExportLoansAsync(App.Api, Filters(), pdf);
            await FilePreview.ShowAsync(root, "Loan Accounts", wasPdf, bytes);
        } catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) {
            Show(ex);
        }
    }

    private void Show(Exception ex) {
        // Only ApiException text is shown as-is. Network failures and timeouts get a generic
        // connection message.
        Problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }
}
