/*
 * Lists e-statement dispatches for a chosen month, fifty at a time, with filters for office,
 * customer name and status, and exports the same filter to PDF or Excel. OnNavigatedTo fills the
 * filter controls, wires the buttons, loads offices and runs a first search. Search and Export
 * both read the filters through Values, and Search stores the returned page in rows. The
 * RecordList reads rows back when it reloads. The page field is shared by the paging buttons and
 * Search, so every search requests the page it currently holds. API, HTTP and cancellation errors
 * go to the problem InfoBar and are not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace BeltaTor.Views;

/// <summary>E-statement dispatches by month, with paging.</summary>
public sealed partial class StatementDispatchesPage : Page
{
    /// <summary>
    /// PageSize is the number of rows requested per call and also the step used in the range shown
    /// in count.
    /// </summary>
    private const int PageSize = 50;
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly ComboBox month = new() { Header = "Statement Month", Width = 200 };
    private readonly ComboBox office = new()
    {
        Header = "Office", DisplayMemberPath = nameof(Option.Name), Width = 220,
    };
    private readonly TextBox client = new() { Header = "Customer Name", Width = 220 };
    private readonly ComboBox status = new() { Header = "Status", Width = 220 };
    private readonly RecordList list = new();
    private readonly TextBlock count = new() { Opacity = 0.75 };
    /// <summary>
    /// Holds first-of-month dates in the same order as the month combo's entries, so Values can
    /// look up the chosen date by SelectedIndex.
    /// </summary>
    private readonly List<DateTime> months = [];
    private IReadOnlyList<StatementDispatch> rows = [];
    /// <summary>
    /// Zero-based index of the page being shown.
    /// </summary>
    private int page;

    public StatementDispatchesPage()
    {
        InitializeComponent();
    }

    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // Index 0 is the first day of the current month, index 1 the month before, and index 23
        // the date 23 months back.
        var latest = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        for (var i = 0; i < 24; i++)
            months.Add(latest.AddMonths(-i));
        month.ItemsSource = months.Select(m => m.ToString("MMMM yyyy")).ToList();
        // Index 1 selects the previous month, not the current one.
        month.SelectedIndex = 1;
        // The "All" entry sits at index 0, and Values turns that into an empty status filter.
        status.ItemsSource = new[] { "All" }.Concat(EStatementsApi.Statuses).ToList();
        status.SelectedIndex = 0;
        AutomationProperties.SetAutomationId(count, "DispatchCount");

        var search = new Button
        {
            Content = "Search", Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        AutomationProperties.SetAutomationId(search, "DispatchSearch");
        // A new search always starts again from the first page. Previous stops at page zero, and
        // Next simply asks for the following page.
        search.Click += async (_, _) => { page = 0; await Search(); };
        var pdf = new Button { Content = "Export PDF", VerticalAlignment = VerticalAlignment.Bottom };
        var excel = new Button { Content = "Export Excel", VerticalAlignment = VerticalAlignment.Bottom };
        pdf.Click += async (_, _) => await Export(true);
        excel.Click += async (_, _) => await Export(false);
        var previous = new Button { Content = "Previous" };
        var next = new Button { Content = "Next" };
        previous.Click += async (_, _) => { if (page > 0) { page--; await Search(); } };
        next.Click += async (_, _) => { page++; await Search(); };
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();

        // Each card is built from the current rows. Its Id is the row's index, and fields with
        // empty text are dropped.
        list.Configure(() => Task.FromResult((IReadOnlyList<RecordCard>)rows.Select((d, i) => new RecordCard(
            d.Client, [d.Status],
            new[]
                {
                    ("Account", d.AccountNo), ("Product", d.Product), ("Month", d.Month),
                    ("Email", d.Email), ("Attempts", d.Attempts), ("Reason", d.Reason),
                }
                .Where(x => x.Item2.Length > 0)
                .Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList(), i)).ToList()),
            emptyMessage: "No statements for this month yet.",
            onEdit: Can("REQUEUE_ESTATEMENTDISPATCH") ? async card =>
            {
                // Turns the card Id back into an index into rows, which holds the page the list
                // last loaded.
                var dispatch = rows[(int)card.Id];
                if (!dispatch.CanRequeue)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Not Sent Again",
                        "Only a failed statement, or one not sent by the 5th, can be sent again.");
                    return false;
                }
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Send Statement Again",
                        $"Send the {dispatch.Month} statement to {dispatch.Client} again?"))
                    return false;
                await EStatementsApi.RequeueAsync(App.Api, dispatch.DispatchId);
                await Dialogs.DoneAsync(XamlRoot, "Statement Queued",
                    "The statement has been queued for sending.");
                // Reloads the same page so the requeued dispatch shows its new state.
                await Search();
                return false;
            } : null, editButton: "Send Again");

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14, Padding = new Thickness(24),
                Children =
                {
                    back,
                    new TextBlock { Text = "E-Statement Dispatches", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    problem,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 12,
                        Children = { month, office, client, status, search, pdf, excel },
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        Children = { count, previous, next },
                    },
                    list,
                },
            },
        };
        try
        {
            // An "All" option with id -1 goes in front of the loaded offices. If loading fails,
            // the combo stays empty and Values still sends -1, and the first search runs either
            // way.
            office.ItemsSource = new[] { new Option(-1, "All") }
                .Concat(await ClientsApi.OfficesAsync(App.Api)).ToList();
            office.SelectedIndex = 0;
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
        await Search();
    }

    private Dictionary<string, string> Values()
    {
        // SelectedIndex is -1 when nothing is chosen, and clamping it reads the current month
        // instead.
        var chosen = months[Math.Max(0, month.SelectedIndex)];
        return EStatementsApi.Params(chosen.Year, chosen.Month,
            (office.SelectedItem as Option)?.Id ?? -1, client.Text,
            status.SelectedIndex <= 0 ? "" : (string)status.SelectedItem!);
    }

    private async Task Search()
    {
        problem.IsOpen = false;
        try
        {
            var (items, total) = await EStatementsApi.DispatchesAsync(App.Api, Values(), page, PageSize);
            rows = items;
            // For example, page 2 with 30 rows and a total of 130 gives 2*50+1 = 101 and 100+30 =
            // 130, shown as "101 - 130 of 130".
            count.Text = total == 0
                ? "No statements for this month yet."
                : $"{page * PageSize + 1} - {page * PageSize + rows.Count} of {total}";
            await list.ReloadAsync();
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
    }

    private async Task Export(bool pdf)
    {
        try
        {
            var bytes = await EStatementsApi.ExportDispatchesAsync(App.Api, Values(), pdf);
            await FilePreview.ShowAsync(XamlRoot, "E-Statement Dispatches", pdf, bytes);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException
            or TaskCanceledException or IOException)
        {
            // I/O errors are caught here too, and only the exception's message is shown.
            FormLayout.Show(problem, error.Message);
        }
    }
}
