/*
 * Shows one support ticket, named by the navigation parameter, and rebuilds the whole view from
 * each detail the API returns. A 30-second timer reloads quietly, skipping any tick while a reply
 * is being sent. Reply text and picked files live in page fields, so each rebuilt composer shows
 * them again; a successful reply clears both before the returned detail is drawn. Resolve and
 * reopen ask for confirmation, then draw the detail the command returns. Failures from loading,
 * opening attachments, replying or commands go to the error bar, except during quiet reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// One ticket, its whole conversation, the buttons for resolving or reopening
/// it, and a composer. Reads the ticket again on a timer, so a reply that
/// arrives from the helpdesk shows here without opening the page again.
/// </summary>
public sealed partial class SupportTicketPage : Page
{
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly StackPanel host = new() { Spacing = 14 };
    /// <summary>
    /// Started on arrival and stopped when the page is left, so reloads run only while the ticket
    /// is on screen.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Files picked for the next reply. They survive page rebuilds and are cleared only after a
    /// reply is sent successfully.
    /// </summary>
    private readonly List<SupportUpload> files = [];
    private string draft = "";
    private string number = "";
    /// <summary>
    /// True while a reply request is in flight. Timer ticks skip their reload then, so a quiet
    /// rebuild cannot replace the composer mid-send.
    /// </summary>
    private bool sending;

    public SupportTicketPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // A missing or non-string parameter leaves the number empty, and that empty value is still
        // passed to every API call.
        number = e.Parameter as string ?? "";
        Content = ServicesLayout.Wrap("Support Ticket", problem, host);

        // Timer reloads are quiet, so a failing network does not reopen the error bar every 30
        // seconds.
        refresh.Tick += async (_, _) => { if (!sending) await Load(quiet: true); };
        refresh.Start();
        // The first load is not quiet, so a failure to fetch the ticket is shown.
        await Load(quiet: false);
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e) => refresh.Stop();

    private async Task Load(bool quiet)
    {
        // Only API, HTTP and cancellation failures are caught here; any other exception
        // propagates.
        try { Show(await SupportApi.SupportTicketAsync(App.Api, number)); }
        catch (Exception err) when (err is ApiException or HttpRequestException or TaskCanceledException)
        { if (!quiet) FormLayout.Show(problem, err); }
    }

    private void Show(SupportDetail d)
    {
        var t = d.Ticket;
        // Every load rebuilds the whole page; the reply being typed lives on the page as the picked
        // files do, so the new composer shows it again.
        host.Children.Clear();

        // headline
        var headline = new StackPanel { Spacing = 2 };
        headline.Children.Add(new TextBlock
        {
            Text = t.Reference,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"]
        });
        headline.Children.Add(new TextBlock
        {
            Text = t.Title,
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap
        });

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(headline);
        var badge = SupportUi.Badge(t.Status, t.StatusKey);
        Grid.SetColumn(badge, 1);
        row.Children.Add(badge);
        host.Children.Add(row);

        // An empty or null category or product area shows "-", and a missing open time shows an
        // empty string. The Resolved row is spread in only when Closed has a value; otherwise an
        // empty array adds nothing.
        host.Children.Add(ServicesLayout.Fields(
        [
            new("Category", t.Category is { Length: > 0 } a ? a : "-"),
            new("Product Area", t.ProductArea is { Length: > 0 } b ? b : "-"),
            new("Opened By", t.OpenedBy),
            new("Opened", t.Created?.ToString("d MMM yyyy, HH:mm") ?? ""),
            .. t.Closed is { } c ? new KeyValuePair<string, string>[] { new("Resolved", c.ToString("d MMM yyyy, HH:mm")) } : System.Array.Empty<KeyValuePair<string, string>>()
        ], "SupportTicketFields"));

        // Only the "waiting" status key adds this prompt, which appears above the conversation.
        if (t.StatusKey == "waiting")
            host.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                IsOpen = true,
                IsClosable = false,
                Message = "Landedex Support needs more details from you. Reply below."
            });

        if (SupportUi.CanWrite)
        {
            // When both flags are true, the button resolves: the label and the command both test
            // CanResolve first.
            if (d.CanResolve || d.CanReopen)
            {
                var action = new Button
                {
                    Content = d.CanResolve ? "Mark as Resolved" : "Reopen",
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // The command and reference are captured from this detail, so a later rebuild
                // creates a new button with fresh values.
                action.Click += async (_, _) => await Command(d.CanResolve ? "resolve" : "reopen", t.Reference);
                host.Children.Add(action);
            }
        }

        foreach (var message in d.Messages)
            host.Children.Add(Bubble(message));

        // There are three outcomes. If the user can reply and write, the composer is shown. If the
        // user cannot reply, a resolved notice appears whose wording depends on CanReopen. If the
        // user can reply but cannot write, nothing is added.
        if (d.CanReply && SupportUi.CanWrite)
            host.Children.Add(Composer());
        else if (!d.CanReply)
            host.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Success,
                IsOpen = true,
                IsClosable = false,
                Message = (d.CanReopen
                    ? "This ticket is resolved. Reopen it within 7 days if the problem is back."
                    : "This ticket is resolved. For a new problem, open a new ticket and mention " + t.Reference + ".")
            });
    }

    /// <summary>One message; ours to the right so it reads as a conversation.</summary>
    private FrameworkElement Bubble(SupportMessage m)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = m.Author + "   " + (m.Created?.ToString("d MMM, HH:mm") ?? ""),
            FontSize = 12,
            Opacity = 0.75,
            FontWeight = FontWeights.SemiBold
        });
        stack.Children.Add(new TextBlock
        {
            Text = m.Body,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        });

        if (m.Files.Count > 0)
        {
            var attachments = new WrapPanel();
            foreach (var f in m.Files)
            {
                var open = new Button
                {
                    Content = f.Name + "  (" + SupportApi.FileSize(f.Size) + ")",
                    Margin = new Thickness(0, 0, 6, 6)
                };
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(open, "Open " + f.Name);
                open.Click += async (_, _) =>
                {
                    // The file is downloaded again on every click, using the page's ticket number,
                    // and then handed to the viewer. Failures go to the page's error bar.
                    try { var bytes = await SupportApi.SupportFileAsync(App.Api, number, f); await SupportUi.OpenAsync(XamlRoot, f.Name, f.IsImage, f.IsPdf, bytes); }
                    catch (Exception err) when (err is ApiException or HttpRequestException or TaskCanceledException)
                    { FormLayout.Show(problem, err); }
                };
                attachments.Children.Add(open);
            }
            stack.Children.Add(attachments);
        }

        // CornerRadius runs top-left, top-right, bottom-right, bottom-left. Support messages sit
        // left with a sharp bottom-left corner, and the user's own sit right with a sharp
        // bottom-right corner.
        return new Border
        {
            Child = stack,
            Padding = new Thickness(14, 10, 14, 10),
            MaxWidth = 720,
            CornerRadius = m.FromLandedex
                ? new CornerRadius(12, 12, 12, 4)
                : new CornerRadius(12, 12, 4, 12),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Brush)Application.Current.Resources[
                m.FromLandedex ? "CardBackgroundFillColorDefaultBrush" : "SystemFillColorSuccessBackgroundBrush"],
            HorizontalAlignment = m.FromLandedex ? HorizontalAlignment.Left : HorizontalAlignment.Right
        };
    }

    private FrameworkElement Composer()
    {
        var message = new TextBox
        {
            Header = "Your Reply",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 100,
            MaxLength = 20000,
            Text = draft
        };
        // The draft is kept on every keystroke, so a timer rebuild restores exactly what was
        // typed.
        message.TextChanged += (_, _) => draft = message.Text;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(message, "SupportReply");

        var picked = new StackPanel { Spacing = 4 };
        var fileProblems = new TextBlock
        {
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xB4, 0x23, 0x18)),
            TextWrapping = TextWrapping.Wrap
        };
        SupportUi.ShowPicked(picked, files);

        var attach = new Button { Content = "Attach Files" };
        attach.Click += async (_, _) =>
        {
            // Only the remaining slots are offered. With 2 files already picked, the picker may
            // add at most MaxFiles minus 2.
            var (added, problems) = await SupportUi.PickFilesAsync(SupportApi.MaxFiles - files.Count);
            files.AddRange(added);
            // This replaces the previous messages, so a pick with no problems clears old ones.
            fileProblems.Text = string.Join(" ", problems);
            SupportUi.ShowPicked(picked, files);
        };

        var send = new Button
        {
            Content = "Send Reply",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Right
        };
        send.Click += async (_, _) =>
        {
            // Whitespace-only text with no files sends nothing. Files alone can be sent with a
            // blank message.
            if (message.Text.Trim().Length == 0 && files.Count == 0) return;
            // Set before the request so timer ticks stop reloading until the finally block clears
            // it.
            sending = true;
            send.IsEnabled = false;
            // Files and draft are cleared before Show, so the rebuilt composer starts empty. The
            // old send button is discarded with its composer instead of being re-enabled. On
            // failure the button is re-enabled and the text and files stay for another try.
            try { var detail = await SupportApi.ReplySupportAsync(App.Api, number, message.Text, files); files.Clear(); draft = ""; Show(detail); }
            catch (Exception err) when (err is ApiException or HttpRequestException or TaskCanceledException)
            { FormLayout.Show(problem, err); send.IsEnabled = true; }
            finally { sending = false; }
        };

        var limit = new TextBlock
        {
            Text = "PDF, images, Word, Excel or text · 10 MB each · up to 5",
            FontSize = 12,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center
        };

        return new StackPanel
        {
            Spacing = 8,
            Children =
            {
                message,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { attach, limit } },
                picked,
                fileProblems,
                send
            }
        };
    }

    /// <summary>
    /// Cancelling the dialog returns without any request. On success the returned detail rebuilds
    /// the page, which may swap the resolve and reopen buttons.
    /// </summary>
    private async Task Command(string command, string reference)
    {
        var resolve = command == "resolve";
        if (!await Dialogs.ConfirmAsync(XamlRoot,
            resolve ? "Mark as Resolved" : "Reopen Ticket",
            resolve ? "Mark " + reference + " as resolved? Landedex Support is told the problem is fixed."
                        : "Reopen " + reference + "? Landedex Support picks it up again."))
            return;

        try { Show(await SupportApi.SupportCommandAsync(App.Api, number, command)); }
        catch (Exception err) when (err is ApiException or HttpRequestException or TaskCanceledException)
        { FormLayout.Show(problem, err); }
    }
}
