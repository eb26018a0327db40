/*
 * Lists provisioning runs from the accounting setup API as cards and lets the user create a run,
 * view its lines, post or view its journal entries, and recreate a run that is not yet posted,
 * each action shown only with its permission. Every list load refills the runs dictionary, and the
 * recreate handler and the lines dialog read a run's posted state from it, so they see the state
 * as of the last load. The handlers return true only after calling an API that changes a run, and
 * false when the user cancels or only views.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class ProvisioningPage : Page
{
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true
    };
    /// <summary>
    /// Runs from the last load, keyed by Id; if two runs share an Id, the later one wins.
    /// </summary>
    private readonly Dictionary<long, ProvisioningRun> runs = [];

    public ProvisioningPage()
    {
        InitializeComponent();

        var list = new RecordList();
        list.Configure(
            async () =>
            {
                var items = await AccountingSetupApi.ProvisioningRunsAsync(App.Api);
                // Cleared first so a run gone from the server no longer answers lookups by card
                // id.
                runs.Clear();
                foreach (var r in items)
                    runs[r.Id] = r;

                // The card keeps the run Id so the view and recreate handlers can find the run in
                // runs.
                return items.Select(r => new RecordCard(
                    "Provisioning " + r.CreatedDate,
                    [r.JournalEntriesPosted ? "Journal Entries Posted" : "Not Posted"],
                    SetupLayout.Fields(("Created By", r.CreatedBy)),
                    r.Id)).ToList();
            },
            "No provisioning entries yet.",
            SetupLayout.Can("CREATE_PROVISIONENTRIES") ? "Create Provisioning Entry" : null,
            Add,
            card => ShowLines(card.Id),
            SetupLayout.Can("RECREATE_PROVISIONENTRIES") ? async card =>
            {
                // A card whose run is not in runs gives null here; null is not true, so that case
                // goes on to the confirm dialog.
                var run = runs.GetValueOrDefault(card.Id);
                if (run?.JournalEntriesPosted == true)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Already Posted",
                        "Journal entries for this run are posted, so it can no longer be recreated.");
                    return false;
                }
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Recreate Provisioning",
                    "Recalculate this provisioning entry from the current loan arrears?"))
                    return false;
                // True is returned only after this call, once the user has confirmed.
                await AccountingSetupApi.RecreateProvisioningAsync(App.Api, card.Id);
                return true;
            } : null,
            "View",     // show the lines
            "Recreate"  // recalculate from the current loan arrears
        );

        Content = SetupLayout.Wrap("Provisioning Entries", problem, list);
        // Runs stays empty until this first load, so lookups before it find no run.
        Loaded += async (_, _) => await list.ReloadAsync();
    }

    private async Task<bool> Add()
    {
        var date = new CalendarDatePicker { Header = "Date", Date = DateTimeOffset.Now };
        var post = new CheckBox { Content = "Create Journal Entries", IsChecked = true };
        if (!await Dialogs.FormAsync(XamlRoot, "Create Provisioning Entry", date, post))
            return false;
        // If the picker was cleared, today is used; IsChecked is a nullable bool, so only an
        // explicit tick asks for journal entries.
        await AccountingSetupApi.CreateProvisioningAsync(
            App.Api, date.Date?.Date ?? DateTime.Today, post.IsChecked == true);
        return true;
    }

    private async Task<bool> ShowLines(long id)
    {
        // Journal entries can only be created for a run that is not yet posted.
        bool canCreate = runs.GetValueOrDefault(id)?.JournalEntriesPosted == false
                         && SetupLayout.Can("CREATE_PROVISIONENTRIES");
        // A run missing from runs gives null, and null is not false, so canCreate is false and no
        // create button is offered.
        var lines = await AccountingSetupApi.ProvisioningLinesAsync(App.Api, id);
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        string[] head = ["Office", "Product", "Category", "Reserved (UGX)", "Liability Account", "Expense Account"];
        // One auto-width column per header, so six columns match the six cells of each row.
        foreach (string _ in head)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Cell(0, true, head);
        for (int i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Rows start at 1 because the header takes row 0; N0 rounds to whole units with group
            // separators, e.g. 1234567.8 shows as 1,234,568 in en-US.
            Cell(i + 1, false, [l.Office, l.Product, l.Category, l.Reserved.ToString("N0"), l.Liability, l.Expense]);
        }
        // An empty button text hides that button, and only one of the two buttons can show,
        // because one needs posted to be false and the other true.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Provisioning Entry",
            CloseButtonText = "Got it",
            PrimaryButtonText = canCreate ? "Create Journal Entries" : "",
            SecondaryButtonText = runs.GetValueOrDefault(id)?.JournalEntriesPosted == true
                ? "View Journal Entries" : ""
        };
        dialog.Content = lines.Count == 0
            ? new TextBlock { Text = "No loans needed provisioning." }
            : new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 480 };
        var result = await dialog.ShowAsync();
        // Viewing the journal changes nothing, so false is returned.
        if (result == ContentDialogResult.Secondary)
        {
            await ShowJournal(id);
            return false;
        }
        if (result != ContentDialogResult.Primary)
            return false;
        // Reached only through the Primary button, which shows only when canCreate holds.
        await AccountingSetupApi.PostProvisioningJournalAsync(App.Api, id);
        return true;

        // Bold header vs. plain row cells for the provisioning lines dialog.
        void Cell(int r, bool bold, string[] cells)
        {
            // Each call adds one row definition, and calls run from row 0 upward, so every r has a
            // row.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cells.Length; c++)
            {
                var text = new TextBlock
                {
                    Text = cells[c],
                    FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal
                };
                Grid.SetRow(text, r);
                Grid.SetColumn(text, c);
                grid.Children.Add(text);
            }
        }
    }

    // The journal transactions posted for one provisioning run.
    private async Task ShowJournal(long id)
    {
        JournalTransaction journal = await AccountingApi.ProvisioningJournalAsync(App.Api, id);
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        string[] head = ["Date", "Office", "GL Account", "Debit (UGX)", "Credit (UGX)"];
        foreach (string _ in head)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AllCell(0, true, head);
        // Each line fills either the debit or the credit column, depending on its Side.
        for (int i = 0; i < journal.Lines.Count; i++)
        {
            JournalLine l = journal.Lines[i];
            // A Side other than exactly Debit or Credit leaves both amount columns blank for that
            // line.
            AllCell(i + 1, false, [
                l.Date,
                l.Office,
                $"{l.GlCode} - {l.GlName}",
                l.Side == "Debit" ? l.Amount.ToString("N0") : "",
                l.Side == "Credit" ? l.Amount.ToString("N0") : ""]);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Provisioning Journal Entries",
            CloseButtonText = "Got it",
            Content = journal.Lines.Count == 0
                ? new TextBlock { Text = "No journal entries were posted." }
                : new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 480 }
        };
        await dialog.ShowAsync();

        // Journal entries grid — amounts (columns 3-4) right-aligned.
        void AllCell(int r, bool bold, string[] cells)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < cells.Length; c++)
            {
                var text = new TextBlock
                {
                    Text = cells[c],
                    FontWeight = bold ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                    HorizontalAlignment = c >= 3 ? Microsoft.UI.Xaml.HorizontalAlignment.Right : Microsoft.UI.Xaml.HorizontalAlignment.Left
                };
                Grid.SetRow(text, r);
                Grid.SetColumn(text, c);
                grid.Children.Add(text);
            }
        }
    }
}
