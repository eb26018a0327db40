/*
 * Builds the billing page when it is navigated to, from three record lists (invoices, plans and
 * service prices), each given a loader, an empty-list message and button labels, and then lays
 * them out under headings. The plans loader reads the profile's current pricing tier and asks for
 * the plans with that id. It also keeps the price cards that come back in a local, which the price
 * list's loader returns later, so plans must reload before prices. A load error of the handled
 * kinds stops the remaining loads and shows in the error bar.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Subscription billing: invoices (with download), plans, and service prices.</summary>
public sealed partial class BillingPage : Page
{
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly RecordList invoices = new();
    private readonly RecordList tiers = new();
    private readonly RecordList prices = new();

    public BillingPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(invoices, "Invoices");
        invoices.Configure(() => SubscriptionApi.InvoicesAsync(App.Api), "No invoices yet.",
            onEdit: async card =>
            {
                // Review the invoice itself; the PDF is one click away in the preview.
                await ReportFiles.PreviewAsync(XamlRoot, "Invoice " + card.Title, pdf: true,
                    fetch: () => SubscriptionApi.InvoicePdfAsync(App.Api, card.Id));
                return false;
            },
            editButton: "Download PDF", deleteButton: "Delete");

        // The service prices arrive with the plans and fill the price list.
        IReadOnlyList<RecordCard> priceCards = Array.Empty<RecordCard>();
        tiers.Configure(async () =>
        {
            var profile = (await SubscriptionApi.ProfileAsync(App.Api)).Profile;
            // currentId stays null unless the profile has a pricingTier object with an id:
            // pricingTier {"id": 3} gives 3, while a missing or null pricingTier gives null.
            // GetInt64 throws if that id is not a number that fits a long.
            long? currentId = profile.TryGetProperty("pricingTier", out var tier)
                && tier.ValueKind == System.Text.Json.JsonValueKind.Object
                && tier.TryGetProperty("id", out var idProperty)
                ? idProperty.GetInt64() : null;
            (var cards, priceCards) = await SubscriptionApi.PlanAsync(App.Api, currentId);
            return cards;
        }, "No plans on offer.", onEdit: async card =>
        {
            // The current plan is recognised only by its badge text, and choosing it just shows a
            // notice.
            if (card.Badges.Contains("Current Plan"))
            {
                await Dialogs.DoneAsync(XamlRoot, "Current Plan", card.Title + " is already the plan.");
                return false;
            }
            // If no field is named Monthly Fee, FirstOrDefault yields a default pair and fee takes
            // the default value in the prompt.
            var fee = card.Fields.FirstOrDefault(f => f.Key == "Monthly Fee").Value;
            if (!await Dialogs.ConfirmAsync(XamlRoot, "Change Plan",
                $"Move to the {card.Title} plan ({fee} a month) from the next billing cycle?"))
                return false;
            // The handler returns true only after the change request has been sent; every earlier
            // exit returns false.
            await SubscriptionApi.ChangePlanAsync(App.Api, card.Id);
            await Dialogs.DoneAsync(XamlRoot, "Plan Changed",
                "The " + card.Title + " plan starts from the next billing cycle.");
            return true;
        }, editButton: "Choose Plan", deleteButton: "Delete");
        // The lambda captures the priceCards local, so it reads the value when the list reloads,
        // not now; before tiers has loaded it is still the empty array.
        prices.Configure(() => Task.FromResult(priceCards), "No service prices.",
            editButton: "Edit", deleteButton: "Delete");

        Content = ServicesLayout.Wrap("Billing", problem,
            ServicesLayout.Heading("Invoices"), invoices,
            ServicesLayout.Heading("Plans"), tiers,
            ServicesLayout.Heading("Service Prices"), prices);
        try
        {
            // The sequence matters: tiers must reload before prices, and an exception skips any
            // reloads after it.
            await invoices.ReloadAsync();
            await tiers.ReloadAsync();
            await prices.ReloadAsync();
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, exception);
        }
    }
}
