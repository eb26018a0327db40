/*
 * Shows a group's governance record as read-only fields and its committee roles as a RecordList,
 * and lets users with the right permissions edit the record, assign roles and unassign them.
 * OnNavigatedTo stores the group and configures the committee list once, checking permissions at
 * that moment, and then calls Load. Load clears and rebuilds the whole body each time it runs, and
 * it also runs after a successful edit. The committee source fills the shared roles field, and the
 * unassign handler looks cards up in that field, so it depends on the last reload. Errors are
 * shown in the shared problem bar.
 */
using Landedex.Core;
using Core = Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>A group's governance (committee, instruments and account reference) and its
/// committee roles.</summary>
public sealed partial class GroupGovernancePage : Page
{
    /// <summary>
    /// Set in OnNavigatedTo before Load or any handler can read it.
    /// </summary>
    private GroupRef target = null!;
    private Core.Governance? governance;
    /// <summary>
    /// The single body kept for the page's lifetime; Load empties it and fills it again instead of
    /// replacing it.
    /// </summary>
    private readonly StackPanel body = new()
    {
        Spacing = 14, Padding = new Thickness(24), MaxWidth = 860,
        HorizontalAlignment = HorizontalAlignment.Left
    };
    /// <summary>
    /// Created once and added back to the body after every clear, so a shown error stays visible
    /// only until the next Load clears the body.
    /// </summary>
    private readonly InfoBar problem = new()
    { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly RecordList committee = new();
    /// <summary>
    /// Holds the roles from the latest committee fetch; it is empty until the first reload
    /// finishes.
    /// </summary>
    private IReadOnlyList<GroupRole> roles = [];

    public GroupGovernancePage() => InitializeComponent();

    /// <summary>
    /// With no session, every permission counts as denied.
    /// </summary>
    private static bool Can(string permission) =>
        App.Api.Session?.Can(permission) ?? false;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        target = (GroupRef)e.Parameter;
        AutomationProperties.SetAutomationId(committee, "GroupCommittee");
        committee.Configure(
            source: async () =>
            {
                (roles, _, _) = await GroupGovernanceApi.CommitteeAsync(App.Api, target.Id);
                // Each card carries the role's own Id, which the unassign handler matches against
                // roles.
                return [.. roles.Select(r => new RecordCard(
                    r.ClientName, [r.Role],
                    [KeyValuePair.Create("Client Id", r.ClientId.ToString())], r.Id, ""))];
            },
            emptyMessage: "No committee roles yet.",
            addButton: Can("ASSIGNROLE_GROUP") ? "Add Role" : null,
            onAdd: AddRole,
            onEdit: null,
            onDelete: Can("UNASSIGNROLE_GROUP")
                ? async card =>
                {
                    // First throws if the id is missing, but the cards come from this same list.
                    var r = roles.First(x => x.Id == card.Id);
                    if (!await Dialogs.ConfirmAsync(XamlRoot, "Unassign Role",
                        $"Unassign {r.Role} from {r.ClientName}?")) return false;
                    await GroupGovernanceApi.UnassignRoleAsync(App.Api, target.Id, r.Id);
                    await Dialogs.DoneAsync(XamlRoot, "Role Unassigned",
                        $"{r.ClientName} is no longer {r.Role}.");
                    // True after an unassign and false on cancel.
                    return true;
                }
                : null,
            editButton: "Edit",
            deleteButton: "Unassign");
        Content = new ScrollViewer { Content = body };
        await Load();
    }

