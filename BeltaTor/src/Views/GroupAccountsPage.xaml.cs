/*
 * Shows every account of the group passed as the navigation parameter in one RecordList, with the
 * page content built in code rather than from XAML. The list source makes three calls in a row and
 * joins their results, so a failure in any one call fails the whole reload. Opening a card goes to
 * the loan or savings page depending on its badges. There are no add or delete handlers. Any API,
 * HTTP or cancellation error from the first load appears in an error InfoBar above the list.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Every account of a group, including its GSIM and GLIM accounts, each opening its
/// account page.</summary>
public sealed partial class GroupAccountsPage : Page
{
    public GroupAccountsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The cast throws if the page is reached with anything other than a GroupRef.
        var target = (GroupRef)e.Parameter;
        var list = new RecordList();
        AutomationProperties.SetAutomationId(list, "GroupAccounts");
        list.Configure(
            source: async () =>
            {
                var owned = await GroupGovernanceApi.GroupAccountsAsync(App.Api, target.Id);
                var gsim = await GroupAccountsApi.GsimAccountsAsync(App.Api, target.Id);
                var glim = await GroupAccountsApi.GlimAccountsAsync(App.Api, target.Id);
                // The cards keep call order: group-owned accounts first, then GSIM, then GLIM.
                return [.. owned, .. gsim, .. glim];
            },
            emptyMessage: "This group has no accounts yet.",
            addButton: null,
            onAdd: null,
            onEdit: card =>
            {
                // Loan and GLIM accounts open as loans; all others open as savings.
                if (card.Badges.Contains("Loan") || card.Badges.Contains("GLIM"))
                    Frame.Navigate(typeof(LoanAccountPage), card.Id);
                else
                    Frame.Navigate(typeof(SavingsAccountPage), card.Id);
                // Returns false after navigating, the same value the governance page's handlers
                // return when nothing changed.
                return Task.FromResult(false);
            },
            onDelete: null,
            editButton: "Open",
            deleteButton: "Delete");
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        var problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        // Replaces whatever InitializeComponent loaded with the title, the error bar and the list.
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14, Padding = new Thickness(24),
                Children =
                {
                    back,
                    new TextBlock
                    {
                        Text = $"{target.Name}: Accounts",
                        Style = (Style)Application.Current.Resources["TitleTextBlockStyle"]
                    },
                    problem,
                    list
                }
            }
        };
        // Only these three exception types are caught; any other one escapes the async void
        // handler.
        try { await list.ReloadAsync(); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
            or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }
}
