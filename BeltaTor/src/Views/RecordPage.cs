/*
 * Shows one group, centre or share account picked by the RecordRef passed on navigation, and lets
 * the user act on it. The constructor builds the whole layout in code. OnNavigatedTo then calls
 * LoadGroup or LoadShare according to kind; each one fills the header text, adds detail tiles and
 * action buttons, and configures the holder list. Every button in the actions row goes through
 * Action: its handler returns true only after Run has saved a change, and that triggers Reload,
 * which clears the tiles and buttons and loads everything again from the server. API, HTTP and
 * cancellation failures are caught and open the problem bar instead of escaping.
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

namespace BeltaTor.Views;

/// Groups, centres, and share accounts share this detail page: a header of details, the touch actions the server allows, then a holder's cards.
public sealed partial class RecordPage : Page
{
    /// <summary>
    /// Record id taken from the navigation parameter; every load and every server call on this page
    /// uses it.
    /// </summary>
    private long Id;
    private readonly TextBlock name = new() { Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
    private readonly TextBlock status = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly VariableSizedWrapGrid details = new()
        { Orientation = Orientation.Horizontal, ItemWidth = 240, ItemHeight = 56 };
    /// <summary>
    /// Stays collapsed until the first LoadAsync succeeds, so a failed load shows only the problem
    /// bar, not an empty header.
    /// </summary>
    private readonly Border header = new()
    {
        Background = (Brush)Application.Current.Resources["BrandBrush"],
        CornerRadius = new CornerRadius(8l), Padding = new Thickness(24l), Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Cannot be closed by the user; it stays open until Reload clears it, so the last failure
    /// remains visible.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = false };
    private readonly TextBlock listTitle = new() { Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] };
    /// <summary>
    /// Holds a group's or centre's members, or a share account's transactions; LoadGroup and
    /// LoadShare configure it again on every load.
    /// </summary>
    private readonly RecordList List = new();
    /// <summary>
    /// Action appends to this row in call order, so the order of the Action calls in LoadGroup and
    /// LoadShare is the order of the buttons.
    /// </summary>
    private readonly StackPanel actions = new()
        { Orientation = Orientation.Horizontal, Spacing = 8l, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// "group" and "centre" load as a group; any other value, including the empty start value,
    /// loads as a share account.
    /// </summary>
    private string kind = "";
    /// <summary>
    /// Set once the share tabs and money panel exist, so reloading a share account does not add
    /// them a second time.
    /// </summary>
    private bool shareTabsAdded;

    public RecordPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(name, "RecordName");
        // Four rows: back and actions, problem and header, holder title, list.
        Grid body = new() { Padding = new Thickness(24), RowSpacing = 16 };
        // Three rows size to their content and the last takes the remaining height, so the list
        // fills whatever space is left.
        foreach (GridLength height in new[]
            { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
        {
            body.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        Button back = new() { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        body.Children.Add(back);
        body.Children.Add(actions);
        StackPanel box = new() { Spacing = 16, RequestedTheme = ElementTheme.Dark };
        StackPanel titled = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        titled.Children.Add(name);
        titled.Children.Add(status);
        box.Children.Add(titled);
        box.Children.Add(details);
        header.Child = box;
        StackPanel block = new() { Spacing = 12 };
        block.Children.Add(problem);
        block.Children.Add(header);
        // The problem bar sits above the header in row 1, so an error still shows while the header
        // is collapsed.
        Grid.SetRow(block, 1);
        body.Children.Add(block);
        Grid.SetRow(listTitle, 2);
        body.Children.Add(listTitle);
        Grid.SetRow(List, 3);
        body.Children.Add(List);
        Content = body;
    }

    /// <summary>
    /// It is async void because it overrides an event method; only the three listed exception kinds
    /// are caught, and anything else escapes.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The cast throws if the parameter is not a RecordRef.
        RecordRef param = (RecordRef)e.Parameter;
        Id = param.Id;
        kind = param.Kind;
        try
        {
            await LoadAsync();
            // Shown only after LoadAsync returns; if the list then fails, the header stays visible
            // and the problem bar opens above it.
            header.Visibility = Visibility.Visible;
            await List.EnsureLoadedAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Server errors show their own message, while network failures and cancellations show
            // a fixed connection message. Show makes the same choice.
            problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
            problem.IsOpen = true;
        }
    }

    /// <summary>
    /// Only sets text, so each load simply overwrites what an earlier load wrote.
    /// </summary>
    private void Header(string title, string state, string cardsTitle)
    {
        name.Text = title;
        status.Text = state;
        listTitle.Text = cardsTitle;
    }

    /// <summary>
    /// A null or empty value adds no tile, so optional fields such as Staff drop out of the grid.
    /// </summary>
    private void Detail(string label, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        StackPanel item = new();
        item.Children.Add(new TextBlock { Text = label, Opacity = 0.8, FontSize = 12 });
        item.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold });
        details.Children.Add(item);
    }

    /// <summary>
    /// Example: kind "centre" gives LoadGroup with a centre GroupKind, and kind "share" gives
    /// LoadShare.
    /// </summary>
    private Task LoadAsync() => kind == "group" || kind == "centre" ? LoadGroup(new GroupKind(kind)) : LoadShare();

    /// After a change: clear it all and ask the server again.
    private async Task Reload()
    {
        // Both loaders append tiles and buttons rather than replacing them, so both panels must be
        // cleared first or each Reload would duplicate them.
        details.Children.Clear();
        actions.Children.Clear();
        problem.IsOpen = false;
        await LoadAsync();
        // The list reloads after LoadAsync so that it uses the fetch function the fresh load has
        // just configured.
        await List.ReloadAsync();
    }

    private async Task LoadGroup(GroupKind k)
    {
        GroupView g = await GroupsAndShares.GroupAsync(App.Api, Id, k);
        Header(g.Name, g.Status, "Members");
        Detail(k.Noun + " Number", g.AccountNo);
        Detail("Office", g.Office);
        Detail("Staff", g.Staff);
        Detail("Activation Date", g.ActivationDate);
        // Only the exact status "Closed" counts; a closed group gets no Add or Remove and keeps
        // only its navigation buttons.
        bool closed = g.Status == "Closed";
        // The first fetch returns the members from the GroupAsync call above rather than asking
        // the server twice; later fetches through this configuration fetch the group again. Each
        // LoadGroup creates a new flag, so after a Reload the fresh members are used first.
        bool first = true;
        List.Configure(
            async () =>
            {
                if (first)
                {
                    first = false;
                    return g.Members;
                }
                return (await GroupsAndShares.GroupAsync(App.Api, Id, k)).Members;
            },
            "No members yet.",
            closed ? null : "Add Member",
            () => AddMember(k, g),
            card =>
            {
                // A centre's members are groups and a group's members are customers, so the card
                // opens the matching kind; returning false starts no reload.
                ShellPage.OpenEntity(Frame, kind == "centre" ? "group" : "client", card.Id);
                return Task.FromResult(false);
            },
            closed ? null : async card =>
            {
                bool yes = await Dialogs.ConfirmAsync(XamlRoot, "Remove Member", $"Remove {card.Title} from {g.Name}?");
                // False when the user declines or the save fails; Run has already reported either
                // a success or an error.
                return yes && await Run(() => GroupOps.MembersAsync(App.Api, k, Id, card.Id, false));
            },
            "Open",
            "Remove");
        // Notes and accounts show on a closed group too: closing one does not take either away.
        Action("Notes", "GroupNotes", () =>
        {
            // Notes use the groups path with this Id and the "GROUP" type for both groups and
            // centres.
            Frame.Navigate(typeof(NotesPage), new NotesRef($"{g.Name} Notes", $"groups/{Id}", "GROUP"));
            return Task.FromResult(false);
        });
        Action("Accounts", "GroupAccounts", () =>
        {
            Frame.Navigate(typeof(GroupAccountsPage), new GroupRef(Id, g.Name));
            return Task.FromResult(false);
        });
        // Centres do not govern.
        if (!k.IsCentre)
        {
            Action("Governance", "GroupGovernance", () =>
            {
                Frame.Navigate(typeof(GroupGovernancePage), new GroupRef(Id, g.Name));
                return Task.FromResult(false);
            });
        }
        // Every action below changes the group, so a closed group stops here.
        if (closed)
        {
            return;
        }
        // Credit and usage for a group; centres cannot borrow.
        if (!k.IsCentre && g.Active && g.Members.Count > 0)
        {
            // A missing session counts as no permission.
            if (App.Api.Session?.Can("CREATE_LOAN") ?? false)
            {
                Action("GLIM Application", "GroupGlim", () =>
                {
                    // The same page serves both applications; true selects GLIM and false selects
                    // GSIM.
                    Frame.Navigate(typeof(GroupApplicationPage), new GroupApplicationRef(Id, g.Name, true));
                    return Task.FromResult(false);
                });
            }
            if (App.Api.Session?.Can("CREATE_GSIMACCOUNT") ?? false)
            {
                Action("GSIM Application", "GroupGsim", () =>
                {
                    Frame.Navigate(typeof(GroupApplicationPage), new GroupApplicationRef(Id, g.Name, false));
                    return Task.FromResult(false);
                });
            }
        }
        // Centres and groups check different permission names.
        if (App.Api.Session?.Can(k.IsCentre ? "UPDATE_CENTER" : "UPDATE_GROUP") ?? false)
        {
            Action("Edit", "GroupEdit", () =>
            {
                Frame.Navigate(typeof(ProductFormPage), new FormRef(k.IsCentre ? GroupForms.CentreEdit : GroupForms.GroupEdit, Id));
                return Task.FromResult(false);
            });
        }
        if (!g.Active)
        {
            Action("Activate", "GroupActivate", async () =>
            {
                (string, long?)? value = await Dialogs.AskDateAsync(XamlRoot, $"Activate {k.Noun}", "Activation Date", null, "");
                // Cancelling gives null, and then nothing is sent; only the date part of the
                // answer is used.
                return value is not null && await Run(() => GroupOps.ActivateGroupAsync(App.Api, k, Id, value.Value.Item1));
            }, accent: true);
        }
        // A staff id means someone is assigned, so the page offers Unassign; otherwise it offers
        // Assign, choosing from the staff of the group's office.
        if (g.StaffId is { } staff)
        {
            Action("Unassign Staff", "GroupUnassign", async () =>
            {
                bool yes = await Dialogs.ConfirmAsync(XamlRoot, "Unassign Staff", $"Unassign {g.Staff} from {g.Name}?");
                return yes && await Run(() => GroupOps.UnassignGroupStaffAsync(App.Api, k, Id, staff));
            });
        }
        else
        {
            Action("Assign Staff", "GroupAssign", async () =>
            {
                IReadOnlyList<Option> staffs = await GroupOps.GroupStaffAsync(App.Api, g.OfficeId, k);
                long? chosen = await Dialogs.AskChoiceAsync(XamlRoot, "Assign Staff", staffs, "Staff");
                // A cancelled choice gives null, and nothing is sent.
                return chosen is long s && await Run(() => GroupOps.AssignGroupStaffAsync(App.Api, k, Id, s));
            });
        }
        Action("Close", "GroupClose", async () =>
        {
            IReadOnlyList<Option> reasons = await GroupOps.ClosureReasonsAsync(App.Api, k);
            // Without reasons the closure dialog cannot be completed, so the user is told where to
            // add one instead.
            if (reasons.Count == 0)
            {
                await Dialogs.DoneAsync(XamlRoot, $"Close {k.Noun}", "Add a closure reason in System > Manage Code Values first.");
                return false;
            }
            (string, long?)? value = await Dialogs.AskDateAsync(XamlRoot, $"Close {k.Noun}", "Closure Date", reasons, "Closure Reason");
            // The pattern needs a non-null reason as well as an answer; for example, (date, null)
            // matches nothing, so no close call is made and the result is false.
            bool ok = value is (var date, long reason)
                      && await Run(() => GroupOps.CloseGroupAsync(App.Api, k, Id, date, reason));
            return ok;
        }, danger: true);
        if (!g.Active)
        {
            // Offered only while the group is not active.
            Action("Delete", "GroupDelete", async () =>
            {
                bool yes = await Dialogs.ConfirmAsync(XamlRoot, $"Delete {k.Noun}", $"Delete {g.Name}? This cannot be undone.");
                if (yes)
                {
                    try
                    {
                        // This call bypasses Run: once the delete succeeds the record no longer
                        // exists, so the page goes back instead, and returning false stops Action
                        // from reloading a deleted record.
                        await GroupOps.DeleteGroupAsync(App.Api, k, Id);
                        Frame.GoBack();
                    }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                    {
                        Show(ex);
                    }
                }
                return false;
            }, danger: true);
        }
    }

    /// The tabs take the holder title's row; the money panel shares the list's.
    private void ShareTabs()
    {
        if (shareTabsAdded)
        {
            return;
        }
        shareTabsAdded = true;
        // The constructor set Content to the body grid, so this cast reaches its rows 2 and 3.
        Grid host = (Grid)Content;
        // Created once with the current Id; the guard above stops any Reload from building it
        // again.
        RecordList money = MobileMoneyPanel.Create(() => XamlRoot, "accounts/share", Id);
        money.Visibility = Visibility.Collapsed;
        Grid.SetRow(money, 3);
        host.Children.Add(money);

        ToggleButton transactions = new()
        { Content = "Transactions", IsChecked = true, Style = (Style)Application.Current.Resources["TabPillStyle"] };
        ToggleButton mobile = new()
        { Content = "Mobile Money", Style = (Style)Application.Current.Resources["TabPillStyle"] };
        AutomationProperties.SetAutomationId(transactions, "ShareTransactionsTab");
        AutomationProperties.SetAutomationId(mobile, "ShareMobileMoneyTab");
        // Clicking a ToggleButton flips its own state, so both are set here to keep exactly one
        // checked, even when the user clicks the tab that is already selected.
        async Task ShowTab(bool showMoney)
        {
            transactions.IsChecked = !showMoney;
            mobile.IsChecked = showMoney;
            List.Visibility = showMoney ? Visibility.Collapsed : Visibility.Visible;
            money.Visibility = showMoney ? Visibility.Visible : Visibility.Collapsed;
            if (showMoney)
            {
                // The money panel's failures go to the same problem bar as the rest of the page.
                try { await money.EnsureLoadedAsync(); }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
            }
        }
        transactions.Click += async (_, _) => await ShowTab(false);
        mobile.Click += async (_, _) => await ShowTab(true);
        // The tab pills take the holder title's place in row 2.
        listTitle.Visibility = Visibility.Collapsed;
        StackPanel tabs = new()
        { Orientation = Orientation.Horizontal, Spacing = 8, Children = { transactions, mobile } };
        Grid.SetRow(tabs, 2);
        host.Children.Add(tabs);
    }

    private async Task LoadShare()
    {
        ShareView s = await GroupsAndShares.ShareAccountAsync(App.Api, Id);
        Header(s.Product, s.Status, "Transactions");
        Detail("Account Number", s.AccountNo);
        Detail("Customer", s.Customer);
        Detail("Approved Shares", s.Approved);
        Detail("Pending Shares", s.Pending);
        // The fetch returns this ShareView's transactions; because Reload runs LoadShare before
        // List.ReloadAsync, the reloaded list gets the fresh ones. Null is passed for the add
        // label and for the add, open and remove handlers.
        List.Configure(() => Task.FromResult<IReadOnlyList<RecordCard>>(s.Transactions), "No share transactions yet.", null, null, null, null, "Edit", "Delete");
        // Called on every load, but only the first call builds anything.
        ShareTabs();
        if (FormCards.CanOpen)
        {
            Action("Forms", "ShareForms", () =>
            {
                Frame.Navigate(typeof(RecordFormsPage), new RecordFormsRef(
                    s.Product + " " + s.AccountNo, "share",
                    new FormRecord(s.ClientId, null, null, Id)));
                return Task.FromResult(false);
            });
        }
        // Comparing with true treats a missing session as no permission.
        if (s.Stage == ShareStage.Pending && App.Api.Session?.Can("UPDATE_SHAREACCOUNT") == true)
        {
            Action("Modify Application", "ShareModify", () =>
            {
                Frame.Navigate(typeof(ShareApplicationPage), new ShareEditRef(Id));
                return Task.FromResult(false);
            });
        }
        // The account's stage decides which actions get buttons; each automation id is "Share"
        // followed by the action's command.
        foreach (ShareAction action in SharesApi.ActionsFor(s.Stage))
        {
            Action(
                action.Label,
                "Share" + action.Command,
                async () =>
                {
                    // Only the fields this action takes.
                    List<FrameworkElement> fields = new();
                    CalendarDatePicker? date = null;
                    // An empty DateField means the action takes no date; when there is one, the
                    // picker starts at the current date.
                    if (action.DateField.Length > 0)
                    {
                        date = new CalendarDatePicker { Header = action.DateLabel, Date = DateTimeOffset.Now };
                        fields.Add(date);
                    }
                    NumberBox? count = null;
                    if (action.AsksShares)
                    {
                        count = new NumberBox
                        { Header = "Number Of Shares", Minimum = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
                        AutomationProperties.SetAutomationId(count, "ShareCount");
                        fields.Add(count);
                    }
                    ComboBox? payment = null;
                    if (action.AsksPaymentType)
                    {
                        payment = new ComboBox { Header = "Payment Type", DisplayMemberPath = "Name" };
                        // Payment types are fetched on every click, before the dialog opens.
                        payment.ItemsSource = await Landedex.Core.ClientCharges.PaymentTypesAsync(App.Api);
                        fields.Add(payment);
                    }
                    // The note box always exists; it shows only when the action asks for one.
                    TextBox note = new() { Header = "Note", AcceptsReturn = true, MinHeight = 60 };
                    if (action.AsksNote)
                    {
                        fields.Add(note);
                    }
                    // An action with no fields at all is a straight yes or no.
                    if (fields.Count == 0)
                    {
                        bool yes = await Dialogs.ConfirmAsync(XamlRoot, action.Label,
                            $"{action.Label} for share account {s.AccountNo}?");
                        // The date, when present, is formatted as yyyy-MM-dd with the invariant
                        // culture, so the user's locale does not change the text sent.
                        return yes && await Run(() => SharesApi.RunShareActionAsync(App.Api, Id, action, date?.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", count == null ? null : (int)BeltaTor.Controls.Numbers.Read(count), s.UnitPrice, (payment?.SelectedItem as Option)?.Id, note.Text));
                    }
                    bool ok = await Dialogs.FormAsync(XamlRoot, action.Label, fields.ToArray());
                    // Cancelling the form sends nothing and reloads nothing.
                    if (!ok)
                    {
                        return false;
                    }
                    // A NaN reading becomes null instead of being cast to int; other readings are
                    // truncated by the cast, so 2.7 becomes 2.
                    int? shares = count is not null && !double.IsNaN(BeltaTor.Controls.Numbers.Read(count)) ? (int)BeltaTor.Controls.Numbers.Read(count) : null;
                    // An action that asks for shares needs a positive number of them.
                    if (action.AsksShares && !(shares > 0))
                    {
                        await Dialogs.DoneAsync(XamlRoot, "Shares Required", "Enter the number of shares.");
                        return false;
                    }
                    return await Run(() => SharesApi.RunShareActionAsync(App.Api, Id, action, date?.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", shares, s.UnitPrice, (payment?.SelectedItem as Option)?.Id, note.Text));
                },
                accent: action.Label is "Approve" or "Activate",
                danger: action.Danger);
        }
    }

    /// <summary>
    /// Returns false whenever the user cancels, nothing can be chosen or the save fails; it returns
    /// true only after Run has saved the new member.
    /// </summary>
    private async Task<bool> AddMember(GroupKind k, GroupView g)
    {
        long id;
        if (k.IsCentre)
        {
            // Free groups in the centre's office.
            IReadOnlyList<Option> free = await GroupOps.FreeGroupsAsync(App.Api, g.OfficeId);
            if (free.Count == 0)
            {
                await Dialogs.DoneAsync(XamlRoot, "Add Member", "No groups in this office are free to add.");
                return false;
            }
            long? chosen = await Dialogs.AskChoiceAsync(XamlRoot, "Add Member", free, "Group");
            // A cancelled choice gives null and ends the flow.
            if (chosen is not { } picked)
            {
                return false;
            }
            id = picked;
        }
        else
        {
            // Active customers, narrowed to the group's own office.
            string? name = await Dialogs.AskTextAsync(XamlRoot, "Add Member", "Customer Name or Number", "", true);
            // Cancelling or entering only whitespace ends the flow before any search.
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // The text is trimmed before searching, and the search is limited to the group's
            // office.
            ClientPage found = await ClientsApi.SearchAsync(App.Api, new ClientFilters(g.OfficeId, 300, name.Trim(), "", ""), 0, 50);
            // Each option shows the name followed by the customer number, so customers with the
            // same name can be told apart.
            List<Option> options = found.Rows.Select(r => new Option(r.ClientId, r.Name + " (" + r.CustomerNo + ")")).ToList();
            if (options.Count == 0)
            {
                await Dialogs.DoneAsync(XamlRoot, "Add Member", "No active customers in this office match.");
                return false;
            }
            long? chosen = await Dialogs.AskChoiceAsync(XamlRoot, "Add Member", options, "Customer");
            if (chosen is not { } picked)
            {
                return false;
            }
            id = picked;
        }
        // The same members call that Remove uses, with true to add instead of remove.
        return await Run(() => GroupOps.MembersAsync(App.Api, k, Id, id, true));
    }

    /// One button; a failure shows where it is instead of being lost.
    private void Action(string label, string automationId, Func<Task<bool>> run, bool accent = false, bool danger = false)
    {
        Button button = new() { Content = label };
        if (accent)
        {
            button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }
        if (danger)
        {
            // An opaque red foreground marks buttons that close or delete.
            button.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 180, 35, 24));
        }
        AutomationProperties.SetAutomationId(button, automationId);
        // A true result from run means a change was saved, so the whole page reloads. The three
        // caught exception kinds, whether from run or from Reload, go to the problem bar.
        button.Click += async (_, _) =>
        {
            try
            {
                if (await run())
                {
                    await Reload();
                }
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                Show(ex);
            }
        };
        actions.Children.Add(button);
    }

    /// <summary>
    /// Awaits the Done dialog before returning true, so the reload in Action starts after the
    /// dialog call has finished.
    /// </summary>
    private async Task<bool> Run(Func<Task> change)
    {
        try
        {
            await change();
            await Dialogs.DoneAsync(XamlRoot, "Done", "The change was saved.");
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
            // The failure is already shown, so the caller only needs to skip its reload; any other
            // exception type is not caught and reaches the caller.
            return false;
        }
    }

    private void Show(Exception ex)
    {
        // Matches the choice in OnNavigatedTo: server errors keep their own text, and connection
        // failures get a fixed hint.
        problem.Message = ex is ApiException
            ? ex.Message
            : "Landedex could not be reached. Check your connection and try again.";
        problem.IsOpen = true;
    }
}
