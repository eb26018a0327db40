/*
 * Builds a create form in code for a group or a centre, with the kind taken from the navigation
 * parameter, and sends it through GroupOps. Offices load when the page opens. Choosing an office
 * loads its staff and clears any members already added. Members can be added only after an office
 * is chosen, and they come from that office's free groups or from a customer search. Submit
 * validates the draft locally, creates the record, and then opens it in place of this page.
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

namespace BeltaTor.Views;

public sealed partial class CreateGroupPage : Page
{
    private readonly TextBox name = new() { Header = "Name", Width = 320 };
    private readonly ComboBox office = new() { Header = "Office", Width = 320, DisplayMemberPath = "Name" };
    /// <summary>
    /// Starts disabled. OfficeChanged enables it only when the chosen office returns at least one
    /// staff row.
    /// </summary>
    private readonly ComboBox staff = new() { Header = "Staff", Width = 320, DisplayMemberPath = "Name", IsEnabled = false };
    private readonly CalendarDatePicker submitted = new()
    {
        Header = "Submitted On", Width = 320, Date = System.DateTimeOffset.Now,
    };
    private readonly CheckBox active = new() { Content = "Active" };
    private readonly CalendarDatePicker activation = new()
    {
        Header = "Activation Date", Width = 320, Date = System.DateTimeOffset.Now,
        Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel members = new() { Spacing = 6 };
    /// <summary>
    /// Holds one Option for each row in members. AddMember adds the two together, each row's Remove
    /// button removes both, and OfficeChanged clears both, so Submit can send these Ids as the
    /// member list.
    /// </summary>
    private readonly List<Option> picked = new();
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly Button submit = new()
    {
        Content = "Submit",
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"],
    };
    /// <summary>
    /// Replaced in OnNavigatedTo. AddMember, OfficeChanged and Submit all read it, so every later
    /// step follows the page's kind.
    /// </summary>
    private GroupKind kind = GroupKind.Group;

    public CreateGroupPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(name, "GroupName");
        AutomationProperties.SetAutomationId(office, "GroupOffice");
        AutomationProperties.SetAutomationId(submit, "GroupSubmit");
        // The activation picker is visible only while Active is checked, but Submit reads its date
        // either way.
        active.Checked += (_, _) => activation.Visibility = Visibility.Visible;
        active.Unchecked += (_, _) => activation.Visibility = Visibility.Collapsed;
        // Each handler catches the three request exception types itself and shows them in the
        // InfoBar.
        office.SelectionChanged += async (_, _) => await OfficeChanged();
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // A null parameter, or one that is not a GroupKind, falls back to Group.
        kind = e.Parameter as GroupKind ?? GroupKind.Group;
        // IsCentre decides how members are picked: a centre adds free groups, and any other kind
        // adds searched customers.
        var addMember = new Button { Content = kind.IsCentre ? "Add Group" : "Add Customer" };
        AutomationProperties.SetAutomationId(addMember, "GroupAddMember");
        addMember.Click += async (_, _) => await AddMember();

        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { cancel, submit },
        };
        var form = new StackPanel
        {
            Spacing = 14,
            Padding = new Thickness(24),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new TextBlock
                {
                    Text = $"Create {kind.Noun}",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"],
                },
                problem,
                name,
                office,
                staff,
                submitted,
                active,
                activation,
                new TextBlock
                {
                    Text = kind.IsCentre ? "Groups" : "Members",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SubtitleTextBlockStyle"],
                },
                addMember,
                members,
                actions,
            },
        };
        // The whole page content is this code-built tree, so whatever InitializeComponent set as
        // content is replaced.
        Content = new ScrollViewer { Content = form };
        // If this fails, the office list stays empty and the error appears above the form.
        try { office.ItemsSource = await ClientsApi.OfficesAsync(App.Api); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    private async Task OfficeChanged()
    {
        // Clearing happens before the selection check, so members picked under one office never
        // carry over to another office or to no office.
        picked.Clear();
        members.Children.Clear();
        // Reset before the await, so the previous office's staff are not offered while the new
        // list loads.
        staff.ItemsSource = null;
        if (office.SelectedItem is not Option selectedOffice)
        {
            return;
        }
        try
        {
            var rows = await GroupOps.GroupStaffAsync(App.Api, selectedOffice.Id, kind);
            staff.ItemsSource = rows;
            // With zero rows the box stays disabled, so Submit sends a null StaffId.
            staff.IsEnabled = rows.Count > 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    private async Task AddMember()
    {
        var chosenOffice = office.SelectedItem;
        if (chosenOffice is not Option selectedOffice)
        {
            Show("Choose the office first.");
            return;
        }
        try
        {
            IReadOnlyList<Option> choices;
            if (kind.IsCentre)
            {
                choices = await GroupOps.FreeGroupsAsync(App.Api, selectedOffice.Id);
            }
            else
            {
                var term = await Dialogs.AskTextAsync(XamlRoot, "Add Customer", "Customer Name or Number");
                if (string.IsNullOrWhiteSpace(term))
                {
                    return;
                }
                // Results are mapped to Options labelled "Name (CustomerNo)".
                var page = await ClientsApi.SearchAsync(App.Api, new ClientFilters(selectedOffice.Id, 300, term.Trim()), 0, 50);
                choices = [.. page.Rows.Select(r => new Option(r.ClientId, $"{r.Name} ({r.CustomerNo})"))];
            }
            // Drops anything already picked, so the same Id cannot be added twice. If everything
            // is already picked, the "Nothing to Add" dialog appears.
            choices = [.. choices.Where(c => picked.All(p => p.Id != c.Id))];
            if (choices.Count == 0)
            {
                await Dialogs.DoneAsync(XamlRoot, "Nothing to Add", kind.IsCentre
                    ? "No groups in this office are free to add."
                    : "No active customers in this office match.");
                return;
            }
            var id = await Dialogs.AskChoiceAsync(XamlRoot, kind.IsCentre ? "Add Group" : "Add Customer",
                choices, kind.IsCentre ? "Group" : "Customer");
            // A null id means the dialog was closed without a choice.
            if (id is null)
            {
                return;
            }
            // The id came from choices, so a match exists.
            var chosen = choices.First(c => c.Id == id);
            picked.Add(chosen);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            var remove = new Button { Content = "Remove" };
            // The handler captures this row and its Option, so it removes exactly the entry it was
            // created with.
            remove.Click += (_, _) => { picked.Remove(chosen); members.Children.Remove(row); };
            row.Children.Add(new TextBlock { Text = chosen.Name, VerticalAlignment = VerticalAlignment.Center, Width = 300 });
            row.Children.Add(remove);
            members.Children.Add(row);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    private async Task Submit()
    {
        var chosenOffice = office.SelectedItem as Option;
        var chosenStaff = staff.SelectedItem as Option;
        // Missing office or staff become null Ids for Validate to report. Missing dates fall back
        // to today.
        var draft = new NewGroup
        {
            Name = name.Text,
            OfficeId = chosenOffice?.Id,
            StaffId = chosenStaff?.Id,
            SubmittedOn = submitted.Date?.Date ?? System.DateTime.Today,
            Active = active.IsChecked == true,
            ActivationDate = activation.Date?.Date ?? System.DateTime.Today,
        };
        draft.Members.AddRange(picked.Select(p => p.Id));
        // Validation uses today as the reference date. All errors are joined with spaces into one
        // message, and nothing is sent.
        var errors = GroupOps.Validate(draft, System.DateTime.Today);
        if (errors.Count > 0)
        {
            Show(string.Join(" ", errors));
            return;
        }
        // Disabled for the duration of the request to block a second submit. The finally block
        // re-enables it whether the request succeeds or fails.
        submit.IsEnabled = false;
        try
        {
            var id = await GroupOps.CreateGroupAsync(App.Api, draft, kind);
            await Dialogs.DoneAsync(XamlRoot, $"{kind.Noun} Created", $"{draft.Name.Trim()} was created.");
            // After navigating, the last back-stack entry is this create page. Removing it means
            // Back from the new record skips the filled-in form.
            Frame.Navigate(typeof(RecordPage), new RecordRef(kind.Kind, id));
            if (Frame.BackStack.Count > 0)
            {
                Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        finally { submit.IsEnabled = true; }
    }

    /// <summary>
    /// An ApiException shows its own message. HTTP failures and cancellations get a generic
    /// connection message instead.
    /// </summary>
    private void Show(Exception ex) => Show(ex is ApiException
        ? ex.Message
        : "Landedex could not be reached. Check your connection and try again.");

    private void Show(string message)
    {
        // One InfoBar is reused, so each call replaces the previous message and reopens the bar if
        // it was closed.
        problem.Message = message;
        problem.IsOpen = true;
    }
}
