/*
 * Lets the user move money out of the account passed in as the navigation parameter and into an
 * account picked through four lists. On arrival it fetches a transfer template for the source
 * account only, which supplies the source description, any preset amount and the offices. Each
 * later pick asks for the template again with the choices made so far and refills the next list.
 * The loading flag and round counter are shared by all these requests, so refills caused by the
 * code itself are ignored and late replies are dropped. Submit builds the request, validates it,
 * asks for confirmation and then posts it.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// Moves an amount from the account handed in to another account in the SACCO.
/// The office, customer, account type and account pickers narrow each other in turn.
/// </summary>
public sealed partial class TransferPage : Page
{
    /// <summary>
    /// The source account handed in on navigation; its id and type go into every template request
    /// and into the transfer itself.
    /// </summary>
    private TransferRef? source;
    /// <summary>
    /// Template from the first request; Submit reads the source client, office and account text
    /// from it and does nothing while it is null, as after a failed load.
    /// </summary>
    private TransferTemplate? template;
    /// <summary>
    /// True while this code is itself setting list contents, so selection changes raised meanwhile
    /// make Narrow return at once instead of starting more requests.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Incremented by each Narrow call; a reply is applied only if no later call has started since
    /// it was sent.
    /// </summary>
    private int round;

    /// <summary>
    /// Every pick list shows each item's Name; its selection is read back as an Option by Id.
    /// </summary>
    private static ComboBox Box(string header, string id)
    {
        var box = new ComboBox { Header = header, Width = 320 };
        box.DisplayMemberPath = "Name";
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    private readonly ComboBox office = Box("Office", "TransferOffice");
    private readonly ComboBox client = Box("Customer", "TransferClient");
    private readonly ComboBox accountType = Box("Account Type", "TransferAccountType");
    private readonly ComboBox account = Box("Account", "TransferAccount");
    private readonly AmountBox amount = new() { Header = "Amount (UGX)", Width = 320 };
    private readonly CalendarDatePicker date = new() { Header = "Transaction Date", Width = 320, Date = DateTimeOffset.Now };
    private readonly TextBox description = new() { Header = "Description", Width = 660, AcceptsReturn = true, MinHeight = 60 };
    private readonly TextBlock from = new() { Opacity = 0.8 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly Button submit = FormLayout.Submit();

    public TransferPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(amount, "TransferAmount");
        AutomationProperties.SetAutomationId(description, "TransferDescription");
        // Each pick clears and refills only the lists after it: office refills customers, customer
        // refills account types and account type refills accounts, while choosing an account
        // starts nothing.
        office.SelectionChanged += async (_, _) => await Narrow(client);
        client.SelectionChanged += async (_, _) => await Narrow(accountType);
        accountType.SelectionChanged += async (_, _) => await Narrow(account);
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        source = (TransferRef)e.Parameter;

        Content = FormLayout.Build("Make Account Transfer", problem, submit,
            Frame.GoBack,
            from,
            new VariableSizedWrapGrid
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 340,
                ItemHeight = 72,
                MaximumRowsOrColumns = 2,
                Children = { office, client, accountType, account, amount, date },
            },
            description);

        try
        {
            // No office, customer or account type has been chosen yet, so the three filters are
            // sent as null.
            template = await TransfersApi.TransferTemplateAsync(
                App.Api, source!.AccountId, source.AccountType, null, null, null);
            from.Text = "From " + template.FromAccount;
            // A preset amount is shown with group separators and no decimals under the current
            // culture, e.g. 150000 as 150,000.
            if (template.Amount is { } a)
                amount.Text = a.ToString("N0");
            loading = true;
            office.ItemsSource = template.Offices;
            loading = false;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>
    /// Clears the pick lists from the given one onward and fills that one from
    /// a template asked for again with what has been chosen so far.
    /// </summary>
    private async Task Narrow(ComboBox clearFrom)
    {
        // Selection changes raised while lists are being cleared or refilled are ignored here,
        // so clearing a list cannot start another round of requests.
        if (loading)
            return;
        var mine = ++round;
        loading = true;
        try
        {
            // SkipWhile keeps the given list and all after it, e.g. accountType clears account
            // types and accounts but leaves customers.
            foreach (var box in new[] { client, accountType, account }.SkipWhile(b => b != clearFrom))
                box.ItemsSource = null;
            // Cleared before the await, so a pick made during the request can start its own round;
            // the round check then discards this older reply.
            loading = false;
            // Lists cleared above now give null ids, so after an office change only the office
            // filter is sent.
            var t = await TransfersApi.TransferTemplateAsync(
                App.Api, source!.AccountId, source.AccountType, Id(office), Id(client), Id(accountType));
            // A newer pick has taken over, so this reply is stale and is dropped.
            if (mine != round)
                return;
            loading = true;
            // Only the list that was cleared first is filled; the ones after it stay empty until a
            // selection is made in it.
            if (clearFrom == client)
                client.ItemsSource = t.Clients;
            if (clearFrom == accountType)
                accountType.ItemsSource = t.AccountTypes;
            if (clearFrom == account)
                account.ItemsSource = t.Accounts;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// Gives null when nothing is selected or the selection is not an Option.
    /// </summary>
    private static long? Id(ComboBox b) => (b.SelectedItem as Option)?.Id;

    private async Task Submit()
    {
        if (template is null)
            return;
        // An empty amount box gives a null amount, and a cleared date picker falls back to today.
        var request = new NewTransfer
        {
            FromAccountId = source!.AccountId,
            FromAccountType = source.AccountType,
            FromClientId = template.FromClientId,
            FromOfficeId = template.FromOfficeId,
            ToOfficeId = Id(office),
            ToClientId = Id(client),
            ToAccountType = Id(accountType),
            ToAccountId = Id(account),
            Amount = amount.Amount is { } a ? (decimal)a : null,
            Date = date.Date?.Date ?? DateTime.Today,
            Description = description.Text,
        };
        // Checked against today's date; every problem found is shown at once, joined by spaces,
        // and nothing is sent.
        var problems = TransfersApi.Validate(request, DateTime.Today);
        if (problems.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", problems));
            return;
        }
        // The destination account and customer names come from the current selections and are used
        // only in the confirmation text.
        var to = (account.SelectedItem as Option)?.Name;
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Make Account Transfer",
                $"Transfer {request.Amount:N0} from {template.FromAccount} to {to} ({(client.SelectedItem as Option)?.Name})?"))
            return;

        // Disabled while the request runs so that a second click cannot post the transfer twice,
        // and enabled again in finally whether or not it succeeds.
        submit.IsEnabled = false;
        try
        {
            await TransfersApi.TransferAsync(App.Api, request);
            await Dialogs.DoneAsync(XamlRoot, "Transfer Made", $"{request.Amount:N0} was transferred.");
            // After success the page returns to where it came from.
            Frame.GoBack();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }
}
