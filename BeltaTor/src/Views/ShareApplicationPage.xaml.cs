/*
 * Runs a form that applies for shares in a product or changes an existing application. The
 * navigation parameter picks the mode: a long client id starts a new application, and a
 * ShareEditRef loads an existing one and fills the fields from it. Choosing a product loads that
 * product's template, which supplies the savings accounts, the unit price and a held share count.
 * Submit checks the entries locally, then updates or creates the application. After a create it
 * records the waiting form, shows the new record and drops this page from the back stack. The
 * fields clientId, accountId, unitPrice and prefilling carry state between these steps.
 */
using System.Net.Http;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Arguments when modifying a share application.</summary>
public sealed record ShareEditRef(long AccountId);

/// <summary>Applying for shares in a product, or modifying an application, paid from
/// one of the client's savings accounts.</summary>
public sealed partial class ShareApplicationPage : Page
{
    readonly ComboBox product = new() { Header = "Product", Width = 320, DisplayMemberPath = "Name" };
    readonly NumberBox shares = new() { Header = "Number Of Shares", Width = 320, Minimum = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    readonly ComboBox savings = new() { Header = "Savings Account", Width = 320, DisplayMemberPath = "Name" };
    readonly ComboBox payment = new() { Header = "Payment Type", Width = 320, DisplayMemberPath = "Name" };
    readonly CalendarDatePicker submitted = new() { Header = "Submitted On", Width = 320, Date = DateTimeOffset.Now };

    /// <summary>The unit price of one share in the chosen product.</summary>
    readonly TextBlock price = new() { Opacity = 0.8 };
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    readonly Button submit = FormLayout.Submit();

    /// <summary>
    /// Set from a long navigation parameter, or replaced by the client of the application being
    /// edited.
    /// </summary>
    long clientId;
    /// <summary>
    /// Non-null only in edit mode, and it selects update instead of create in Submit.
    /// </summary>
    long? accountId;
    /// <summary>
    /// The price from the latest template load, which is passed along when an application is
    /// updated.
    /// </summary>
    decimal? unitPrice;
    /// <summary>
    /// True while the edit path sets the product, so the handler does not load the template a
    /// second time.
    /// </summary>
    bool prefilling;

    /// <summary>The client's forms — blank and waiting — where purchases are opened from.</summary>
    FormCards? forms;

    public ShareApplicationPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(product, "ShareProduct");
        AutomationProperties.SetAutomationId(shares, "ShareApplyCount");
        AutomationProperties.SetAutomationId(savings, "ShareSavings");
        AutomationProperties.SetAutomationId(payment, "SharePayment");
        // In edit mode OnNavigatedTo calls ProductChanged itself and awaits it, so the savings
        // list is loaded before the saved account is chosen.
        product.SelectionChanged += async (_, _) =>
        {
            if (!prefilling) await ProductChanged();
        };
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        accountId = (e.Parameter as ShareEditRef)?.AccountId;
        // Any other parameter type leaves clientId at its previous value.
        if (e.Parameter is long holder) clientId = holder;
        List<UIElement> page = [product, price, shares, savings, payment, submitted];
        // Form cards appear only when creating an application, and only if FormCards.CanOpen
        // allows it.
        if (accountId is null && FormCards.CanOpen)
        {
            forms = new FormCards(() => XamlRoot, "share.open", [],
                new FormRecord(clientId, null, null, null), "", pending: true);
            page.Add(forms.View);
            // Not awaited, so the page is built without waiting for the cards to load.
            forms.LoadAsync();
        }
        // The layout is shown at once with empty controls, and the awaited calls below fill them
        // in.
        Content = FormLayout.Build(accountId is null ? "Apply for Shares" : "Modify Application",
            problem, submit, Frame.GoBack, [.. page]);
        try
        {
            IReadOnlyList<Option> products = await SharesApi.ShareProductsAsync(App.Api);
            payment.ItemsSource = await ClientCharges.PaymentTypesAsync(App.Api);
            if (accountId is { } id)
            {
                NewShareAccount edit = await SharesApi.ShareApplicationAsync(App.Api, id);
                clientId = edit.ClientId;
                payment.Header = "Payment Type (Optional)";
                // Suppresses the template pre-fill while choices load.
                prefilling = true;
                product.ItemsSource = products;
                // If the saved product is not in the list, this gives null, nothing is selected
                // and ProductChanged returns without loading anything.
                product.SelectedItem = products.FirstOrDefault(p => p.Id == edit.ProductId);
                prefilling = false;
                await ProductChanged();
                if (savings.ItemsSource is IEnumerable<Option> left)
                    savings.SelectedItem = left.FirstOrDefault(o => o.Id == edit.SavingsAccountId);
                // Runs after ProductChanged, so it replaces any held count the template filled in.
                // NaN leaves the box empty when the application has no share count.
                shares.Value = edit.Shares ?? double.NaN;
                submitted.Date = new DateTimeOffset(edit.SubmittedOn);
            }
            else
            {
                product.ItemsSource = products;
            }
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
    }

    /// <summary>Loads the savings accounts and the unit price for the chosen product.</summary>
    async Task ProductChanged()
    {
        // Clearing the product selection loads nothing and leaves the previous accounts and price
        // in place.
        if (product.SelectedItem is not Option chosen) return;
        try
        {
            (IReadOnlyList<Option> accounts, decimal? unit, int? held) = await SharesApi.ShareTemplateAsync(App.Api, clientId, chosen.Id);
            unitPrice = unit;
            savings.ItemsSource = accounts;
            // Selects the first account, or nothing (-1) when the list is empty.
            savings.SelectedIndex = accounts.Count > 0 ? 0 : -1;
            // N0 rounds to whole units with group separators, so 1500 shows as "Unit price UGX
            // 1,500" in an English culture.
            price.Text = unit is null ? "" : $"Unit price UGX {unit:N0}";
            // Fills the count only while the box is empty, so a value the user typed is kept.
            if (held is int count && double.IsNaN(shares.Value)) shares.Value = count;
            // The empty account list is still applied, so the savings box is cleared as well as
            // the message being shown.
            if (accounts.Count == 0) FormLayout.Show(problem, "This customer needs an active savings account before buying shares.");
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
    }

    async Task Submit()
    {
        NewShareAccount application = new()
        {
            ClientId = clientId,
            ProductId = (product.SelectedItem as Option)?.Id,
            SavingsAccountId = (savings.SelectedItem as Option)?.Id,
            PaymentTypeId = (payment.SelectedItem as Option)?.Id,
            Shares = double.IsNaN(Numbers.Read(shares)) ? null : (int)Numbers.Read(shares),
            SubmittedOn = submitted.Date?.Date ?? DateTime.Today,
        };
        // The last argument is true only when creating a new application.
        IReadOnlyList<string> problems = SharesApi.Validate(application, DateTime.Today, accountId is null);
        if (problems.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", problems));
            return;
        }
        // Turned off so a second click cannot send another request. The finally block turns it
        // back on even after a failure.
        submit.IsEnabled = false;
        try
        {
            if (accountId is { } id)
            {
                await SharesApi.UpdateShareApplicationAsync(App.Api, id, application, unitPrice);
                await Dialogs.DoneAsync(XamlRoot, "Application Updated", "The share application was saved.");
                Frame.GoBack();
            }
            else
            {
                long created = await SharesApi.ApplyForSharesAsync(App.Api, application);
                // Only in create mode, and only when form cards were opened, is the new account id
                // saved against the client's waiting form.
                if (forms is not null) await forms.StoreWaitingAndReportAsync(new FormRecord(clientId, null, null, created));
                await Dialogs.DoneAsync(XamlRoot, "Application Submitted", "The share application was submitted.");
                // Replaces this form so going back skips it.
                Frame.Navigate(typeof(RecordPage), new RecordRef("share", created));
                if (Frame.BackStack.Count > 0) Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
            }
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }
}
