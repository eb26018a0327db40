/*
 * Shows one day's collected amounts for an office as a two-column table of staff and amount, with
 * a total line above it. When the page loads the offices are fetched, and choosing an office
 * fetches its staff into the second list. The Show button runs LoadRows with the chosen office,
 * the date and an optional staff member. Each API call catches API, HTTP and cancellation failures
 * and sends them to the warning bar through the two Show overloads.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Daily Collected Amounts, for a chosen staff member or every one in
/// an office (/get-collected-amounts).</summary>
public sealed partial class CollectedAmountsPage : Page
{
    private readonly ComboBox office = new() { Header = "Office", Width = 260, DisplayMemberPath = "Name" };
    /// <summary>
    /// If no staff member is selected, a null id goes to the report call, which the placeholder
    /// presents as all staff.
    /// </summary>
    private readonly ComboBox staff = new() { Header = "Staff", Width = 260, DisplayMemberPath = "Name", PlaceholderText = "All staff" };
    private readonly CalendarDatePicker date = new() { Header = "Date", Width = 220, Date = DateTimeOffset.Now };
    private readonly TextBlock total = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
    private readonly StackPanel rows = new() { Spacing = 6 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Warning, IsClosable = true };

    public CollectedAmountsPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(office, "CollectedOffice");
        AutomationProperties.SetAutomationId(total, "CollectedTotal");

        var show = new Button { Content = "Show", VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(show, "CollectedShow");
        show.Click += async (_, _) => await LoadRows();
        // Each office change replaces the staff list only after the fetch succeeds, so a failed
        // fetch leaves the previous list in place and opens the warning bar.
        office.SelectionChanged += async (_, _) =>
        {
            if (office.SelectedItem is not Option o) return;
            try { staff.ItemsSource = await GroupOps.GroupStaffAsync(App.Api, o.Id, GroupKind.Group); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        };

        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { office, staff, date, show } };
        // Opened from the collection sheet, so Back returns to it.
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                Children =
                {
                    back,
                    new TextBlock { Text = "Collected Amounts", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    problem, filters, total, rows,
                },
            },
        };

        // Until this fetch succeeds the office list is empty, and pressing Show only reports that
        // an office must be chosen.
        Loaded += async (_, _) =>
        {
            try
            {
                office.ItemsSource = await Landedex.Core.ClientsApi.OfficesAsync(App.Api);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        };
    }

    private async System.Threading.Tasks.Task LoadRows()
    {
        if (office.SelectedItem is not Option o) { Show("Choose the office."); return; }
        problem.IsOpen = false;
        // Rows are cleared before the request, so a failed request leaves an empty table while the
        // total keeps its earlier text.
        rows.Children.Clear();
        try
        {
            // A cleared date picker yields null and falls back to today, and .Date drops the time
            // of day so only the calendar day is sent.
            var rep = await CollectionsApi.CollectedAmountsAsync(App.Api, o.Id, date.Date?.Date ?? DateTime.Today,
                (staff.SelectedItem as Option)?.Id);
            // The header is built with the same cell helper as the data rows so both columns line
            // up, then made semibold.
            TextBlock head = Amount(0, "Staff");
            TextBlock amountHeading = Amount(1, "Collected amount");
            head.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            amountHeading.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            // Both cells go into one Grid with no column definitions. Amount's left margin of
            // column × 272 (its 260 width plus the 12 spacing of the filter row) places the amount
            // cell beside the name.
            rows.Children.Add(new Grid { Children = { head, amountHeading } });
            foreach (CollectionStaff s in rep.Staff)
            {
                TextBlock name = Amount(0, s.Name);
                TextBlock value = Amount(1, s.Total.ToString("N0"));
                rows.Children.Add(new Grid { Children = { name, value } });
            }
            // The header row is taken off the child count, so a report with three staff gives four
            // rows and reads "3 staff".
            total.Text = $"Total collected: {rep.Total:N0} UGX · {rows.Children.Count - 1} staff";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    /// <summary>
    /// One cell of the two-column table: column 0 the staff member, column 1 the amount, each in a
    /// lane as wide as the filters above it, amounts aligned right.
    /// </summary>
    private static TextBlock Amount(int column, string text) => new()
    {
        Text = text, Width = 260, Margin = new Thickness(column * 272, 0, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis,
        TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right,
    };

    /// <summary>
    /// API errors carry a message that is shown as is, while HTTP failures and timeouts get one
    /// generic connection message.
    /// </summary>
    private void Show(Exception ex) =>
        Show(ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.");

    /// <summary>
    /// Setting IsOpen again reopens a bar the user closed, so each new problem is seen.
    /// </summary>
    private void Show(string message) { problem.Message = message; problem.IsOpen = true; }
}
