/*
 * Searches savings accounts through SavingsApi using the page's filter controls and shows up to 50
 * results per page, with paging, opening an account, PDF or Excel export, and a jump to a
 * savings-transactions search. On load it fills the office list, ignoring API or network failures,
 * and then runs a first search. Searches and exports both build their filters from the current
 * control values through Filters(). A request counter lets only the newest search update the list,
 * the range text and the busy indicator.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class SavingsPage : Page
{
    private const int PageSize = 50;
    /// <summary>
    /// page is the zero-based result page; request numbers each search so that stale responses can
    /// be dropped.
    /// </summary>
    private int page, request;

    public SavingsPage()
    {
        InitializeComponent();
        StatusBox.ItemsSource = SavingsApi.Statuses;
        StatusBox.SelectedIndex = 0;
        ForBox.ItemsSource = SavingsApi.AccountFor.Select(a => a.Label).ToList();
        ForBox.SelectedIndex = 0;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var offices = await ClientsApi.OfficesAsync(App.Api);
            OfficeBox.ItemsSource = offices;
            if (offices.Count > 0) OfficeBox.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException) { }
        await Search(true);
    }

    private SavingsFilters Filters()
    {
        // An unselected choice or unparsable amount becomes -1 and an empty date becomes "", and
        // Math.Max maps an unselected ForBox to the first entry.
        return new SavingsFilters(
            (OfficeBox.SelectedItem as Option)?.Id ?? -1,
            (int)((StatusBox.SelectedItem as Option)?.Id ?? -1),
            SavingsApi.AccountFor[Math.Max(0, ForBox.SelectedIndex)].Value,
            NameBox.Text,
            AccountBox.Text,
            ClientCharges.ParseAmount(MinBox.Text) ?? -1,
            ClientCharges.ParseAmount(MaxBox.Text) ?? -1,
            FromBox.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            ToBox.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
    }

    private async void OnSearch(object sender, RoutedEventArgs e) => await Search(true);
    /// <summary>
    /// Search enables Previous only when page &gt; 0 and Next only when a later page exists.
    /// </summary>
    private async void OnPrevious(object sender, RoutedEventArgs e) { page--; await Search(false); }
    private async void OnNext(object sender, RoutedEventArgs e) { page++; await Search(false); }

    private void OnOpen(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is SavingsRow row) Frame.Navigate(typeof(SavingsAccountPage), row.AccountId);
    }

    private async Task Search(bool reset)
    {
        if (reset) page = 0;
        // If a newer search starts while this one awaits, the id no longer matches, so this one's
        // rows, error and busy reset are all skipped.
        var id = ++request;
        Problem.IsOpen = false;
        Busy.Visibility = Visibility.Visible;
        try
        {
            var result = await SavingsApi.SearchSavingsAsync(App.Api, Filters(), page, PageSize);
            if (id != request) return;
            Rows.ItemsSource = result.Rows;
            // For example, page 2 with 50 rows of 173 gives "101 - 150 of 173".
            Range.Text = $"{(result.Total == 0 ? 0 : page * PageSize + 1)} - {page * PageSize + result.Rows.Count} of {result.Total}";
            Previous.IsEnabled = page > 0;
            // On page 2, 150 < 173 keeps Next enabled; on page 3, 200 is not below 173.
            Next.IsEnabled = (page + 1) * PageSize < result.Total;
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            if (id == request) Show(ex);
        }
        finally
        {
            if (id == request) Busy.Visibility = Visibility.Collapsed;
        }
    }

    private void OnTransactions(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(SearchPage), ReportSearch.SavingsTransactions);
    }

    private async void OnExportPdf(object sender, RoutedEventArgs e) => await Export(true);
    private async void OnExportExcel(object sender, RoutedEventArgs e) => await Export(false);

    private async Task Export(bool pdf)
    {
        try
        {
            // The export sends the same filters but no page number, and its failures appear in the
            // same message bar.
            await Controls.FilePreview.ShowAsync(
                XamlRoot, "Savings Accounts", pdf,
                await SavingsApi.ExportSavingsAsync(App.Api, Filters(), pdf));
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            Show(ex);
        }
    }

    private void Show(Exception ex)
    {
        // ApiException text is shown as-is; connection failures and cancellations get a generic
        // message.
        Problem.Message = ex is ApiException
            ? ex.Message
            : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }
}
