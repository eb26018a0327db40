/*
 * Shows the institution's profile fields in a grid and, when the session may update the
 * subscription, an Edit button that opens a dialog for the physical address and contact email.
 * Only the entries that ProfileChanges derives from the new and saved values are sent. After a
 * successful save the page reloads, rebuilding the host panel from fresh data. API, network and
 * cancellation errors from loading or saving go to the error bar and are not rethrown.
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

namespace BeltaTor.Views;

/// <summary>The institution's own account — addresses and contacts.</summary>
public sealed partial class SubscriptionAccountPage : Page
{
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true,
    };

    /// <summary>
    /// Holds the Edit button and the field grid, and Load clears and refills it inside the frame
    /// built on navigation.
    /// </summary>
    private readonly StackPanel host = new() { Spacing = 12 };

    public SubscriptionAccountPage() => InitializeComponent();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        Content = ServicesLayout.Wrap("Account", problem, host);
        await Load();
    }

    private async Task Load()
    {
        // Clearing first makes a reload after saving replace the old button and grid rather than
        // add a second set.
        host.Children.Clear();
        try
        {
            var (fields, _) = await SubscriptionApi.ProfileAsync(App.Api);

            if (ServicesLayout.Can("UPDATE_SUBSCRIPTION"))
            {
                var edit = new Button { Content = "Edit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
                AutomationProperties.SetAutomationId(edit, "AccountEdit");
                // The handler captures this load's fields, so the dialog is prefilled with the
                // values shown in the grid.
                edit.Click += async (_, _) =>
                {
                    // A missing field gives null, which becomes an empty string so the text box
                    // starts blank.
                    var savedAddress = Find(fields, "Physical Address") ?? "";
                    var savedEmail = Find(fields, "Contact Email") ?? "";
                    var address = new TextBox { Header = "Physical Address", Text = savedAddress };
                    var email = new TextBox { Header = "Contact Email", Text = savedEmail };
                    // Cancelling the dialog leaves the page unchanged and sends nothing.
                    if (!await Dialogs.FormAsync(XamlRoot, "Edit Account", address, email)) return;

                    var changes = SubscriptionApi.ProfileChanges(address.Text, savedAddress, email.Text, savedEmail);
                    // When ProfileChanges returns no entries, for example when neither box was
                    // edited, no request is made.
                    if (changes.Count == 0) return;
                    try
                    {
                        await SubscriptionApi.UpdateProfileAsync(App.Api, changes);
                        await Dialogs.DoneAsync(XamlRoot, "Account Updated", "The account was saved.");
                        // Reloading clears the host, so this button and its handler are replaced
                        // by new ones.
                        await Load();
                    }
                    catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
                    {
                        // A failed save leaves the previously loaded fields on screen and reports
                        // the error in the bar.
                        FormLayout.Show(problem, error);
                    }
                };
                host.Children.Add(edit);
            }
            host.Children.Add(ServicesLayout.Fields(fields, "AccountFields"));
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }

        // A key that is absent gives the default pair, whose Value is null.
        string Find(IReadOnlyList<KeyValuePair<string, string>> all, string key)
            => all.FirstOrDefault(f => f.Key == key).Value;
    }
}
