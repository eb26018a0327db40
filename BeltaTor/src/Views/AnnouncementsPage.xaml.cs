using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Announcing: the list of announcements with edit and delete,
/// pulled fresh from the server each time the page opens.</summary>
public sealed partial class AnnouncementsPage : Page
{
    public AnnouncementsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Built anew on every visit, so no list or error from an earlier visit carries over.
        var problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        var results = new RecordList();
        AutomationProperties.SetAutomationId(results, "Announcements");
        // The list is given a loader rather than data, so each reload fetches from the server
        // again.
        results.Configure(() => SubscriptionApi.AnnouncementsAsync(App.Api), "No announcements yet.",
            editButton: "Edit", deleteButton: "Delete");
        Content = ServicesLayout.Wrap("Announcements", problem, results);
        try
        {
            // Fresh from the server every time the page opens.
            await results.ReloadAsync();
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Only API, network and timeout errors are shown in the bar; any other exception is
            // not caught here.
            FormLayout.Show(problem, error);
        }
    }
}
