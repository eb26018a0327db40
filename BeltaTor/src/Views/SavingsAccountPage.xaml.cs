/*
 * Shows one savings account and runs every operation on it. OnNavigatedTo takes the account id,
 * sets up the charges list and calls Load, which fetches the account and rebuilds the header,
 * detail rows, transactions and action controls from the account's stage and the session's
 * permissions. Every action button and menu entry runs through Guard, which reloads the account
 * when the action returns true and turns API, network and cancellation failures into the Problem
 * message. Actions that need input go through Form, whose Confirm button stays disabled until a
 * completeness check passes. The tab handlers switch between transactions, charges and one shared
 * Extra panel.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Landedex.Core;
using BeltaTor.Controls;

namespace BeltaTor.Views;

/// <summary>One savings account, and every way to act on it.</summary>
public sealed partial class SavingsAccountPage : Microsoft.UI.Xaml.Controls.Page
{
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Danger = new(
        Windows.UI.Color.FromArgb(255, 180, 35, 24));

    /// <summary>
    /// Set from the navigation parameter before the first Load and used by every API call on the
    /// page.
    /// </summary>
    private long id;
    /// <summary>
    /// The last account Load fetched. It stays null until a load succeeds, so messages read
    /// AccountNo through ?. and interpolate an empty string while it is missing.
    /// </summary>
    private SavingsAccount? account;

    public SavingsAccountPage()
    {
        this.InitializeComponent();

        // Who was placed as a signatory is managed by whoever manages mandates.
        var session = App.Api.Session;
        // A null session leaves the tab shown. Otherwise the tab is hidden only when the session
        // lacks both the mandate read permission and the blanket read permission.
        if (session is not null
            && !session.Can("READ_ACCOUNTMANDATE")
            && !session.Permissions.Contains("ALL_FUNCTIONS_READ"))
        {
            SignatoriesTab.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// With no session every check is false, so every permission-gated control is left out.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    private void OnBack(object sender, RoutedEventArgs e) => Frame.GoBack();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // This is an unboxing cast, so the parameter must be a boxed long or it throws before
        // anything loads.
        id = (long)e.Parameter;
        // Each charge handler is passed only when its permission is held and is null otherwise.
        // The fetch lambda reads the id field when it runs.
        ChargesList.Configure(
            () => SavingsOps.SavingsChargesAsync(App.Api, id),
            "No charges on this account.",
            "Add Charge", Can("CREATE_SAVINGSACCOUNTCHARGE") ? AddCharge : null,
            Can("PAY_SAVINGSACCOUNTCHARGE") ? PayCharge : null,
            Can("WAIVE_SAVINGSACCOUNTCHARGE") ? WaiveCharge : null,
            "Pay", "Waive");
        // Load catches its own API, network and cancellation failures, which matters because this
        // async void handler has no caller to receive them.
        await Load();
    }

    private async Task Load()
    {
        // Hidden again in finally, so the indicator clears whether the fetch succeeds or throws.
        Busy.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        try
        {
            // The field is assigned only when the fetch returns. On failure the previous account,
            // header and detail rows stay as they were.
            var a = account = await SavingsApi.SavingsAccountAsync(App.Api, id);
            Product.Text = a.Product;
            Status.Text = a.Status;
            // Rows are rebuilt on every load. Add skips empty values, so a missing field leaves no
            // blank row.
            Details.Children.Clear();
            Add("Account Number", a.AccountNo);
            Add("Customer", a.Customer);
            Add("Balance (UGX)", a.Balance);
            Add("Available Balance (UGX)", a.Available);
            Transactions.ItemsSource = a.Transactions;
            // Reached only after a successful fetch, so a failed first load leaves the header in
            // its initial state.
            Header.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // Rebuilt on each load so the offered actions follow stage changes, for example from
            // pending to active after approval.
            ShowActions(a);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        finally { Busy.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; }
    }

    /// <summary>
    /// The actions the account's stage allows. Deposit and withdrawal are set out
    /// as buttons beside them.
    /// </summary>
    private void ShowActions(SavingsAccount a)
    {
        // Cleared first because this runs after every successful Load. Without the clear, buttons
        // would pile up on each reload.
        Actions.Children.Clear();
        if (a.Stage == SavingsStage.Active)
        {
            // Both use the same Transact form and differ only in the label and the command string
            // sent.
            if (Can("DEPOSIT_SAVINGSACCOUNT")) Button("Deposit", () => Transact("Deposit", "deposit"), accent: true);
            if (Can("WITHDRAWAL_SAVINGSACCOUNT")) Button("Withdrawal", () => Transact("Withdrawal", "withdrawal"), accent: true);
        }

        var menu = new List<ActionPanel.Entry>();
        // Stage actions come from SavingsOps, filtered through Can. Each one asks for its own
        // inputs in Run.
        foreach (var action in SavingsOps.ActionsFor(a.Stage, Can))
        {
            // foreach gives each iteration a fresh variable, so each closure runs its own action
            // and not the last one.
            menu.Add(new(action.Label, () => Guard(() => Run(action))));
        }
        // The mobile money entries reuse the deposit and withdrawal permissions and are offered
        // only on an active account.
        if (a.Stage == SavingsStage.Active && Can("DEPOSIT_SAVINGSACCOUNT"))
            Menu(menu, MobileMoneyStart.SavingsDeposit.Title, () => MobileMoney(MobileMoneyStart.SavingsDeposit));
        if (a.Stage == SavingsStage.Active && Can("WITHDRAWAL_SAVINGSACCOUNT"))
            Menu(menu, MobileMoneyStart.SavingsWithdrawal.Title, () => MobileMoney(MobileMoneyStart.SavingsWithdrawal));
        if (a.Stage == SavingsStage.Active && Can("CREATE_ACCOUNTTRANSFER"))
            Menu(menu, "Transfer Funds", () => { Frame.Navigate(typeof(TransferPage), new TransferRef(id, 2)); return Task.FromResult(false); });
        if (a.Stage == SavingsStage.Active && Can("CLOSE_SAVINGSACCOUNT")) Menu(menu, "Close", Close, danger: true);
        // Pending applications get modify and delete. Active accounts get close.
        if (a.Stage == SavingsStage.Pending && Can("UPDATE_SAVINGSACCOUNT")) Menu(menu, "Modify Application", Modify);
        if (a.Stage == SavingsStage.Pending && Can("DELETE_SAVINGSACCOUNT")) Menu(menu, "Delete", Delete, danger: true);
        // Added for every stage. It returns false because exporting changes nothing, and it falls
        // back to the id as the label when no account number is known.
        Menu(menu, "Export Transactions", async () =>
        {
            await ReportFiles.ExportTransactionsAsync(XamlRoot, "Client Savings Transactions",
                "R_savingsId", id, account?.AccountNo ?? id.ToString());
            return false;
        });
        // The record reference carries the client id and this account id, with the other two slots
        // left null.
        if (FormCards.CanOpen) Menu(menu, "Forms", async () =>
        {
            Frame.Navigate(typeof(RecordFormsPage),
                new RecordFormsRef($"{a.Product} {a.AccountNo}", "savings", new(a.ClientId, null, id, null)));
            return await Task.FromResult(false);
        });
        if (menu.Count == 0) return;

        Actions.Children.Add(ActionPanel.Create("Savings Actions", menu,
            RecordActions.Account, RecordActions.AccountGroups, "Money In and Out", "SavingsMore"));
    }

    /// <summary>
    /// Wraps the action in Guard so menu entries share the reload-on-true rule and the error
    /// display.
    /// </summary>
    private void Menu(List<ActionPanel.Entry> menu, string label, Func<Task<bool>> action, bool danger = false)
    {
        menu.Add(new(label, () => Guard(action)));
    }

    /// <summary>
    /// The automation id is "Savings" plus the label without spaces, so "Deposit" gives
    /// SavingsDeposit.
    /// </summary>
    private void Button(string label, Func<Task<bool>> action, bool accent = false)
    {
        var button = new Button { Content = label };
        if (accent) button.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button, "Savings" + label.Replace(" ", ""));
        // The click lambda is async void. Guard shows the three handled exception kinds, and any
        // other exception propagates out of the handler.
        button.Click += async (_, _) => await Guard(action);
        Actions.Children.Add(button);
    }

    /// <summary>Hands a movement to Mobile Money with this account as the source or destination.</summary>
    private async Task<bool> MobileMoney(MobileMoneyStart.Kind kind) => await MobileMoneyStart.RunAsync(
        XamlRoot, kind, id, Product.Text + " " + account?.AccountNo,
        await MobileMoneyStartApi.AccountHolderMobileAsync(App.Api, "savingsaccounts", id), null);

    /// <summary>
    /// Returning true means the account changed and is fetched again. Returning false, as on
    /// cancel, skips the reload. Only API, HTTP and cancellation exceptions are shown; others
    /// propagate.
    /// </summary>
    private async Task Guard(Func<Task<bool>> action)
    {
        try { if (await action()) await Load(); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    /// <summary>
    /// Defaults to the current local date and time.
    /// </summary>
    private CalendarDatePicker DateField(string label) => new()
    { Header = label, Date = DateTimeOffset.Now, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };

    /// <summary>Shows a form and keeps Confirm disabled until the operator has said what they want to do.</summary>
    private async Task<bool> Form(string heading, FrameworkElement[] fields, Func<bool> complete)
    {
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        foreach (var f in fields) panel.Children.Add(f);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = heading,
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Rechecks completeness on text, selection and date changes. A field of any other type
        // triggers no recheck when it changes.
        void Refresh() => dialog.IsPrimaryButtonEnabled = complete();
        foreach (var f in fields)
        {
            if (f is TextBox tb) tb.TextChanged += (_, _) => Refresh();
            if (f is ComboBox cb) cb.SelectionChanged += (_, _) => Refresh();
            if (f is CalendarDatePicker dp) dp.DateChanged += (_, _) => Refresh();
        }
        // Run once before the dialog opens so Confirm starts in the right state.
        Refresh();
        return await Dialogs.ShowConfirmedAsync(dialog);
    }

    /// <summary>
    /// Formats with the invariant culture so month and day are always two digits and the separators
    /// ignore the user's locale. The ! relies on callers having required a date.
    /// </summary>
    private static string Day(CalendarDatePicker picker) => picker.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Asks what this action needs — a date, a payment type, a note — and runs it.
    /// </summary>
    private async Task<bool> Run(SavingsAction action)
    {
        var heading = action.Label + ": " + Product.Text;
        // A date field is built only when the action defines one, and it is labelled from
        // DateLabel.
        var date = action.DateField is null ? null : DateField(action.DateLabel);
        // Created even when not shown, so its empty Text is passed when the action asks for no
        // note.
        var note = new TextBox { Header = "Note" };

        var fields = new List<FrameworkElement>();
        if (date is not null) fields.Add(date);
        ComboBox? type = null;
        if (action.AsksPaymentType)
        {
            // Payment types are fetched on each run. The first one is preselected, and nothing is
            // selected when the list is empty.
            var types = await ClientCharges.PaymentTypesAsync(App.Api);
            type = new ComboBox
            {
                Header = "Payment Type", ItemsSource = types, DisplayMemberPath = "Name",
                SelectedIndex = types.Count > 0 ? 0 : -1, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            };
            fields.Add(type);
        }
        if (action.AsksNote) fields.Add(note);

        // An action that asks for nothing is only confirmed.
        if (fields.Count == 0)
        {
            // With no fields there is no form, only a yes or no dialog.
            if (!await Dialogs.ConfirmAsync(XamlRoot, heading,
                    $"{action.Label} on account {account?.AccountNo}?")) return false;
        }
        else if (!await Form(heading, fields.ToArray(), () => date is null || date.Date is not null)) return false;

        // The date is sent only when a date field was shown. The payment type id is sent only when
        // the selected item is an Option.
        await SavingsOps.RunAsync(App.Api, id, action,
            date is null ? null : Day(date), note.Text, (type?.SelectedItem as Option)?.Id);
        await Dialogs.DoneAsync(XamlRoot, action.Label, $"{action.Label} is done for account {account?.AccountNo}.");
        // True makes Guard reload the account.
        return true;
    }

    private async Task<bool> Transact(string label, string command)
    {
        // All four fields are always shown. Only the amount and the date are required.
        var date = DateField("Transaction Date");
        var amount = new AmountBox { Header = "Transaction Amount (UGX)" };
        var types = await ClientCharges.PaymentTypesAsync(App.Api);
        var type = new ComboBox
        {
            Header = "Payment Type", ItemsSource = types, DisplayMemberPath = "Name",
            SelectedIndex = types.Count > 0 ? 0 : -1, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        var note = new TextBox { Header = "Note" };
        // A null Amount fails is > 0, so a blank or zero amount keeps Confirm disabled.
        if (!await Form(label + " for " + Product.Text, [date, amount, type, note],
                () => amount.Amount is > 0 && date.Date is not null)) return false;
        // The ! is safe here because the form only closed with confirm once Amount was positive.
        await SavingsApi.TransactAsync(App.Api, id, command, Day(date), amount.Amount!.Value,
            (type.SelectedItem as Option)?.Id, note.Text);
        await Dialogs.DoneAsync(XamlRoot, label + " Recorded",
            $"The {label.ToLowerInvariant()} of UGX {amount.Text} has been recorded.");
        return true;
    }

    /// <summary>"Close" needs a date; withdrawing the balance is the default.</summary>
    private async Task<bool> Close()
    {
        // Withdrawing the balance is on by default.
        var date = DateField("Closed On");
        var withdraw = new CheckBox { Content = "Withdraw Balance", IsChecked = true };
        var note = new TextBox { Header = "Note" };
        if (!await Form("Close " + Product.Text, [date, withdraw, note], () => date.Date is not null)) return false;
        // IsChecked == true turns an unset check state into false.
        await SavingsOps.CloseAsync(App.Api, id, Day(date), withdraw.IsChecked == true, note.Text);
        await Dialogs.DoneAsync(XamlRoot, "Account Closed", $"Account {account?.AccountNo} has been closed.");
        return true;
    }

    /// <summary>
    /// Modifying the application before the account is approved. The saved terms
    /// go back unchanged except what was edited; what is wrong with the result
    /// is shown, and nothing is saved until it is right.
    /// </summary>
    private async Task<bool> Modify()
    {
        // The saved terms are fetched first so unedited values go back as they were.
        var saved = await SavingsModifyApi.SavingsTermsAsync(App.Api, id);

        // A missing saved date falls back to today. MaxDate rules out future dates.
        var submitted = new CalendarDatePicker
        {
            Header = "Submitted On", Date = saved.SubmittedOn is { } on ? new DateTimeOffset(on) : DateTimeOffset.Now,
            MaxDate = DateTimeOffset.Now, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        var external = new TextBox { Header = "External Id", Text = saved.ExternalId };
        // NaN leaves the box empty when no rate is saved.
        var rate = new NumberBox
        {
            Header = "Nominal Annual Interest Rate (%)",
            Value = saved.NominalRate is { } r ? (double)r : double.NaN, Minimum = 0,
        };
        var opening = new AmountBox { Header = "Minimum Opening Balance (UGX)", Amount = saved.MinOpeningBalance };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(external, "SavingsModifyExternal");

        if (!await Form("Modify Application: " + Product.Text,
            [submitted, external, rate, opening], () => submitted.Date is not null)) return false;

        // NaN, meaning an empty box, becomes null and is not sent as zero.
        var nominalRate = double.IsNaN(Numbers.Read(rate)) ? null : (decimal?)Numbers.Read(rate);
        var errors = SavingsModifyApi.Validate(submitted.Date?.Date, nominalRate, DateTime.Today);
        // When there are errors they are joined with spaces and nothing is saved. Returning false
        // skips the reload.
        if (errors.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", errors));
            return false;
        }
        // Body merges the edits into the saved terms.
        await SavingsModifyApi.ModifySavingsAsync(App.Api, id,
            SavingsModifyApi.Body(saved, submitted.Date!.Value.Date, external.Text, nominalRate, opening.Amount));
        await Dialogs.DoneAsync(XamlRoot, "Application Modified", $"Application {account?.AccountNo} was saved.");
        return true;
    }

    /// <summary>
    /// After deleting, the page navigates back because there is no account left to show.
    /// </summary>
    private async Task<bool> Delete()
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Savings Account",
            $"Delete the {Product.Text} application {account?.AccountNo}?")) return false;
        await SavingsOps.DeleteSavingsAsync(App.Api, id);
        await Dialogs.DoneAsync(XamlRoot, "Application Deleted", "The savings application has been deleted.");
        Frame.GoBack();
        return false;     // the page no longer exists to reload
    }

    /// <summary>
    /// A charge from the product's catalogue: its amount lands in the form, and its
    /// due date stays out of the way when it needs none.
    /// </summary>
    private async Task<bool> AddCharge()
    {
        // Lists the charges the account's product offers.
        var options = await SavingsOps.SavingsChargeOptionsAsync(App.Api, id);
        var charge = new ComboBox
        {
            Header = "Charge", ItemsSource = options, DisplayMemberPath = "Name",
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        var amount = new AmountBox { Header = "Amount (UGX)" };
        var due = DateField("Due Date");
        // Choosing a charge overwrites the amount with its catalogue value, which the long cast
        // truncates, so 1500.75 gives 1500. The due date shows only if that charge needs one.
        charge.SelectionChanged += (_, _) =>
        {
            if (charge.SelectedItem is not ChargeOption chosen) return;
            amount.Amount = (long)chosen.Amount;
            due.Visibility = chosen.DueDateRequired ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        };
        // The due date is not part of the check, so a required charge can still be confirmed with
        // its date cleared.
        if (!await Form("Add Charge", [charge, amount, due],
                () => charge.SelectedItem is not null && amount.Amount > 0)) return false;

        var option = (ChargeOption)charge.SelectedItem;
        // A due date is sent only for charges that need one. A cleared picker sends null.
        await SavingsOps.AddSavingsChargeAsync(App.Api, id, option.Id, amount.Amount!.Value,
            option.DueDateRequired ? due.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
        return true;
    }

    private async Task<bool> PayCharge(RecordCard card)
    {
        // The amount is prefilled from the card's outstanding field. A missing value is parsed as
        // an empty string.
        var amount = new AmountBox
        {
            Header = "Amount (UGX)",
            Amount = ClientCharges.ParseAmount((card.Fields.FirstOrDefault(f => f.Key == "Outstanding (UGX)").Value) ?? ""),
        };
        var date = DateField("Payment Date");
        if (!await Form("Pay " + card.Title, [amount, date], () => amount.Amount > 0 && date.Date is not null)) return false;
        await SavingsOps.PaySavingsChargeAsync(App.Api, id, card.Id, amount.Amount!.Value, Day(date));
        await Load();
        return true;
    }

    private async Task<bool> WaiveCharge(RecordCard card)
    {
        // Waiving only asks for confirmation and sends no amount or date.
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Waive Charge", "Waive the " + card.Title + " charge?")) return false;
        await SavingsOps.WaiveSavingsChargeAsync(App.Api, id, card.Id);
        return true;
    }

    private async void OnTransaction(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        // Clicks on anything other than a savings transaction are ignored. The account reloads
        // only when the dialog reports a change.
        if (e.ClickedItem is not SavingsTransaction transaction) return;
        try
        {
            if (await SavingsTransactionDialog.ShowAsync(XamlRoot, id, transaction.Id, account?.AccountNo))
                await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    private async void OnTransactionsTab(object sender, RoutedEventArgs e) => await ShowTab(false);
    private async void OnChargesTab(object sender, RoutedEventArgs e) => await ShowTab(true);

    /// <summary>
    /// Notes, documents, MobileMoney transfers, signatories and datatables each
    /// show in the panel under the tabs.
    /// </summary>
    private async void OnExtraTab(object sender, RoutedEventArgs e)
    {
        // Every tab is unchecked except the sender, and the transaction and charge lists are
        // hidden.
        TransactionsTab.IsChecked = ChargesTab.IsChecked = false;
        NotesTab.IsChecked = sender == NotesTab;
        DocumentsTab.IsChecked = sender == DocumentsTab;
        DatatablesTab.IsChecked = sender == DatatablesTab;
        MobileMoneyTab.IsChecked = sender == MobileMoneyTab;
        SignatoriesTab.IsChecked = sender == SignatoriesTab;
        Transactions.Visibility = ChargesList.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        if (sender == SignatoriesTab)
        {
            // Signatories are editable only while the account is active. XamlRoot is passed as a
            // lambda and is read when the panel needs it.
            var panel = new SignatoriesPanel(() => XamlRoot, id, account?.Stage == SavingsStage.Active);
            Extra.Content = new ScrollViewer { Content = panel };
            Extra.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            // The panel is shown before it loads, then the handler returns so the record-list
            // branch below is skipped.
            await panel.LoadAsync();
            return;
        }
        if (sender == DatatablesTab)
        {
            var panel = new DatatablesPanel("m_savings_account", id);
            Extra.Content = new ScrollViewer { Content = panel };
            Extra.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            await panel.EnsureLoadedAsync();
            return;
        }
        // Any sender that is not mobile money or notes falls through to documents.
        RecordList panelView = sender == MobileMoneyTab
            ? MobileMoneyPanel.Create(() => XamlRoot, "savingsaccounts", id)
            : sender == NotesTab
                ? EntityTabs.Notes(() => XamlRoot, $"savings/{id}", "SAVINGS")
                : EntityTabs.Documents(() => XamlRoot, $"savings/{id}");
        Extra.Content = panelView;
        Extra.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        await panelView.ReloadAsync();
    }

    /// <summary>
    /// Mirrors OnExtraTab: the extra tabs are unchecked and the shared panel is hidden.
    /// </summary>
    private async Task ShowTab(bool charges)
    {
        NotesTab.IsChecked = DocumentsTab.IsChecked = DatatablesTab.IsChecked = MobileMoneyTab.IsChecked = SignatoriesTab.IsChecked = false;
        Extra.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        TransactionsTab.IsChecked = !charges;
        ChargesTab.IsChecked = charges;
        Transactions.Visibility = charges ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        ChargesList.Visibility = charges ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Charges are loaded only when their tab is first shown. Transactions come with the
        // account.
        if (charges) await ChargesList.EnsureLoadedAsync();
    }

    private void Show(Exception ex)
    {
        // API errors show their own message. Network and cancellation failures get a fixed
        // connection message.
        Problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }

    private void Add(string label, string value)
    {
        // Null or empty values add no row.
        if (string.IsNullOrEmpty(value)) return;
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, Opacity = 0.8, FontSize = 12 });
        panel.Children.Add(new TextBlock { Text = value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        Details.Children.Add(panel);
    }
}