    /// <summary>
    /// If the governance fetch fails, the error shows but the committee section is still built and
    /// reloaded.
    /// </summary>
    private async Task Load()
    {
        body.Children.Clear();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        // A Grid holds the bar, so the right-aligned Edit button shares a row with Back.
        var bar = new Grid();
        bar.Children.Add(back);
        body.Children.Add(bar);
        var title = new TextBlock
        {
            Text = $"{target.Name}: Governance",
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"]
        };
        AutomationProperties.SetAutomationId(title, "GovernanceTitle");
        body.Children.Add(title);
        body.Children.Add(problem);

        try
        {
            governance = await GroupGovernanceApi.GovernanceAsync(App.Api, target.Id);
            // The edit closure captures this record, so the dialog opens with the values from this
            // load.
            var g = governance;
            if (Can("UPDATE_GROUPGOVERNANCE"))
            {
                var edit = new Button
                {
                    Content = "Edit",
                    Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                AutomationProperties.SetAutomationId(edit, "GovernanceEdit");
                edit.Click += async (_, _) =>
                {
                    // Rebuilds the page only when Edit returns true, which happens only after a
                    // save. Save errors go to the problem bar.
                    try { if (await Edit(g)) await Load(); }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException
                        or TaskCanceledException) { FormLayout.Show(problem, ex); }
                };
                bar.Children.Add(edit);
            }
            // Each 400-wide cell holds a 380-wide box, which leaves a gap between columns.
            var grid = new VariableSizedWrapGrid
            { Orientation = Orientation.Horizontal, ItemWidth = 400, ItemHeight = 64 };
            (string Label, string Value)[] facts =
            [
                ("Group Type", GroupGovernanceApi.Label(GroupGovernanceApi.GroupTypes, g.GroupType)),
                ("Legal Status",
                    GroupGovernanceApi.Label(GroupGovernanceApi.LegalCapacities, g.LegalCapacity)),
                ("Registering Authority", g.RegisteringAuthority),
                ("Registration Certificate Number", g.RegistrationReference),
                ("Registration Date", g.RegistrationDate?.ToString("d MMM yyyy") ?? ""),
                ("Renewal Date", g.RenewalDate?.ToString("d MMM yyyy") ?? ""),
                ("Constitution Reference", g.ConstitutionReference),
                ("Account Resolution Reference", g.ResolutionReference)
            ];
            foreach (var (label, value) in facts)
                grid.Children.Add(new TextBox
                {
                    Header = label, Text = value, IsReadOnly = true, Width = 380
                });
            body.Children.Add(grid);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
            or TaskCanceledException) { FormLayout.Show(problem, ex); }

        // This section is added whether or not the governance fetch succeeded.
        body.Children.Add(new TextBlock
        {
            Text = "Committee",
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"]
        });
        body.Children.Add(committee);
        try { await committee.ReloadAsync(); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
            or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    /// <summary>One dialog for the whole governance record.</summary>
    private async Task<bool> Edit(Core.Governance g)
    {
        var type = new ComboBox
        {
            Header = "Group Type",
            ItemsSource = GroupGovernanceApi.GroupTypes.Select(x => x.Label).ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = Math.Max(0, GroupGovernanceApi.GroupTypes.ToList()
                .FindIndex(x => x.Code == g.GroupType))
        };
        var legal = new ComboBox
        {
            Header = "Legal Status",
            ItemsSource = GroupGovernanceApi.LegalCapacities.Select(x => x.Label).ToList(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedIndex = Math.Max(0, GroupGovernanceApi.LegalCapacities.ToList()
                .FindIndex(x => x.Code == g.LegalCapacity))
        };
        var authority = new TextBox
        {
            Header = "Registering Authority", Text = g.RegisteringAuthority, MaxLength = 150
        };
        var reference = new TextBox
        {
            Header = "Registration Certificate Number",
            Text = g.RegistrationReference,
            MaxLength = 100
        };
        var registered = new CalendarDatePicker
        {
            Header = "Registration Date",
            Date = g.RegistrationDate.HasValue
                ? new DateTimeOffset(g.RegistrationDate.Value) : null,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var renewal = new CalendarDatePicker
        {
            Header = "Renewal Date",
            Date = g.RenewalDate.HasValue
                ? new DateTimeOffset(g.RenewalDate.Value) : null,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var constitution = new TextBox
        {
            Header = "Constitution Reference", Text = g.ConstitutionReference, MaxLength = 255
        };
        var resolution = new TextBox
        {
            Header = "Account Resolution Reference", Text = g.ResolutionReference,
            MaxLength = 255
        };
        // Cancelling leaves the record untouched.
        if (!await Dialogs.FormAsync(XamlRoot, $"Edit Governance: {target.Name}",
            type, legal, authority, reference, registered, renewal, constitution, resolution))
            return false;
        var next = new Core.Governance(
            GroupGovernanceApi.GroupTypes[Math.Max(0, type.SelectedIndex)].Code,
            GroupGovernanceApi.LegalCapacities[Math.Max(0, legal.SelectedIndex)].Code,
            authority.Text, reference.Text,
            registered.Date?.Date, renewal.Date?.Date,
            constitution.Text, resolution.Text);
        var problems = GroupGovernanceApi.Validate(next);
        if (problems.Count > 0)
        {
            // Every validation message goes into one dialog, separated by spaces, and nothing is
            // sent.
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", problems));
            return false;
        }
        // Any error here passes up to the Edit button's handler, which shows it in the problem
        // bar.
        await GroupGovernanceApi.UpdateGovernanceAsync(App.Api, target.Id, next);
        await Dialogs.DoneAsync(XamlRoot, "Governance Updated",
            $"The governance of {target.Name} was saved.");
        return true;
    }

    /// <summary>
    /// Fetches the committee again to get the current member and role options, then returns true
    /// only if a role was assigned.
    /// </summary>
    private async Task<bool> AddRole()
    {
        var (_, people, roleList) = await GroupGovernanceApi.CommitteeAsync(App.Api, target.Id);
        var member = new ComboBox
        {
            Header = "Member", ItemsSource = people, DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var role = new ComboBox
        {
            Header = "Role", ItemsSource = roleList, DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (!await Dialogs.FormAsync(XamlRoot, "Add Role", member, role))
            return false;
        // If either box has no selection, the user is told, and no call is made.
        if (member.SelectedItem is not Option m || role.SelectedItem is not Option r)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Added", "Choose the member and the role.");
            return false;
        }
        await GroupGovernanceApi.AssignRoleAsync(App.Api, target.Id, m.Id, r.Id);
        await Dialogs.DoneAsync(XamlRoot, "Role Assigned", $"{m.Name} is now {r.Name}.");
        return true;
    }
}
