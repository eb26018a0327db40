/*
 * Builds a searchable, paged list of asset transfers and lets a pending sale be cancelled from its
 * card. OnNavigatedTo creates the filter and paging controls and wires them. The Search, Previous
 * and Next buttons each set the shared page index and then call Search. Search sends the filters
 * and page to InvestorsApi, stores the returned rows in a field, updates the count text and
 * reloads the list. The list's card factory reads those same rows, and each card's id is its row
 * index, so the cancel handler looks its transfer up by position.
 */
namespace BeltaTor.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>Asset transfer search. A sale that is still pending can be
/// cancelled from its card.</summary>
public sealed partial class InvestorsPage : Page
{
    /// <summary>
    /// Rows requested per search, also used to work out the range shown in the count text.
    /// </summary>
    private const int PageSize = 50;
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly TextBox text = new() { Header = "Search by Text", Width = 260 };
    private readonly CalendarDatePicker effectiveFrom = new() { Header = "Effective Date From" };
    private readonly CalendarDatePicker effectiveTo = new() { Header = "Effective Date To" };
    private readonly CalendarDatePicker settlementFrom = new() { Header = "Settlement Date From" };
    private readonly CalendarDatePicker settlementTo = new() { Header = "Settlement Date To" };
    private readonly RecordList list = new();
    private readonly TextBlock count = new() { Opacity = 0.75 };
    /// <summary>
    /// Zero-based page index shared by the Search, Previous and Next handlers and sent with every
    /// search.
    /// </summary>
    private int page;
    /// <summary>
    /// Latest page of results; both the card factory and the cancel handler index into it, so it
    /// has to match the cards on screen.
    /// </summary>
    private IReadOnlyList<AssetTransfer> rows = [];

    public InvestorsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(count, "InvestorsCount");
        AutomationProperties.SetAutomationId(text, "InvestorsText");
        var search = new Button
        {
            Content = "Search",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        AutomationProperties.SetAutomationId(search, "InvestorsSearch");
        search.Click += async (_, _) =>
        {
            // A new search starts again at the first page, so changed filters are not applied at
            // the old offset.
            page = 0;
            await Search();
        };
        var previous = new Button { Content = "Previous" };
        var next = new Button { Content = "Next" };
        previous.Click += async (_, _) =>
        {
            // Keeps the page index from going below zero.
            if (page > 0)
            {
                page--;
                await Search();
            }
        };
        next.Click += async (_, _) =>
        {
            page++;
            await Search();
        };
        // Each card is titled by its loan account when that is non-empty, otherwise by transfer
        // id; empty fields are dropped before the transfer's amounts are appended, and the row
        // position i becomes the card id.
        list.Configure(
            () => Task.FromResult<IReadOnlyList<RecordCard>>(
                rows.Select((t, i) => new RecordCard(
                    t.LoanAccount.Length > 0 ? "Loan " + t.LoanAccount : $"Transfer {t.TransferId}",
                    new[] { InvestorsApi.StatusLabel(t.Status) },
                    new[]
                        {
                            new KeyValuePair<string, string>("Owner External ID", t.OwnerExternalId),
                            new KeyValuePair<string, string>("Transfer External ID", t.TransferExternalId),
                            new KeyValuePair<string, string>("Effective From", t.EffectiveFrom),
                            new KeyValuePair<string, string>("Settlement Date", t.SettlementDate),
                        }
                        .Where(f => f.Value.Length > 0)
                        .Concat(t.Amounts)
                        .ToList(), i, ""))
                    .ToList()),
            "No asset transfers found.",
            onEdit: async card =>
            {
                // card.Id is the row's index in rows, as set by the factory above.
                var transfer = rows[(int)card.Id];
                if (!transfer.Pending)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Not Pending",
                        "Only a sale that is still pending can be cancelled.");
                    return false;
                }
                // Nothing is sent unless the user confirms; declining leaves the list as it was.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Cancel Sale",
                        "Cancel the sale to owner " + transfer.OwnerExternalId + "?"))
                    return false;
                await InvestorsApi.CancelTransferAsync(App.Api, transfer);
                // Searching again reloads the current page so the card shows the transfer's new
                // status.
                await Search();
                return false;
            },
            editButton: "Cancel Sale");
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Investors",
                        Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
                    },
                    problem,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children = { text, effectiveFrom, effectiveTo, settlementFrom, settlementTo, search },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { count, previous, next },
                    },
                    list,
                },
            },
        };
        // Loads the first page as soon as the page is shown, with empty filters.
        await Search();
    }

    private async Task Search()
    {
        // Hides any earlier error before the request, so a stale message does not stay up after a
        // successful search.
        problem.IsOpen = false;
        try
        {
            // Unset date pickers pass null, so only the chosen bounds filter the search.
            var result = await InvestorsApi.SearchTransfersAsync(App.Api,
                InvestorsApi.SearchBody(
                    text.Text,
                    effectiveFrom.Date is { } a ? a.Date : null,
                    effectiveTo.Date is { } b ? b.Date : null,
                    settlementFrom.Date is { } c ? c.Date : null,
                    settlementTo.Date is { } d ? d.Date : null,
                    page,
                    PageSize));
            rows = result.Rows;
            // Example: page 2 with 50 rows out of 180 total gives 2 * 50 + 1 = 101 and 2 * 50 + 50
            // = 150, shown as "101 - 150 of 180".
            count.Text = result.Total == 0
                ? "No asset transfers found."
                : $"{page * PageSize + 1} - {page * PageSize + rows.Count} of {result.Total}";
            // Reloads only after rows has been replaced, because the card factory reads rows.
            await list.ReloadAsync();
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Only API, network and cancellation failures are caught and shown in the bar; rows
            // and the count keep their previous values.
            FormLayout.Show(problem, error);
        }
    }
}
