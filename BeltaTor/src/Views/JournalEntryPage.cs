/*
 * Shows one journal transaction and lets a permitted user reverse it. OnNavigatedTo takes the
 * transaction id, hosts the shared body panel in a ScrollViewer, then calls Load. Load rebuilds
 * the body: a back bar, the title, a grid of the non-empty facts and the lines table from Lines,
 * plus a Reverse button on the bar when allowed. Reverse sends the reversal, then opens the
 * reversing transaction as a new page or reloads this one. Request failures from Load and Reverse
 * go to Problem, which inserts an error bar under the back bar.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// One journal transaction, navigated to with its transaction id: its lines (account, debit,
/// credit, office, date), whether it is reversed, and Reverse for one that is not, which opens
/// the reversing transaction afterwards.
/// </summary>
public sealed partial class JournalEntryPage : Page
{
    private string transactionId = "";
    /// <summary>
    /// Kept across reloads so Load can clear and rebuild it in place.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 16, Padding = new Thickness(24) };

    public JournalEntryPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The cast requires a string parameter, which Reverse also passes when it opens the
        // reversing transaction.
        transactionId = (string)e.Parameter;
        // A new ScrollViewer is made on each navigation; Load only replaces the body's children.
        Content = new ScrollViewer { Content = body };
        await Load();
    }

    private async Task Load()
    {
        // Clearing also removes any error bar that Problem inserted on an earlier attempt.
        body.Children.Clear();
        var bar = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        bar.Children.Add(back);
        // The bar is added before the request, so Back stays usable when loading fails and the
        // page shows only the bar and the error.
        body.Children.Add(bar);
        try
        {
            var journal = await AccountingApi.JournalTransactionAsync(App.Api, transactionId);
            var title = new TextBlock { Text = "Transaction " + journal.TransactionId, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
            AutomationProperties.SetAutomationId(title, "JournalTransaction");
            body.Children.Add(title);

            // Created By comes from the first line alone; with no lines it is null and the loop
            // leaves that fact out.
            var facts = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 260, ItemHeight = 56 };
            (string, string?)[] rows =
            [
                ("Status", journal.Reversed ? "Reversed" : "Not Reversed"),
                ("Reference", journal.Reference), ("Comments", journal.Comments),
                ("Created By", journal.Lines.FirstOrDefault()?.CreatedBy),
            ];
            foreach (var (label, value) in rows)
            {
                // Null or empty values are skipped, so a transaction without a reference shows no
                // blank cell.
                if (!string.IsNullOrEmpty(value))
                    facts.Children.Add(new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = label, Opacity = 0.7, FontSize = 12 },
                            new TextBlock { Text = value, FontWeight = FontWeights.SemiBold },
                        },
                    });
            }
            body.Children.Add(facts);
            body.Children.Add(Lines(journal));

            // A missing session counts as no permission, and a transaction without lines is never
            // offered Reverse.
            if (!journal.Reversed && journal.Lines.Count > 0 && (App.Api.Session?.Can("REVERSE_JOURNALENTRY") ?? false))
            {
                var reverse = new Button { Content = "Reverse", Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 180, 35, 24)), HorizontalAlignment = HorizontalAlignment.Right };
                AutomationProperties.SetAutomationId(reverse, "JournalReverse");
                // Reverse catches the request errors itself and shows them through Problem.
                reverse.Click += async (_, _) => await Reverse();
                bar.Children.Add(reverse);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
    }

    /// <summary>The lines as a table, amounts (columns 3-4) right-aligned.</summary>
    private static FrameworkElement Lines(JournalTransaction journal)
    {
        if (journal.Lines.Count == 0)
            return new TextBlock { Text = "This transaction has no journal lines.", Opacity = 0.8 };
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        // The six headers make six Auto columns, and every data row passes six cells in the same
        // order, so indexes 3 and 4 in Cells are Debit and Credit.
        string[] head = ["Date", "Office", "GL Account", "Debit (UGX)", "Credit (UGX)", "Reversed"];
        foreach (string _ in head)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Cells(0, true, head);
        for (int i = 0; i < journal.Lines.Count; i++)
        {
            // Each line fills only the column named by its Side; a Side other than Debit or Credit
            // leaves both amount cells empty.
            JournalLine l = journal.Lines[i];
            // Row index is offset by one because row 0 holds the header.
            Cells(i + 1, false, [
                l.Date,
                l.Office,
                $"{l.GlCode} - {l.GlName}",
                l.Side == "Debit" ? l.Amount.ToString("N0") : "",
                l.Side == "Credit" ? l.Amount.ToString("N0") : "",
                l.Reversed ? "Yes" : "No"]);
        }
        // Only horizontal scrolling is enabled here, so a wide table scrolls sideways while the
        // page's own ScrollViewer handles height.
        return new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };

        // Each call adds one row definition, so calls must run in row order: the header is row 0
        // and line i goes to row i + 1, e.g. the first line to row 1.
        void Cells(int r, bool bold, string[] cells)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cells.Length; c++)
            {
                var text = new TextBlock
                {
                    Text = cells[c],
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                    HorizontalAlignment = c is 3 or 4 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                };
                Grid.SetRow(text, r);
                Grid.SetColumn(text, c);
                grid.Children.Add(text);
            }
        }
    }

    /// <summary>
    /// Asks for an optional comment, reverses the transaction, then opens the reversing one; a
    /// reply naming no reversal reloads this transaction instead.
    /// </summary>
    private async Task Reverse()
    {
        // Only a null answer stops here; any other text, an empty one included, is sent as the
        // comment.
        var comments = await Dialogs.AskTextAsync(XamlRoot, "Reverse Transaction", "Comments", "", required: false);
        if (comments is null) return;
        try
        {
            // The result is the reversing transaction's id, or null or empty when the reply names
            // none.
            var reversal = await AccountingApi.ReverseAsync(App.Api, transactionId, comments);
            // The dialog is awaited first, so the user sees it before the page changes.
            await Dialogs.DoneAsync(XamlRoot, "Transaction Reversed", $"Transaction {transactionId} was reversed.");
            // Opening a new page leaves this transaction on the back stack; the reload instead
            // re-reads this transaction and rebuilds the page in place.
            if (!string.IsNullOrEmpty(reversal))
                Frame.Navigate(typeof(JournalEntryPage), reversal);
            else
                await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
    }

    /// <summary>
    /// Index 1 puts the error just below the back bar, which Load always adds first.
    /// </summary>
    private void Problem(Exception ex) => body.Children.Insert(1, new InfoBar
    {
        Severity = InfoBarSeverity.Error,
        IsOpen = true,
        IsClosable = true,
        Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.",
    });
}
