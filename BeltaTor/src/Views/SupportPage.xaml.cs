/*
 * Builds a support-ticket page in code. It shows a list of tickets that can be searched and
 * filtered by status, plus a dialog for opening a new ticket. On navigation the controls are wired
 * up and the list is configured with Load as its data source. Search and status changes call
 * ReloadAsync, which runs Load again. Load fetches the tickets once into the cached field all,
 * refreshes the summary counts and filters in memory. NewTicket collects the form fields and
 * files, validates them, creates the ticket, clears the cache and opens the new ticket's page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

using Landedex.Core;
using BeltaTor.Controls;

namespace BeltaTor.Views;

public sealed partial class SupportPage : Page
{
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    readonly RecordList list = new();
    readonly TextBox search = new() { Header = "Search Tickets", PlaceholderText = "Subject or ticket number", MinWidth = 260 };
    readonly Microsoft.UI.Xaml.Controls.ComboBox status = new() { Header = "Status", MinWidth = 220 };
    readonly TextBlock summary = new() { Opacity = 0.8 };
    /// <summary>
    /// Cached tickets. A null value makes the next Load fetch them from the API.
    /// </summary>
    IReadOnlyList<global::Landedex.Core.SupportTicket>? all;

    public SupportPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(list, "SupportTickets");
        // "All" sits at index 0, so in Load a selected index i above 0 maps to Statuses[i - 1].
        status.ItemsSource = new[] { "All" }.Concat(global::Landedex.Core.SupportApi.Statuses.Select(s => s.Label)).ToList();
        status.SelectedIndex = 0;
        search.TextChanged += async (_, _) => await list.ReloadAsync();
        status.SelectionChanged += async (_, _) => await list.ReloadAsync();
        list.Configure(Load, "No support tickets yet.",
            SupportUi.CanWrite ? "New Ticket" : null, SupportUi.CanWrite ? NewTicket : null,
            card => { Frame.Navigate(typeof(SupportTicketPage), card.Kind); return Task.FromResult(false); },
            null, "Open", "Delete");
        var finders = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { search, status } };
        Content = ServicesLayout.Wrap("Support Tickets", problem, summary, finders, list);
        // Only API, HTTP and cancellation failures are caught and shown in the InfoBar. Any other
        // exception escapes this async void method.
        try { await list.ReloadAsync(); } catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    async Task<IReadOnlyList<RecordCard>> Load()
    {
        all ??= await global::Landedex.Core.SupportApi.SupportTicketsAsync(App.Api);
        // Every ticket not marked "resolved" counts as open, so waiting tickets are also open, and
        // resolved is the total minus open. For example, 5 tickets with 1 resolved and 2 waiting
        // give "4 open · 2 waiting for your reply · 1 resolved".
        var open = all.Count(t => t.StatusKey != "resolved");
        var waiting = all.Count(t => t.StatusKey == "waiting");
        summary.Text = all.Count == 0
            ? "" : $"{open} open · {waiting} waiting for your reply · {all.Count - open} resolved";
        // An index of 0 ("All") or -1 (nothing selected) means no status filter.
        var key = status.SelectedIndex <= 0 ? null : global::Landedex.Core.SupportApi.Statuses[status.SelectedIndex - 1].Key;
        // Removing "gl#" lets "GL#123" match number "123". Titles are compared in lower case, but
        // Number is compared unchanged against the lowered text.
        var text = search.Text.Trim().ToLowerInvariant().Replace("gl#", "");
        return all.Where(t => (key is null || t.StatusKey == key) && (text.Length == 0
            || t.Title.ToLowerInvariant().Contains(text) || t.Number.Contains(text)))
            .Select(t => new RecordCard(t.Reference + "  " + t.Title, [t.Status],
                [new("Category", t.Category.Length > 0 ? t.Category : "-"), new("Opened By", t.OpenedBy),
                 new("Updated", (t.Updated ?? t.Created)?.ToString("d MMM yyyy, HH:mm") ?? "")],
                0, t.Number)).ToList();
    }

    async Task<bool> NewTicket()
    {
        var title = new TextBox { Header = "Subject", MaxLength = 150 };
        var category = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Category", ItemsSource = global::Landedex.Core.SupportApi.Categories, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var area = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Product Area", ItemsSource = global::Landedex.Core.SupportApi.ProductAreas, HorizontalAlignment = HorizontalAlignment.Stretch };
        var money = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Customers' Money Affected", ItemsSource = new[] { "No", "Yes, Handled First" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var message = new TextBox
        {
            Header = "What Happened", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 140, MaxLength = 20000,
            PlaceholderText = "What you did, what you expected, what you saw, and the account or customer affected",
        };
        var files = new List<SupportUpload>();
        var picked = new StackPanel { Spacing = 4 };
        var fileProblems = new TextBlock { Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 180, 35, 24)), TextWrapping = TextWrapping.Wrap };
        var attach = new Button { Content = "Attach Screenshots or Documents" };
        attach.Click += async (_, _) =>
        {
            // Each pick is capped at the slots still free, MaxFiles minus the files already
            // attached. Repeated clicks add to the same list.
            var (added, problems) = await SupportUi.PickFilesAsync(SupportApi.MaxFiles - files.Count);
            files.AddRange(added);
            fileProblems.Text = string.Join(" ", problems);
            SupportUi.ShowPicked(picked, files);
        };
        var limits = new TextBlock { Text = "PDF, images, Word, Excel or text · 10 MB each · up to 5", FontSize = 12, Opacity = 0.7 };

        // If the dialog is dismissed, nothing is validated or sent.
        if (!await Dialogs.FormAsync(XamlRoot, "New Support Ticket",
            [title, category, area, money, message, attach, limits, picked, fileProblems]))
        {
            return false;
        }
        // Validation runs after the dialog has closed. If it fails, the form is not reopened and
        // the entered values are dropped.
        var problems = global::Landedex.Core.SupportApi.ValidateTicket(
            title.Text, category.SelectedItem as string, area.SelectedItem as string, message.Text);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Sent", string.Join(" ", problems));
            return false;
        }
        var created = await global::Landedex.Core.SupportApi.CreateSupportTicketAsync(
            App.Api, title.Text, category.SelectedItem! as string, area.SelectedItem! as string,
            money.SelectedIndex == 1, message.Text, files);
        // Clearing the cache makes the next Load fetch again, so the new ticket appears in the
        // list.
        all = null;
        Frame.Navigate(typeof(SupportTicketPage), created.Ticket.Number);
        return false;
    }
}
