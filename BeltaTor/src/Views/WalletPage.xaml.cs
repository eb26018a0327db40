/*
 * Builds the Service Wallet page when it is navigated to: a balance panel, wallet action buttons
 * and report buttons that open the reports page with a saved search name, then it loads the
 * balance. Each action runs a dialog flow that returns true only after a request has been sent,
 * and Act then reloads the balance; false means the user cancelled or the input was rejected.
 * TopUp gathers a mobile money or bank deposit and validates it. For a bank deposit it requires a
 * picked receipt file, then confirms, creates the top-up and uploads the receipt. Liquidate
 * gathers a payout destination, checks the required fields itself, confirms and creates the
 * liquidation request.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Service Wallet balance, actions, and saved report searches.</summary>
public sealed partial class WalletPage : Page
{
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// One panel is reused across reloads; Load clears and refills it, so its place in the layout
    /// stays fixed.
    /// </summary>
    private readonly StackPanel balance = new();

    public WalletPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Top Up is added only when the permission check passes, but Liquidate is always added.
        if (ServicesLayout.Can("SUBSCRIPTION_TOPUP"))
            actions.Children.Add(Act("Top Up", TopUp, accent: true));
        actions.Children.Add(Act("Liquidate", Liquidate));

        var searches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (label, report) in new[]
        {
            ("Transactions", "Service Wallet Transactions Search"),
            ("Top-ups", "Service Wallet Top-ups Search"),
            ("Liquidations", "Service Wallet Liquidations Search"),
        })
        {
            var button = new Button { Content = label };
            // The report name goes to ReportsPage as the navigation parameter; each handler
            // captures its own tuple element from the loop.
            button.Click += (_, _) => Frame.Navigate(typeof(ReportsPage), report);
            searches.Children.Add(button);
        }

        Content = ServicesLayout.Wrap("Service Wallet", problem, balance, actions,
            ServicesLayout.Heading("Reports"), searches);
        await Load();
    }

    private async Task Load()
    {
        // Clearing first means a failed load leaves the balance empty rather than stale, with the
        // error shown in the bar.
        balance.Children.Clear();
        try
        {
            balance.Children.Add(ServicesLayout.Fields(
                await SubscriptionApi.WalletAsync(App.Api), "WalletBalance"));
        }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, exception);
        }
    }

    private Button Act(string label, Func<Task<bool>> run, bool accent = false)
    {
        var button = new Button { Content = label };
        if (accent)
            button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        // The automation id drops spaces from the label, so Top Up becomes WalletTopUp.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(button,
            "Wallet" + label.Replace(" ", ""));
        button.Click += async (_, _) =>
        {
            // Unlike the page load, this handler also catches IOException, and it shows only the
            // exception message; the balance reloads only when the action reports true.
            try { if (await run()) await Load(); }
            catch (Exception exception) when (
                exception is ApiException or HttpRequestException or TaskCanceledException or IOException)
            { FormLayout.Show(problem, exception.Message); }
        };
        return button;
    }

    /// <summary>Top up the wallet by mobile money or bank deposit.</summary>
    private async Task<bool> TopUp()
    {
        var channel = new ComboBox
        {
            Header = "Pay By",
            ItemsSource = SubscriptionApi.TopupChannels.Select(c => c.Label).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var amount = new AmountBox { Header = "Amount (UGX)" };
        var provider = new ComboBox
        {
            Header = "Network",
            ItemsSource = SubscriptionApi.Providers,
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var msisdn = new TextBox { Header = "Payer's Mobile Number (256XXXXXXXXX)" };
        var bank = new TextBox { Header = "Bank", Visibility = Visibility.Collapsed };
        var reference = new TextBox { Header = "Deposit Reference", Visibility = Visibility.Collapsed };
        // Index 0 is treated as mobile money, which shows network and number and hides bank and
        // reference; any other index does the reverse. The handler is attached after SelectedIndex
        // is set, so the starting visibilities in the initialisers must match index 0.
        channel.SelectionChanged += (_, _) =>
        {
            var momo = channel.SelectedIndex == 0;
            provider.Visibility = msisdn.Visibility = momo ? Visibility.Visible : Visibility.Collapsed;
            bank.Visibility = reference.Visibility = momo ? Visibility.Collapsed : Visibility.Visible;
        };

        if (!await Dialogs.FormAsync(XamlRoot, "Top Up Service Wallet", channel, amount, provider, msisdn, bank, reference))
            return false;

        // Math.Max turns a SelectedIndex of -1 (nothing selected) into the first channel instead
        // of an out-of-range index.
        var code = SubscriptionApi.TopupChannels[Math.Max(0, channel.SelectedIndex)].Value;
        // Checking is left to ValidateTopup; any messages it returns are joined into one notice,
        // and nothing is sent.
        var problems = SubscriptionApi.ValidateTopup(code, amount.Amount,
            bank.Text, reference.Text, msisdn.Text);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Submitted", string.Join(" ", problems));
            return false;
        }

        (byte[] Content, string FileName)? receipt = null;
        // Only the BANK code needs a receipt, and cancelling the file picker returns before any
        // request is made.
        if (code == "BANK")
        {
            await Dialogs.DoneAsync(XamlRoot, "Bank Deposit Receipt",
                "Choose the bank deposit slip; Landedex reviews it before crediting the wallet.");
            receipt = await ServicesLayout.PickFileAsync(".pdf", ".jpg", ".jpeg", ".png");
            if (receipt is null)
                return false;
        }

        // N0 formats with group separators and no decimals, so 50000 shows as 50,000 under an
        // en-US culture.
        var sure = code == "BANK"
            ? $"Submit a UGX {amount.Amount:N0} bank deposit (reference {reference.Text.Trim()}) for Landedex review?"
            : $"Request UGX {amount.Amount:N0} from {msisdn.Text.Trim()}? The payer approves the prompt on their phone.";
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Top Up Service Wallet", sure))
            return false;

        var id = await SubscriptionApi.CreateTopupAsync(App.Api, SubscriptionApi.TopupBody(code,
            amount.Amount!.Value, bank.Text, reference.Text,
            provider.SelectedItem as string, msisdn.Text));
        // The receipt upload runs only for a bank deposit whose created id is positive; otherwise
        // it is skipped.
        if (receipt is { } attached && id > 0)
            await SubscriptionApi.UploadTopupReceiptAsync(App.Api, id, attached.Content, attached.FileName);
        await Dialogs.DoneAsync(XamlRoot, "Top-up Submitted", code == "BANK"
            ? "Landedex reviews the deposit and credits the wallet." : "The wallet is credited once the payer approves.");
        return true;
    }

    /// <summary>Move balance to a mobile wallet or bank account.</summary>
    private async Task<bool> Liquidate()
    {
        var amount = new AmountBox { Header = "Amount (UGX)" };
        var channel = new ComboBox
        {
            Header = "Pay To",
            ItemsSource = new[] { "Mobile Money", "Bank Account" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var provider = new ComboBox
        {
            Header = "Network",
            ItemsSource = SubscriptionApi.Providers,
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var phone = new TextBox { Header = "Mobile Number (256XXXXXXXXX)" };
        var name = new TextBox { Header = "Account Name", Visibility = Visibility.Collapsed };
        var number = new TextBox { Header = "Account Number", Visibility = Visibility.Collapsed };
        var bank = new TextBox { Header = "Bank", Visibility = Visibility.Collapsed };
        var branch = new TextBox { Header = "Branch", Visibility = Visibility.Collapsed };
        var notes = new TextBox { Header = "Notes" };
        // This follows the same pattern as TopUp: index 0 is mobile money and shows network and
        // phone, and any other index shows the four bank account boxes.
        channel.SelectionChanged += (_, _) =>
        {
            var momo = channel.SelectedIndex == 0;
            provider.Visibility = phone.Visibility = momo ? Visibility.Visible : Visibility.Collapsed;
            name.Visibility = number.Visibility = bank.Visibility = branch.Visibility =
                momo ? Visibility.Collapsed : Visibility.Visible;
        };

        if (!await Dialogs.FormAsync(XamlRoot, "Liquidate Service Wallet", amount,
                channel, provider, phone, name, number, bank, branch, notes))
            return false;

        var momo = channel.SelectedIndex == 0;
        // The pattern is not > 0 rejects a null amount as well as zero or negatives. Mobile money
        // needs a phone number, and a bank payout needs an account number and a bank, while
        // account name, branch and notes may be blank.
        if (amount.Amount is not > 0 || (momo
            ? phone.Text.Trim().Length == 0
            : number.Text.Trim().Length == 0 || bank.Text.Trim().Length == 0))
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Submitted", "Enter the amount and where to pay it.");
            return false;
        }
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Liquidate Service Wallet",
            $"Pay UGX {amount.Amount:N0} out of the Service Wallet?"))
            return false;
        // The amount is non-null here because of the check above. Every box's text is passed
        // whatever the channel, including hidden ones, and momo picks MOMO or BANK as the channel
        // code.
        await SubscriptionApi.CreateLiquidationAsync(App.Api,
            SubscriptionApi.LiquidationBody(amount.Amount!.Value, momo ? "MOMO" : "BANK",
                provider.SelectedItem as string, phone.Text, name.Text, number.Text,
                bank.Text, branch.Text, notes.Text));
        await Dialogs.DoneAsync(XamlRoot, "Liquidation Requested",
            "Landedex reviews and pays it out.");
        return true;
    }
}
