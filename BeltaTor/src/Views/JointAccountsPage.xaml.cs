/*
 * Shows and edits the joint account policy of one product whose id arrives as the navigation
 * parameter. OnNavigatedTo loads the policy, and Build redraws the whole body in view or edit mode
 * from the stored policy field. The Edit button appears only when the session grants the update
 * permission. Submit validates the form and asks for confirmation. Only after the save call
 * returns does it replace the stored policy and switch back to view mode.
 */
namespace BeltaTor.Views;

using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>Joint account settings of a product: holder mode and maximum
/// holders.</summary>
public sealed partial class JointAccountsPage : Page
{
    private readonly StackPanel body = new() { Spacing = 14, Padding = new Thickness(24), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly ComboBox mode = new()
    {
        Header = "Account Holders",
        ItemsSource = JointAccountsApi.Modes.Select(m => m.Label).ToList(),
        Width = 400,
    };
    /// <summary>
    /// An empty box reads as NaN, which Build uses for a missing maximum and Submit turns back into
    /// null.
    /// </summary>
    private readonly NumberBox holders = new()
    {
        Header = "Maximum Account Holders",
        Minimum = 2,
        Maximum = 10,
        Width = 400,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
    };
    private long productId;
    /// <summary>
    /// Placeholder policy used until a load succeeds, so Build can still run after a failed load.
    /// </summary>
    private JointPolicy policy = new("", null);

    public JointAccountsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The parameter must be a boxed long product id.
        productId = (long)e.Parameter!;
        AutomationProperties.SetAutomationId(mode, "JointMode");
        AutomationProperties.SetAutomationId(holders, "JointHolders");
        Content = new ScrollViewer { Content = body };
        try
        {
            policy = await JointAccountsApi.JointPolicyAsync(App.Api, productId);
            Build(false);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // The form is still built so that the error bar, which Build adds to the body, is on
            // screen to show the failure.
            Build(false);
            FormLayout.Show(problem, error);
        }
    }

    private void Build(bool editing)
    {
        // Every switch between view and edit clears and rebuilds the body, and mode and holders
        // are reset from policy, so Cancel discards unsaved changes.
        body.Children.Clear();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        var header = new Grid { Children = { back } };
        body.Children.Add(header);
        var title = new TextBlock
        {
            Text = editing ? "Edit Joint Accounts" : "Joint Accounts",
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
        };
        AutomationProperties.SetAutomationId(title, "JointTitle");
        body.Children.Add(title);
        body.Children.Add(problem);
        // FindIndex gives -1 when the stored code matches no mode, which leaves the box with no
        // selection.
        mode.SelectedIndex = JointAccountsApi.Modes.ToList().FindIndex(m => m.Code == policy.Mode);
        holders.Value = policy.MaximumHolders ?? double.NaN;
        // Both inputs are read-only in view mode and become editable only after Edit.
        mode.IsEnabled = holders.IsEnabled = editing;
        body.Children.Add(mode);
        body.Children.Add(holders);
        if (!editing)
        {
            // A null session and a missing permission both hide the Edit button.
            if (App.Api.Session?.Can("UPDATE_JOINTACCOUNTPOLICY") == true)
            {
                var edit = new Button
                {
                    Content = "Edit",
                    Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                AutomationProperties.SetAutomationId(edit, "JointEdit");
                edit.Click += (_, _) => Build(true);
                header.Children.Add(edit);
            }
            return;
        }
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Build(false);
        var submit = new Button
        {
            Content = "Submit",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        AutomationProperties.SetAutomationId(submit, "JointSubmit");
        submit.Click += async (_, _) => await Submit();
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, submit },
        });
    }

    private async Task Submit()
    {
        // With no selection the code is empty, and Validate decides whether that is acceptable.
        var chosen = mode.SelectedIndex >= 0
            ? JointAccountsApi.Modes[mode.SelectedIndex].Code : "";
        // The cast drops any fraction, so an entry of 3.7 is saved as 3; an empty box gives a null
        // maximum.
        var updated = new JointPolicy(chosen, double.IsNaN(holders.Value) ? null : (int)holders.Value);
        var problems = JointAccountsApi.Validate(updated);
        if (problems.Count > 0)
        {
            // Validation messages are joined into one line, and nothing is sent to the server.
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", problems));
            return;
        }
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Update Joint Account Settings",
                "Save the joint account settings of this product?"))
            return;
        try
        {
            await JointAccountsApi.UpdateJointPolicyAsync(App.Api, productId, updated);
            // The stored policy is replaced only after the update call succeeds, so a failure
            // keeps the old one for Cancel.
            policy = updated;
            await Dialogs.DoneAsync(XamlRoot, "Joint Account Settings Updated",
                $"Accounts of this product are now "
                + $"{JointAccountsApi.Label(updated.Mode)}, up to {updated.MaximumHolders} holders.");
            Build(false);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Edit mode stays open after a failure so the user can correct the entry and submit
            // again.
            FormLayout.Show(problem, error);
        }
    }
}
