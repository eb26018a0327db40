/*
 * Builds the integrations screen in code. Each navigation wraps the shared panel with an error
 * bar, and Load fills that panel: for each of Sms, Ussd and Ai it adds a heading and balance
 * fields, then buy buttons when the user has the permission. After those come buttons that open
 * reports. Buy asks for confirmation and sends the purchase with an id that stays in purchaseIds
 * until the purchase succeeds, then rebuilds the panel through Load. A listed error for one
 * service adds a message under its heading, and the loop goes on to the next service.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Buying subscription bundles: each service's balance and Buy buttons
/// for its Sms, Ussd and Ai bundles, plus buttons that open the delivery logs.</summary>
public sealed partial class IntegrationsPage : Page
{
    /// <summary>
    /// Both fields outlive reloads; the error bar is placed once by OnNavigatedTo, and Load only
    /// refills host.
    /// </summary>
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    readonly StackPanel host = new() { Spacing = 12 };

    /// <summary>Purchase id held per (subscription service, bundle) while trying to buy,
    /// so a retried purchase after a timeout or failure is recognised — not charged twice.</summary>
    readonly Dictionary<(string Service, long BundleId), string> purchaseIds = [];

    public IntegrationsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        Content = ServicesLayout.Wrap("Integrations", problem, host);
        await Load();
    }

    async Task Load()
    {
        // Clearing first lets a reload after a purchase rebuild the panel rather than append a
        // second copy.
        host.Children.Clear();
        foreach (var kind in new[] { ServiceKind.Sms, ServiceKind.Ussd, ServiceKind.Ai })
        {
            host.Children.Add(ServicesLayout.Heading(kind.Title));
            try
            {
                host.Children.Add(ServicesLayout.Fields(
                    await SubscriptionApi.ServiceBalanceAsync(App.Api, kind), kind.Title + "Balance"));
                var bundles = await SubscriptionApi.BundlesAsync(App.Api, kind);
                // The permission name is built from the path, so a path of "sms" checks
                // "SUBSCRIPTION_BUYSMSBUNDLE"; with no bundles or no permission, the row is
                // skipped.
                if (bundles.Count > 0 && ServicesLayout.Can("SUBSCRIPTION_BUY" + kind.Path.ToUpperInvariant() + "BUNDLE"))
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                    foreach (var bundle in bundles)
                    {
                        var button = new Button { Content = $"Buy {bundle.Name} (UGX {bundle.PriceUgx:N0})" };
                        // Each iteration's kind and bundle are captured, so every button buys its
                        // own bundle.
                        button.Click += async (_, _) => await Buy(kind, bundle);
                        row.Children.Add(button);
                    }
                    host.Children.Add(row);
                }
            }
            catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
            {
                // Only ApiException text is shown; network errors and cancellations get a generic
                // note, and anything already added for this service stays above it.
                host.Children.Add(new TextBlock
                {
                    Text = error is ApiException api ? api.Message : "Not available.",
                    Opacity = 0.7,
                });
            }
        }
        host.Children.Add(ServicesLayout.Heading("Logs"));
        var logs = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 240, ItemHeight = 44 };
        foreach (var (label, report) in new[]
        {
            ("SMS Delivery Log", "SMS Delivery Log Search"),
            ("Email Delivery Log", "Email Delivery Log Search"),
            ("Mobile Money Transactions", "Mobile Money Transactions Search"),
            ("USSD Registrations", "USSD Registrations Search"),
            ("USSD Sessions", "USSD Sessions Search"),
            ("USSD Loan Requests", "USSD Loan Requests Search"),
            ("CRB Checks", "CRB Checks Search"),
            ("Qualifications", "Qualifications Search"),
        })
        {
            var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 8, 8) };
            // The report name goes as the navigation parameter, which ReportsPage receives.
            button.Click += (_, _) => Frame.Navigate(typeof(ReportsPage), report);
            logs.Children.Add(button);
        }
        host.Children.Add(logs);
    }

    /// <summary>Confirm, then purchase a bundle from the Service Wallet. Each attempt
    /// carries a purchase id; a retry after a timeout or failure reuses it, so the
    /// same purchase is never charged twice.</summary>
    async Task Buy(ServiceKind kind, ServiceBundle bundle)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Buy " + kind.Title + " Bundle", $"Buy {bundle.Name}: {bundle.Quantity:N0} {kind.Unit.ToLowerInvariant()} for UGX {bundle.PriceUgx:N0} from your Service Wallet?"))
            return;
        // The key uses kind.Path as its Service part.
        var key = (kind.Path, bundle.Id);
        if (!purchaseIds.TryGetValue(key, out var purchaseId))
            purchaseIds[key] = purchaseId = Guid.NewGuid().ToString(); // remember before sending
        try
        {
            await SubscriptionApi.BuyBundleAsync(App.Api, kind, bundle.Id, purchaseId);
            // The id is dropped only after success, so a later purchase of the same bundle gets a
            // new id.
            purchaseIds.Remove(key);
            await Dialogs.DoneAsync(XamlRoot, "Bundle Bought", bundle.Name + " was added.");
            // Reloading refreshes the balances that the purchase changed.
            await Load();
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // On failure the purchase id stays stored for the next attempt.
            FormLayout.Show(problem, error);
        }
    }
}
