/*
 * Builds a collection sheet of customers due to repay on a date in an office, lets the user edit
 * each line's amount and inclusion, and posts the sheet in one call. Generate fetches the lines
 * into the shared lines list, and Render draws one row per line, wiring each amount box and check
 * box straight back to its line object. Totals re-sums the included lines after every edit. Save
 * posts the list with the date and an optional payment type, then regenerates the sheet. API, HTTP
 * and cancellation failures are shown in the error bar.
 */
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

namespace BeltaTor.Views;

/// <summary>Individual Collection Sheet — customers due to repay, the amount to
/// collect per line, and submitting the whole sheet at once.</summary>
public sealed partial class CollectionSheetPage : Page
{
    private readonly ComboBox office = new() { Header = "Office", Width = 260, DisplayMemberPath = "Name" };
    private readonly ComboBox staff = new() { Header = "Loan Officer", Width = 260, DisplayMemberPath = "Name", PlaceholderText = "All" };
    private readonly CalendarDatePicker date = new() { Header = "Repayment Date", Width = 220, Date = DateTimeOffset.Now };
    private readonly ComboBox payment = new() { Header = "Payment Type", Width = 260, DisplayMemberPath = "Name", PlaceholderText = "Optional" };
    private readonly StackPanel sheet = new() { Spacing = 6 };
    private readonly TextBlock total = new() { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly Button save = new()
    {
        Content = "Submit",
        Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Generate, Render, Totals and Save all share this list. It starts empty, so Save before any
    /// sheet exists stops at its nothing-to-collect check.
    /// </summary>
    private IReadOnlyList<CollectionLine> lines = Array.Empty<CollectionLine>();

    public CollectionSheetPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(office, "SheetOffice");
        AutomationProperties.SetAutomationId(save, "SheetSave");
        AutomationProperties.SetAutomationId(total, "SheetTotal");

        var search = new Button
        {
            Content = "Generate Collection Sheet",
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        AutomationProperties.SetAutomationId(search, "SheetGenerate");
        search.Click += async (_, _) => await Generate();
        // The day's collected amounts per staff member open in their own page, reached from the
        // sheet they were collected on.
        var collected = new Button { Content = "Collected Amounts", VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(collected, "SheetCollected");
        collected.Click += (_, _) => Frame.Navigate(typeof(CollectedAmountsPage));
        save.Click += async (_, _) => await Save();
        // The staff list is replaced only after the fetch succeeds, so a failure keeps the
        // previous list and opens the error bar.
        office.SelectionChanged += async (_, _) =>
        {
            if (office.SelectedItem is not Option o) return;
            try
            {
                staff.ItemsSource = await GroupOps.GroupStaffAsync(App.Api, o.Id, GroupKind.Group);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        };

        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { office, staff, date, search, collected },
        };

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = "Individual Collection Sheet", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    problem, filters, sheet, total, payment, save,
                },
            },
        };

        // Offices and payment types load one after the other inside one try, so if the offices
        // fail, the payment types are not fetched either.
        Loaded += async (_, _) =>
        {
            try
            {
                office.ItemsSource = await Landedex.Core.ClientsApi.OfficesAsync(App.Api);
                payment.ItemsSource = await ClientCharges.PaymentTypesAsync(App.Api);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        };
    }

    private async System.Threading.Tasks.Task Generate()
    {
        if (office.SelectedItem is not Option o) { Show("Choose the office."); return; }
        problem.IsOpen = false;
        try
        {
            // The lines are replaced only after the call succeeds, so a failed fetch keeps the
            // earlier sheet and its edits on screen. A cleared date picker falls back to today.
            lines = await CollectionsApi.CollectionSheetAsync(App.Api, o.Id, date.Date?.Date ?? DateTime.Today,
                (staff.SelectedItem as Option)?.Id);
            Render();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    private void Render()
    {
        sheet.Children.Clear();
        // Submit and the payment type picker are shown only when there is a line to post.
        save.Visibility = payment.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (lines.Count == 0)
        {
            sheet.Children.Add(new TextBlock { Text = "Nothing is due from customers of this office on this date.", Opacity = 0.8 });
            // An empty sheet clears the totals text instead of showing zeros.
            total.Text = "";
            return;
        }
        // The header passes no amount or check box, so column 0 stays empty and column 4 gets the
        // Collected heading.
        Grid header = Row("Customer", "Account", "Due (UGX)", null, null, header: true);
        sheet.Children.Add(header);
        foreach (CollectionLine line in lines)
        {
            // The box starts from the line's suggested collection amount.
            var amount = new AmountBox { Width = 160, Text = line.Collect.ToString("N0") };
            // Each handler captures its own line, so edits write straight into the objects that
            // Save later posts. A box holding no readable amount counts as 0.
            amount.TextChanged += (_, _) => { line.Collect = amount.Amount ?? 0; Totals(); };
            var include = new CheckBox { IsChecked = line.Include, MinWidth = 0 };
            include.Checked += (_, _) => { line.Include = true; Totals(); };
            include.Unchecked += (_, _) => { line.Include = false; Totals(); };
            // The account cell reads "Loan" or "Savings" followed by the account.
            sheet.Children.Add(Row(line.Client, (line.IsLoan ? "Loan" : "Savings") + " " + line.Account,
                line.Due.ToString("N0"), amount, include, header: false));
        }
        // Fills the totals once for the freshly drawn sheet, since no handler has fired yet.
        Totals();
    }

    private static Grid Row(string client, string account, string due, FrameworkElement? amount, FrameworkElement? include, bool header)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        // The five columns hold the check box, customer, account, due amount and collected amount.
        double[] widths = { 40, 220, 260, 120, 170 };
        foreach (double w in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });

        void Add(UIElement e, int c) { Grid.SetColumn((FrameworkElement)e, c); grid.Children.Add(e); }

        if (include != null) Add(include, 0);
        Add(new TextBlock { Text = client, VerticalAlignment = VerticalAlignment.Center, FontWeight = header ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal }, 1);
        Add(new TextBlock { Text = account, VerticalAlignment = VerticalAlignment.Center, FontWeight = header ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal }, 2);
        Add(new TextBlock { Text = due, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, FontWeight = header ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal }, 3);
        // Render supplies an amount box for every data row, and the header row gets the Collected
        // heading in this slot.
        Add(amount ?? new TextBlock { Text = header ? "Collected (UGX)" : "", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, 4);
        return grid;
    }

    private void Totals()
    {
        // Only ticked lines count. For example, an included loan at 50,000, an included savings
        // line at 20,000 and an excluded loan at 10,000 give "Loans 50,000 · Savings 20,000 ·
        // Total 70,000 UGX".
        var chosen = lines.Where(l => l.Include).ToList();
        total.Text = $"Loans {chosen.Where(l => l.IsLoan).Sum(l => l.Collect):N0} · Savings {chosen.Where(l => !l.IsLoan).Sum(l => l.Collect):N0} · Total {chosen.Sum(l => l.Collect):N0} UGX";
    }

    private async System.Threading.Tasks.Task Save()
    {
        // At least one line must be both included and above zero, so a sheet of only zero or
        // negative included amounts is refused.
        if (!lines.Any(l => l.Include && l.Collect > 0))
        {
            Show("Nothing to collect: every line is left out or zero.");
            return;
        }
        // The confirmation repeats the current totals text, and declining returns without posting.
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Submit Collection Sheet",
                "Post these collections? " + total.Text)) return;
        // The button stays disabled for the whole post and reload so a second click cannot submit
        // the sheet again, and finally re-enables it whether the post succeeds or fails.
        save.IsEnabled = false;
        try
        {
            // The full list is passed, left-out lines included, each with its Include flag and
            // edited Collect amount. The payment type id is null when none is chosen.
            await CollectionsApi.SaveCollectionSheetAsync(App.Api, lines,
                date.Date?.Date ?? DateTime.Today, (payment.SelectedItem as Option)?.Id);
            await Dialogs.DoneAsync(XamlRoot, "Collections Posted", "The collection sheet was saved.");
            // Refetches the sheet for the current filters, which replaces the edited lines.
            // Generate handles its own failures.
            await Generate();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        finally { save.IsEnabled = true; }
    }

    /// <summary>
    /// API errors show their own message, and connection failures and timeouts share one generic
    /// message.
    /// </summary>
    private void Show(Exception ex) =>
        Show(ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.");

    /// <summary>
    /// Setting IsOpen again reopens a bar the user closed, so each new problem is seen.
    /// </summary>
    private void Show(string message) { problem.Message = message; problem.IsOpen = true; }
}
