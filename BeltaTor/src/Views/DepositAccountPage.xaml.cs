/*
 * Shows one fixed or recurring deposit account and lets an officer act on it. OnNavigatedTo builds
 * a three-row layout once: the body for header and figures, a scrollable strip of tab buttons, and
 * a content area. Load then fetches the account into the shared account field and rebuilds the
 * body and action bar. ShowTab fills the content area from the tab field. Actions go through
 * Dispatch to a handler that returns whether the account changed, and a true result makes Dispatch
 * call Load again, which redraws the figures and reopens the current tab. Call failures are shown
 * by Problem as an error bar under the back button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace BeltaTor.Views;

/// <summary>
/// A fixed or recurring deposit account or application: its figures, its tabs, and
/// the actions an officer takes on it.
/// </summary>
public sealed partial class DepositAccountPage : Page
{
    /// <summary>
    /// Foreground for buttons whose action is flagged as dangerous in ActionBar.
    /// </summary>
    private static readonly SolidColorBrush Danger =
        new(ColorHelper.FromArgb(255, 180, 35, 24));
    /// <summary>
    /// Action commands listed here go into the overflow menu in ActionBar instead of getting their
    /// own button.
    /// </summary>
    private static readonly HashSet<string> MenuCommands = new()
    {
        "postInterest", "charge", "reject", "withdrawnByApplicant", "delete",
    };
    /// <summary>
    /// Tab captions, in display order. ShowTab matches on these exact strings, and each button's
    /// automation id is its caption without spaces, so renaming one means changing its case in
    /// ShowTab too.
    /// </summary>
    private static readonly string[] TabNames =
    [
        "Transactions", "Interest Rate Chart", "Charges", "Standing Instructions",
        "Notes", "Documents", "Data Tables",
    ];

    /// <summary>
    /// Rebuilt by Load on every load. Child 0 is always the bar holding the back button, which
    /// Problem relies on when it inserts its error bar at index 1.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 16, Padding = new Thickness(24, 24, 24, 8) };
    /// <summary>
    /// Holds only the tab ToggleButtons, which ShowTab finds by type to update their checked state.
    /// </summary>
    private readonly StackPanel tabs = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    /// <summary>
    /// Receives whatever ShowTab builds for the selected tab.
    /// </summary>
    private readonly ContentControl content = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
        Margin = new Thickness(24, 0, 24, 24),
    };
    /// <summary>
    /// Taken from the navigation parameter. Its Kind and Id select the account in every API call on
    /// this page.
    /// </summary>
    private DepositRef target;
    /// <summary>
    /// Holds the last successful load. It stays unchanged when a later load fails, and it is null
    /// until the first one succeeds, which makes ShowTab leave the content empty.
    /// </summary>
    private DepositAccount account;
    /// <summary>
    /// The selected tab. It survives reloads, so Load reopens it, and AddCharge sets it to Charges
    /// before its reload.
    /// </summary>
    private string tab = "Transactions";

    public DepositAccountPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// False when there is no session, so every permission check fails closed before login.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    /// <summary>
    /// The parameter must be a DepositRef; any other type throws at the cast.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        target = (DepositRef)e.Parameter;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(body);

        // Each button captures its own name, so a click opens that tab. Only the tab stored in the
        // tab field starts checked.
        foreach (var name in TabNames)
        {
            var button = new ToggleButton
            {
                Content = name,
                MinWidth = 136,
                IsChecked = name == tab,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TabPillStyle"],
            };
            AutomationProperties.SetAutomationId(button, "DepositTab" + name.Replace(" ", ""));
            button.Click += async (_, _) => await ShowTab(name);
            tabs.Children.Add(button);
        }
        var bar = new ScrollViewer
        {
            Content = tabs,
            Margin = new Thickness(24, 0, 24, 12),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        Grid.SetRow(bar, 1);
        root.Children.Add(bar);

        Grid.SetRow(content, 2);
        root.Children.Add(content);
        Content = root;

        // Awaited last so the tabs and content area are in place before ShowTab is reached through
        // Load.
        await Load();
    }

    /// <summary>
    /// Clears and refills the body with the back button, title, status and figure grid. It then
    /// adds the action bar and reopens the current tab. A failed call leaves just the back button
    /// and an error bar.
    /// </summary>
    private async Task Load()
    {
        body.Children.Clear();
        // One Grid holds both the back button and, after a successful fetch, the right-aligned
        // action bar in the same cell.
        var bar = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        bar.Children.Add(back);
        body.Children.Add(bar);
        try
        {
            // Stored in both a local and the field. The field is what ShowTab and AddCharge read
            // later.
            var a = account = await DepositsApi.DepositAccountAsync(App.Api, target.Kind, target.Id);
            var title = new TextBlock
            {
                Text = a.Product + " " + a.AccountNo,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"],
            };
            AutomationProperties.SetAutomationId(title, "DepositTitle");
            var status = new TextBlock
            {
                Text = a.Status,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.85,
            };
            AutomationProperties.SetAutomationId(status, "DepositStatus");
            body.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children = { title, status },
            });

            var facts = new VariableSizedWrapGrid
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 240,
                ItemHeight = 56,
            };
            // Each entry becomes a label and value pair in a wrapping grid of 240 by 56 cells, in
            // the order the account gives them.
            foreach (var fact in a.Facts)
            {
                facts.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = fact.Key, Opacity = 0.7, FontSize = 12 },
                        new TextBlock { Text = fact.Value, FontWeight = FontWeights.SemiBold },
                    },
                });
            }
            body.Children.Add(facts);

            // Added only after the fetch, because the available actions depend on the account's
            // status code.
            bar.Children.Add(ActionBar(a));
            // Reopens whichever tab was selected, so a reload after an action keeps the officer on
            // the same tab.
            await ShowTab(tab);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Problem(ex);
        }
    }

    /// <summary>
    /// Builds the action row from the actions DepositsApi allows for this kind and status, with the
    /// permission check passed in as Can. Commands in MenuCommands, plus Transfer Funds and Forms
    /// when allowed, go into one overflow menu. Every other action becomes a button.
    /// </summary>
    private StackPanel ActionBar(DepositAccount a)
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var overflow = new List<ActionPanel.Entry>();
        // The filtering is done by ActionsFor with the Can delegate, so buttons only appear for
        // actions it returns.
        foreach (var action in DepositsApi.ActionsFor(target.Kind, a.StatusCode, Can))
        {
            if (MenuCommands.Contains(action.Command))
            {
                overflow.Add(new ActionPanel.Entry(action.Label, () => Dispatch(a, action)));
                continue;
            }
            var button = new Button { Content = action.Label };
            if (action.Danger) button.Foreground = Danger;
            AutomationProperties.SetAutomationId(button, "Deposit" + action.Command);
            button.Click += async (_, _) => await Dispatch(a, action);
            actions.Children.Add(button);
        }
        // Transfer Funds is offered only at this status code with the transfer permission. It is
        // inserted at position 0 so it comes first in the menu.
        if (a.StatusCode == 300 && Can("CREATE_ACCOUNTTRANSFER"))
        {
            overflow.Insert(0, new ActionPanel.Entry("Transfer Funds",
                () => { Frame.Navigate(typeof(TransferPage), new TransferRef(target.Id, 2)); return Task.CompletedTask; }));
        }
        if (FormCards.CanOpen)
        {
            overflow.Add(new ActionPanel.Entry("Forms", () =>
            {
                // The form type string follows the deposit kind: recurring accounts get the
                // recurring form, all others the fixed one.
                Frame.Navigate(typeof(RecordFormsPage), new RecordFormsRef(
                    a.Product + " " + a.AccountNo,
                    target.Kind.IsRecurring ? "recurringdeposit" : "fixeddeposit",
                    new FormRecord(a.ClientId, null, a.Id, null)));
                return Task.CompletedTask;
            }));
        }
        // The menu is left out entirely when it would be empty.
        if (overflow.Count > 0)
        {
            actions.Children.Add(ActionPanel.Create("Deposit Actions", overflow,
                RecordActions.Account, RecordActions.AccountGroups,
                "Money In and Out", "DepositMore"));
        }
        return actions;
    }

    /// <summary>
    /// Sends an action to its handler by kind. Any action kind not listed here goes to Run. Only a
    /// true result triggers a full reload, and call failures become an error bar rather than an
    /// exception out of an event handler.
    /// </summary>
    private async Task Dispatch(DepositAccount a, DepositAction action)
    {
        try
        {
            // Every handler returns whether the account changed. Delete returns false because it
            // has already navigated away.
            var changed = action.Kind switch
            {
                DepositActionKind.Delete => await Delete(a),
                DepositActionKind.Modify => await Modify(a),
                DepositActionKind.Charge => await AddCharge(),
                DepositActionKind.Interest => await Interest(a, action),
                _ => await Run(a, action),
            };
            if (changed) await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Problem(ex);
        }
    }

    /// <summary>
    /// Builds a form from the action's flags and sends the result to RunDepositActionAsync. With no
    /// fields, a plain confirmation is shown instead. For example, an action with a date field and
    /// the Deposit flag gets date, amount and payment type but no note, because the note is only
    /// for non-deposit actions.
    /// </summary>
    private async Task<bool> Run(DepositAccount a, DepositAction action)
    {
        var fields = new List<FrameworkElement>();
        CalendarDatePicker date = null;
        // An empty DateField means the action takes no date, so no picker is shown and an empty
        // date string is sent.
        if (action.DateField.Length > 0)
        {
            date = new CalendarDatePicker { Header = action.DateLabel, Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
            fields.Add(date);
        }
        AmountBox amount = null;
        ComboBox paymentType = null, closure = null, transfer = null;
        if (action.Deposit)
        {
            amount = new AmountBox { Header = "Transaction Amount (UGX)" };
            AutomationProperties.SetAutomationId(amount, "DepositAmount");
            // Payment types are fetched each time the form opens. The first one is preselected
            // when any exist.
            var types = await ClientCharges.PaymentTypesAsync(App.Api);
            paymentType = new ComboBox
            {
                Header = "Payment Type",
                DisplayMemberPath = "Name",
                ItemsSource = types,
                SelectedIndex = types.Count > 0 ? 0 : -1,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            fields.Add(amount);
            fields.Add(paymentType);
        }
        // These start from the loaded account. For premature closure they are replaced by the
        // server's lists, but only when those lists are non-empty.
        var closureOptions = a.ClosureOptions;
        var accounts = a.SavingsAccounts;
        TextBlock payout = null;
        if (action.Command == "prematureClose")
        {
            // Asks for the amount due if closed today. The result is shown above the form and
            // refreshed whenever the date changes.
            var (maturityAmount, loadedOptions, loadedAccounts) =
                await DepositsApi.PrematureAmountAsync(App.Api, target.Kind, target.Id,
                    DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (loadedOptions.Count > 0) closureOptions = loadedOptions;
            if (loadedAccounts.Count > 0) accounts = loadedAccounts;
            payout = new TextBlock
            {
                Text = maturityAmount is { } due ? $"Maturity Amount: UGX {due:N0}" : "",
                FontWeight = FontWeights.SemiBold,
            };
            AutomationProperties.SetAutomationId(payout, "DepositPayout");
            fields.Add(payout);
            date.DateChanged += async (_, args) =>
            {
                if (args.NewDate is not { } day) return;
                try
                {
                    var (refreshed, _, _) = await DepositsApi.PrematureAmountAsync(App.Api,
                        target.Kind, target.Id, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    // A null amount clears the text instead of showing a stale figure.
                    payout.Text = refreshed is { } value ? $"Maturity Amount: UGX {value:N0}" : "";
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    // API errors show their message in place of the amount. Network failures and
                    // timeouts just clear it.
                    payout.Text = ex is ApiException ? ex.Message : "";
                }
            };
        }
        if (action.AsksClosure)
        {
            closure = new ComboBox
            {
                Header = "Action On Closure",
                DisplayMemberPath = "Name",
                ItemsSource = closureOptions,
                SelectedIndex = closureOptions.Count > 0 ? 0 : -1,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            transfer = new ComboBox
            {
                Header = "Transfer To Savings Account",
                DisplayMemberPath = "Name",
                ItemsSource = accounts,
                PlaceholderText = "Only for a transfer",
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            fields.Add(closure);
            // The transfer choice is only shown when there are savings accounts. It is still read
            // when sending, and gives null if nothing is picked.
            if (accounts.Count > 0) fields.Add(transfer);
        }
        // Always created so its text can be sent, even when hidden, in which case it sends an
        // empty string.
        var note = new TextBox { Header = "Note", AcceptsReturn = true, MinHeight = 60 };
        if (!action.Deposit && (action.DateField.Length > 0 || action.Command == "undoactivate"))
            fields.Add(note);

        var title = action.Label + ": " + a.Product;
        if (fields.Count == 0)
        {
            if (!await Dialogs.ConfirmAsync(XamlRoot, title, action.Label + " for " + a.AccountNo + "?"))
                return false;
        }
        else if (!await Dialogs.FormAsync(XamlRoot, title, fields.ToArray()))
        {
            return false;
        }
        // Checked after the form closes, so a missing or zero amount cancels the action with a
        // message and sends nothing.
        if (action.Deposit && amount.Amount is null or <= 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Amount Required", "Enter an amount more than zero.");
            return false;
        }
        // Unselected combo boxes and missing controls all become null ids or amounts. A missing or
        // cleared date becomes an empty string.
        await DepositsApi.RunDepositActionAsync(App.Api, target.Kind, target.Id, action,
            date?.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", amount?.Amount,
            (paymentType?.SelectedItem as Option)?.Id, (closure?.SelectedItem as Option)?.Id,
            (transfer?.SelectedItem as Option)?.Id, note.Text);
        await Dialogs.DoneAsync(XamlRoot, action.Label, action.Label + " is done for " + a.AccountNo + ".");
        return true;
    }

    /// <summary>
    /// Confirms and then runs the interest action with no date, amount, options or note.
    /// </summary>
    private async Task<bool> Interest(DepositAccount a, DepositAction action)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, action.Label + ": " + a.Product,
                action.Label + " for " + a.AccountNo + "?"))
            return false;
        await DepositsApi.RunDepositActionAsync(App.Api, target.Kind, target.Id, action, "", null, null, null, null, "");
        await Dialogs.DoneAsync(XamlRoot, action.Label, action.Label + " is done for " + a.AccountNo + ".");
        return true;
    }

    /// <summary>
    /// Edits an application's amount, period and period frequency. Values are checked after the
    /// form closes and rejected with a message if invalid.
    /// </summary>
    private async Task<bool> Modify(DepositAccount a)
    {
        var amount = new AmountBox
        {
            Header = target.Kind.IsRecurring ? "Recurring Deposit Amount (UGX)" : "Deposit Amount (UGX)",
            Amount = a.DepositAmount,
        };
        AutomationProperties.SetAutomationId(amount, "DepositModifyAmount");
        // With no stored period the box starts empty, as NaN, which the check after the form
        // treats as missing.
        var period = new NumberBox
        {
            Header = "Deposit Period",
            Value = a.Period ?? double.NaN,
            Minimum = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        var frequency = new ComboBox
        {
            Header = "Deposit Period Frequency",
            ItemsSource = DepositsApi.PeriodFrequencies,
            DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // With no stored frequency, the option with id 2 is preselected. The same id is sent when
        // nothing ends up selected.
        frequency.SelectedItem = DepositsApi.PeriodFrequencies
            .FirstOrDefault(o => o.Id == (a.PeriodFrequencyId ?? 2));
        if (!await Dialogs.FormAsync(XamlRoot, "Modify Application: " + a.Product, amount, period, frequency))
            return false;
        if (amount.Amount is null or <= 0 || double.IsNaN(period.Read()) || period.Read() < 1)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Enter the deposit amount and period.");
            return false;
        }
        // The cast drops any fraction from the period, so 3.7 is sent as 3.
        await DepositsApi.ModifyDepositAsync(App.Api, target.Kind, target.Id,
            amount.Amount.Value, (int)period.Read(),
            (frequency.SelectedItem as Option)?.Id ?? 2);
        await Dialogs.DoneAsync(XamlRoot, "Application Modified", "Application " + a.AccountNo + " was saved.");
        return true;
    }

    /// <summary>
    /// Deletes after confirmation and goes back. It returns false so Dispatch does not reload an
    /// account that no longer exists on a page being left.
    /// </summary>
    private async Task<bool> Delete(DepositAccount a)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete " + target.Kind.Noun,
                "Delete application " + a.AccountNo + "? This cannot be undone."))
            return false;
        await DepositsApi.DeleteDepositAsync(App.Api, target.Kind, target.Id);
        Frame.GoBack();
        return false;
    }

    /// <summary>
    /// Adds a charge chosen from the account's charge options. Picking a charge fills in its amount
    /// and shows the due date only when that charge needs one.
    /// </summary>
    private async Task<bool> AddCharge()
    {
        var options = await SavingsOps.SavingsChargeOptionsAsync(App.Api, target.Id);
        var charge = new ComboBox
        {
            Header = "Charge",
            ItemsSource = options,
            DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var amount = new AmountBox { Header = "Amount (UGX)" };
        var due = new CalendarDatePicker
        {
            Header = "Due Date",
            Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        charge.SelectionChanged += (_, _) =>
        {
            if (charge.SelectedItem is not ChargeOption picked) return;
            // The cast to long drops any fraction of the charge's amount.
            amount.Amount = (long)picked.Amount;
            due.Visibility = picked.DueDateRequired ? Visibility.Visible : Visibility.Collapsed;
        };
        if (!await Dialogs.FormAsync(XamlRoot, "Add Charge", charge, amount, due)) return false;
        if (charge.SelectedItem is not ChargeOption chosenCharge || amount.Amount is null or <= 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Choose a charge and enter its amount.");
            return false;
        }
        // The due date is sent only when the chosen charge needs one, otherwise null, even if the
        // picker still holds a date.
        await SavingsOps.AddSavingsChargeAsync(App.Api, target.Id, chosenCharge.Id, amount.Amount.Value,
            chosenCharge.DueDateRequired ? due.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
        await Dialogs.DoneAsync(XamlRoot, "Charge Added", chosenCharge.Name + " was added to " + account?.AccountNo + ".");
        // Makes the reload that Dispatch triggers on true open the Charges tab, so the new charge
        // is visible.
        tab = "Charges";
        return true;
    }

    /// <summary>
    /// Marks the named tab as checked and fills the content area for it. Data Tables gets its own
    /// panel, and every other tab is a RecordList configured with a loader and, where permitted,
    /// edit and delete handlers.
    /// </summary>
    private async Task ShowTab(string name)
    {
        tab = name;
        foreach (var button in tabs.Children.OfType<ToggleButton>())
            button.IsChecked = (string)button.Content == name;
        var a = account;
        // Before the first successful load, or after it failed, only the tab buttons are updated.
        if (a is null) return;
        if (name == "Data Tables")
        {
            var datatables = new DatatablesPanel("m_savings_account", target.Id);
            content.Content = new ScrollViewer { Content = datatables };
            await datatables.EnsureLoadedAsync();
            return;
        }
        // Notes and Documents come preconfigured from EntityTabs and match no case below. Every
        // other tab starts with a bare RecordList that the switch configures.
        var list = name switch
        {
            "Notes" => EntityTabs.Notes(() => XamlRoot, $"savings/{target.Id}", "SAVINGS"),
            "Documents" => EntityTabs.Documents(() => XamlRoot, $"savings/{target.Id}"),
            _ => new RecordList(),
        };
        switch (name)
        {
            case "Transactions":
                // Already loaded with the account; the first load serves it.
                var first = true;
                list.Configure(async () =>
                    first ? (first = false, a.Transactions).Item2
                        : (await DepositsApi.DepositAccountAsync(App.Api, target.Kind, target.Id)).Transactions,
                    "No transactions yet.",
                    onAdd: null,
                    onEdit: async card =>
                    {
                        // Returning false here does not reload the list itself. A change is
                        // handled by Load, which rebuilds the whole page.
                        var changed = await SavingsTransactionDialog.ShowAsync(
                            XamlRoot, target.Id, card.Id, a.AccountNo);
                        if (changed) await Load();
                        return false;
                    },
                    onDelete: null,
                    editButton: "View", deleteButton: "Delete");
                break;
            case "Interest Rate Chart":
                // The chart comes only from the loaded account, so it changes only after Load.
                list.Configure(() => Task.FromResult(a.Chart),
                    "This account has no interest rate chart.",
                    onAdd: null, onEdit: null, onDelete: null,
                    editButton: "Edit", deleteButton: "Delete");
                break;
            case "Charges":
                // Pay and Waive are only wired when the session has each permission. Otherwise a
                // null handler is passed for that button.
                list.Configure(() => SavingsOps.SavingsChargesAsync(App.Api, target.Id),
                    "No charges on this account.",
                    onAdd: null,
                    onEdit: Can("PAY_SAVINGSACCOUNTCHARGE") ? PayCharge : null,
                    onDelete: Can("WAIVE_SAVINGSACCOUNTCHARGE") ? WaiveCharge : null,
                    editButton: "Pay", deleteButton: "Waive");
                break;
            case "Standing Instructions":
                list.Configure(() => DepositsApi.DepositInstructionsAsync(App.Api, a.ClientId, target.Id),
                    "No standing instructions from this account.",
                    onAdd: null,
                    onEdit: card =>
                    {
                        // Opens the instruction on its own page and returns false, since nothing
                        // changed here.
                        Frame.Navigate(typeof(StandingInstructionPage), new InstructionRef(card.Id, 0, "", false, 2));
                        return Task.FromResult(false);
                    },
                    onDelete: null,
                    editButton: "Open", deleteButton: "Delete");
                break;
        }
        AutomationProperties.SetAutomationId(list, "DepositTabContent");
        content.Content = list;
        // Runs the loader configured above for the list.
        await list.ReloadAsync();
    }

    /// <summary>
    /// Pays a savings charge, offering its outstanding amount.
    /// </summary>
    private async Task<bool> PayCharge(RecordCard card)
    {
        // Reads the card's outstanding amount as the suggested payment. A card without that field
        // gives ParseAmount an empty string.
        var outstanding = ClientCharges.ParseAmount(
            card.Fields.FirstOrDefault(f => f.Key == "Outstanding (UGX)").Value ?? "");
        var amount = new AmountBox { Header = "Amount (UGX)", Amount = outstanding };
        var date = new CalendarDatePicker
        {
            Header = "Payment Date",
            Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Cancelling, a missing or zero amount, or a cleared date all end without a call or a
        // message.
        if (!await Dialogs.FormAsync(XamlRoot, "Pay " + card.Title, amount, date) ||
            amount.Amount is null or <= 0 || date.Date is null)
            return false;
        await SavingsOps.PaySavingsChargeAsync(App.Api, target.Id, card.Id,
            amount.Amount.Value, date.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Reloads the whole page itself and returns false, so the list does not reload a second
        // time over content Load has replaced.
        await Load();
        return false;
    }

    /// <summary>
    /// Waives after confirmation. It returns true to the list that called it, without reloading the
    /// page.
    /// </summary>
    private async Task<bool> WaiveCharge(RecordCard card)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Waive Charge", "Waive the " + card.Title + " charge?"))
            return false;
        await SavingsOps.WaiveSavingsChargeAsync(App.Api, target.Id, card.Id);
        return true;
    }

    /// <summary>
    /// Inserted at index 1, directly under the back button bar, so it stays visible above the
    /// figures. Only ApiException messages are shown as they are, and every other failure gets a
    /// generic connection message.
    /// </summary>
    private void Problem(Exception ex)
    {
        body.Children.Insert(1, new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = true,
            IsClosable = true,
            Message = ex is ApiException
                ? ex.Message
                : "Landedex could not be reached. Check your connection and try again.",
        });
    }
}
