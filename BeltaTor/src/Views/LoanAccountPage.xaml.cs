/*
 * Shows one loan account whose id arrives as the navigation parameter: it fills a header, detail
 * rows, and the schedule and transaction lists, then builds an action bar from the loan's stage
 * and the session's permissions. Load is the single refresh path. Navigation calls it, Guard calls
 * it after an action reports success, and an approved reschedule calls it. The loan field keeps
 * the last loaded account for the action menu and the reschedule prompts. Tabs switch between the
 * two built-in lists and an Extra area whose content is rebuilt on every tab click.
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
using Microsoft.UI.Xaml.Navigation;
using Windows.System;

namespace BeltaTor.Views;

/// <summary>
/// Loan detail with tabs - Schedule and Transactions, plus Charges, Notes,
/// Documents, Details, Qualifications, Overdue and Rates. Approve, reject, disburse.
/// </summary>
public sealed partial class LoanAccountPage : Page
{
    /// <summary>
    /// Set only on navigation, and used by every loan request and tab on this page.
    /// </summary>
    private long id;
    private LoanAccount? loan;

    public LoanAccountPage() => InitializeComponent();

    /// <summary>
    /// With no session this yields false, so every permission-gated action and menu entry is
    /// hidden.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    private void OnBack(object sender, RoutedEventArgs e) => Frame.GoBack();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The cast needs the parameter to be a boxed long, and any other type throws before
        // loading starts.
        id = (long)e.Parameter; await Load();
    }

    private async Task Load()
    {
        // The busy indicator is hidden in finally, so it clears on success and on a caught failure
        // alike.
        Busy.Visibility = Visibility.Visible;
        try
        {
            // The loan is stored in the field before any control is filled.
            var a = loan = await LoansApi.LoanAccountAsync(App.Api, id);
            Product.Text = a.Product; Status.Text = a.Status;
            // Clearing first keeps repeated loads from stacking duplicate detail rows.
            Details.Children.Clear();
            Add("Account Number", a.AccountNo); Add("Customer", a.Customer);
            Add("Principal (UGX)", a.Principal); Add("Disbursed (UGX)", a.Disbursed);
            Add("Outstanding (UGX)", a.Outstanding); Add("Overdue (UGX)", a.Overdue);
            Schedule.ItemsSource = a.Schedule; Transactions.ItemsSource = a.Transactions;
            // The header becomes visible only after a successful fetch, so a failed first load
            // leaves it in its initial state.
            Header.Visibility = Visibility.Visible;
            // Actions are rebuilt on every load, so the buttons follow the loan's new stage after
            // an approve or disburse.
            ShowActions(a);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        finally { Busy.Visibility = Visibility.Collapsed; }
    }

    private void ShowActions(LoanAccount a)
    {
        // Clearing first means a reload replaces the old button and menu instead of adding more.
        Actions.Children.Clear();
        var actions = LoansApi.ActionsFor(a.Stage, Can);
        // With no stage actions, nothing is shown at all, including Export Transactions and Forms.
        if (actions.Count == 0) return;
        // The first action becomes the accent button, and Skip(1) below puts the rest into the
        // menu so none appears twice.
        var main = actions[0];
        var button = new Button
        {
            Content = main.Label,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"]
        };
        // The automation id is the label with spaces removed, for example "Make Repayment" becomes
        // "LoanMakeRepayment".
        AutomationProperties.SetAutomationId(button, "Loan" + main.Label.Replace(" ", ""));
        // One AccountActions instance serves the main button and every menu entry, so they share
        // the page and account.
        var owner = new AccountActions { Owner = this, Main = main, Account = a };
        button.Click += owner.MainClicked;
        Actions.Children.Add(button);
        var entries = new List<ActionPanel.Entry>();
        // This reads the loan field, which Load has just set to the same account as the parameter.
        if (loan?.Stage == LoanStage.Pending && Can("UPDATE_LOAN"))
            entries.Add(new("Modify Application", owner.Modify));
        // Transfer Funds is offered only when repayment is an available action and transfers are
        // permitted.
        if (actions.Any(x => x.Label == "Make Repayment") && Can("CREATE_ACCOUNTTRANSFER"))
            entries.Add(new("Transfer Funds", owner.Transfer));
        foreach (var action in actions.Skip(1))
            entries.Add(new(action.Label, new LoanActionItem { Action = action, Actions = owner }.Click));
        entries.Add(new("Export Transactions", owner.ExportTransactions));
        if (FormCards.CanOpen) entries.Add(new("Forms", owner.RecordForms));
        Actions.Children.Add(ActionPanel.Create("Loan Actions", entries, RecordActions.Loan,
            RecordActions.LoanGroups, "Payments", "LoanMore"));
    }

    /// <summary>
    /// The action's result decides whether to refresh: true reloads the page, and false, such as a
    /// cancelled dialog, leaves it as is. Only the three listed network or API exception types are
    /// caught and shown, and any other exception escapes.
    /// </summary>
    private async Task Guard(Func<Task<bool>> action)
    {
        try
        {
            if (await action()) await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    /// <summary>
    /// Puts the given fields into a confirm dialog and returns the result of
    /// Dialogs.ShowConfirmedAsync, with Confirm enabled only while complete() holds.
    /// </summary>
    private async Task<bool> Form(string heading, FrameworkElement[] fields, Func<bool> complete)
    {
        var stack = new StackPanel { Spacing = 12, Width = 360 };
        foreach (var field in fields) stack.Children.Add(field);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = heading, Content = stack,
            PrimaryButtonText = "Confirm", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // The completeness check runs again on every edit, so Confirm follows the current field
        // values.
        void refresh() => dialog.IsPrimaryButtonEnabled = complete();
        foreach (var field in fields)
        {
            // Only these four control types trigger a recheck, so a field of another type never
            // changes whether Confirm is enabled.
            if (field is TextBox text) text.TextChanged += (s, e) => refresh();
            if (field is ComboBox combo) combo.SelectionChanged += (s, e) => refresh();
            if (field is CalendarDatePicker date) date.DateChanged += (s, e) => refresh();
            if (field is RadioButtons choice) choice.SelectionChanged += (s, e) => refresh();
        }
        // The first check runs before showing, so an empty form opens with Confirm already
        // disabled.
        refresh();
        try { return await Dialogs.ShowConfirmedAsync(dialog); }
        // The fields are let go, so the same form can be shown again after a mistake.
        finally { stack.Children.Clear(); }
    }

    private void OnScheduleTab(object sender, RoutedEventArgs e) => ShowTab(schedule: true);
    private void OnTransactionsTab(object sender, RoutedEventArgs e) => ShowTab(schedule: false);
    /// <summary>
    /// Selecting a built-in list unchecks every extra tab and hides the Extra area, so only one
    /// view is visible.
    /// </summary>
    private void ShowTab(bool schedule)
    {
        ScheduleTab.IsChecked = schedule; TransactionsTab.IsChecked = !schedule;
        ChargesTab.IsChecked = NotesTab.IsChecked = DocumentsTab.IsChecked = DatatablesTab.IsChecked
            = DetailsTab.IsChecked = QualificationsTab.IsChecked = MobileMoneyTab.IsChecked = false;
        ReschedulesTab.IsChecked = OverdueTab.IsChecked = RatesTab.IsChecked = DeferredTab.IsChecked = BuyDownTab.IsChecked = AssetOwnerTab.IsChecked = false;
        Extra.Visibility = Visibility.Collapsed;
        Schedule.Visibility = schedule ? Visibility.Visible : Visibility.Collapsed;
        Transactions.Visibility = schedule ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnExtraTab(object sender, RoutedEventArgs e)
    {
        ScheduleTab.IsChecked = TransactionsTab.IsChecked = false;
        // Exactly one tab checked, so switching never leaves two looking selected
        foreach (var tab in new[] { ChargesTab, NotesTab, DocumentsTab, DatatablesTab,
            DetailsTab, QualificationsTab, MobileMoneyTab,
            ReschedulesTab, OverdueTab, RatesTab, DeferredTab, BuyDownTab, AssetOwnerTab })
            tab.IsChecked = tab == sender;
        // Both built-in lists are hidden before the await below, so a slow tab load never shows
        // under them.
        Schedule.Visibility = Transactions.Visibility = Visibility.Collapsed;
        // Details, Qualifications and Datatables each get a new container per click, so their
        // content is fetched fresh every time.
        if (sender == DetailsTab)
        {
            var column = new StackPanel { Spacing = 12 };
            Extra.Content = new ScrollViewer { Content = column };
            Extra.Visibility = Visibility.Visible;
            await LoadDetails(column);
            return;
        }
        if (sender == QualificationsTab)
        {
            var column = new StackPanel { Spacing = 12 };
            Extra.Content = new ScrollViewer { Content = column };
            Extra.Visibility = Visibility.Visible;
            await LoadQualifications(column);
            return;
        }
        if (sender == DatatablesTab)
        {
            var panel = new DatatablesPanel("m_loan", id);
            Extra.Content = new ScrollViewer { Content = panel };
            Extra.Visibility = Visibility.Visible;
            await panel.EnsureLoadedAsync();
            return;
        }
        // A null result means the sender is not one of the list-style tabs, and control falls
        // through to the remaining views.
        var table = OtherTab(sender);
        if (table != null)
        {
            Extra.Content = table;
            Extra.Visibility = Visibility.Visible;
            await table.ReloadAsync();
            return;
        }
        // Any tab not matched above ends up here: mobile money, charges and notes are matched by
        // sender, and every other sender gets Documents.
        var view = sender == MobileMoneyTab ? MobileMoneyPanel.Create(() => XamlRoot, "loans", id)
            : sender == ChargesTab ? Charges() : sender == NotesTab ? EntityTabs.Notes(() => XamlRoot, "loans/" + id, "LOAN")
            : EntityTabs.Documents(() => XamlRoot, "loans/" + id);
        Extra.Content = view;
        Extra.Visibility = Visibility.Visible;
        await view.ReloadAsync();
    }

    private RecordList? OtherTab(object sender)
    {
        var table = new RecordList();
        AutomationProperties.SetAutomationId(table, "LoanOtherTab");
        // Only reschedules get row handlers, each one kept only when the matching permission is
        // held. The other tabs pass nulls for them.
        if (sender == ReschedulesTab)
            table.Configure(() => LoanTabsApi.ReschedulesAsync(App.Api, id), "No reschedule requests.", null, null,
                Can("APPROVE_RESCHEDULELOAN") ? (RecordCard card) => Reschedule(card, true) : null,
                Can("REJECT_RESCHEDULELOAN") ? (RecordCard card) => Reschedule(card, false) : null,
                "Approve", "Reject");
        else if (sender == OverdueTab)
            table.Configure(async () => (await LoanTabsApi.OverdueAndRatesAsync(App.Api, id)).Overdue,
                "No overdue charges on this loan.", null, null, null, null, "Edit", "Delete");
        else if (sender == RatesTab)
            table.Configure(async () => (await LoanTabsApi.OverdueAndRatesAsync(App.Api, id)).Rates,
                "This loan has no floating rate periods.", null, null, null, null, "Edit", "Delete");
        else if (sender == DeferredTab)
            table.Configure(() => LoanTabsApi.DeferredIncomeAsync(App.Api, id), "No deferred income on this loan.",
                null, null, null, null, "Edit", "Delete");
        else if (sender == BuyDownTab)
            table.Configure(() => LoanTabsApi.BuyDownFeesAsync(App.Api, id), "No buy-down fees on this loan.",
                null, null, null, null, "Edit", "Delete");
        else if (sender == AssetOwnerTab)
            table.Configure(() => LoanTabsApi.AssetTransfersAsync(App.Api, id), "This loan has not been sold to an external asset owner.",
                null, null, null, null, "Edit", "Delete");
        else return null;
        return table;
    }

    /// <summary>Approve or reject a reschedule request from its row.</summary>
    private async Task<bool> Reschedule(RecordCard card, bool approve)
    {
        // A non-pending row is refused with a message and false, so no command is sent and nothing
        // reloads.
        if (!LoanTabsApi.IsPending(card))
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Pending", "Only a reschedule waiting for approval can be approved or rejected.");
            return false;
        }
        string word = approve ? "Approve" : "Reject";
        // The prompt lowercases the row title, so a card titled "Reschedule Request" reads
        // "Approve reschedule request for loan" followed by the account number.
        if (!await Dialogs.ConfirmAsync(XamlRoot, word + " Loan Reschedule",
                $"{word} {card.Title.ToLowerInvariant()} for loan {loan?.AccountNo}?")) return false;
        // Today's date is sent as the decision date for both approval and rejection.
        await LoanTabsApi.RescheduleCommandAsync(App.Api, card.Id, approve, DateTime.Today);
        await Dialogs.DoneAsync(XamlRoot, "Reschedule " + (approve ? "Approved" : "Rejected"),
            card.Title + " was " + (approve ? "approved" : "rejected") + ".");
        // A new schedule needs this page reloaded, so its Schedule tab is not stale
        if (approve) await Load();
        // True reports that a command was sent; the false returns above mean nothing changed.
        return true;
    }
}
