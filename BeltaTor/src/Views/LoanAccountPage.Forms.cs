/*
 * Holds three helpers nested in the loan account page. The first is a repayment form that shows or
 * hides fields by payment channel and fetches the customer's savings accounts when the money comes
 * from savings. The second checks a chargeback amount. The third fills a panel with titled record
 * lists and runs the add-guarantor flow. The detail lists and the guarantor calls all pass the
 * page's id to the API, and adding or editing collateral goes to the page's Collateral method.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage
{
    /// <summary>The repayment form's fields, shown or hidden to suit the channel the money comes in through.</summary>
    private sealed partial class RepaymentForm
    {
        public RadioButtons how = null!;
        public CalendarDatePicker date = null!;
        public AmountBox amount = null!;
        public ComboBox type = null!, from = null!;
        public TextBox narration = null!, receipt = null!, note = null!;
        public IReadOnlyList<PaymentTypeChoice> types = [];
        /// <summary>
        /// Refresh fetches this list only while it is empty, so once accounts are loaded they are
        /// reused on later refreshes.
        /// </summary>
        public IReadOnlyList<PayFromAccount> savings = [];
        public PayInSummary s = null!;
        /// <summary>
        /// Chooses the default narration wording when paying from savings.
        /// </summary>
        public bool prepay;

        /// <summary>The channel the radio buttons name.</summary>
        private string Channel() => LoanAccountPage.Channel(how);

        /// <summary>Shows the fields the chosen channel needs, and loads the customer's savings accounts when paying from savings.</summary>
        internal async void Refresh()
        {
            var mobile = Channel() == "Mobile Money";
            var channel = Channel();
            var typed = channel == "Cash" || channel == "Bank";
            var fromSavings = Channel() == "Customer's Savings";
            // Mobile Money hides the date, amount and narration fields; every other channel shows
            // them.
            date.Visibility = amount.Visibility = narration.Visibility = mobile ? Visibility.Collapsed : Visibility.Visible;
            // Only Cash and Bank show the payment type, receipt and note fields.
            type.Visibility = receipt.Visibility = note.Visibility = typed ? Visibility.Visible : Visibility.Collapsed;
            from.Visibility = fromSavings ? Visibility.Visible : Visibility.Collapsed;
            if(typed)
            {
                // The type list is filtered by whether the channel is Cash, so Bank gets its own
                // choices.
                var choices = LoanApprovalApi.ForChannel(types, Channel() == "Cash");
                type.ItemsSource = choices;
                // A single choice is selected for the user; with several, none is selected so one
                // must be picked.
                type.SelectedIndex = choices.Count == 1 ? 0 : -1;
            }
            // Stops here unless the channel is savings and no accounts are held yet.
            if(!fromSavings || savings.Count != 0)
            {
                return;
            }
            try
            {
                savings = await LoanPayInApi.PayFromAccountsAsync(App.Api, s.ClientId);
            }
            // The form's own dialog is open, so a failure is told in the account box; the list
            // stays empty and is asked for again on the next refresh.
            catch(Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                // An API error shows its own message; connection failures and cancellations get a
                // generic one.
                from.PlaceholderText = ex is ApiException ? ex.Message
                    : "Landedex could not be reached. Check your connection and try again.";
                return;
            }
            from.ItemsSource = savings;
            // The placeholder is cleared when accounts exist, so the prompt only appears for the
            // empty case.
            from.PlaceholderText = savings.Count == 0 ? "The customer has no savings account with a balance" : "";
            // One account is selected automatically; with more than one, the user chooses.
            if(savings.Count == 1)
            {
                from.SelectedIndex = 0;
            }
            // Existing narration is kept; for example, an empty box with prepay set becomes "Loan
            // payoff from savings".
            if(narration.Text.Length == 0)
            {
                narration.Text = prepay ? "Loan payoff from savings" : "Loan repayment from savings";
            }
        }
    }

    /// <summary>A chargeback amount, which must be above zero and no more than the transaction allows.</summary>
    private sealed class ChargebackEntry
    {
        public LoanTransactionDetail detail;
        public AmountBox amount;

        /// <summary>
        /// An empty box has a null Amount, so both comparisons are false and it is invalid. With
        /// 50,000 allowed, 50,000 passes and 50,001 fails.
        /// </summary>
        internal bool IsValid() => amount.Amount > 0 && amount.Amount <= detail.ChargebackAllowed;
    }

    /// <summary>The loan's detail sections: guarantors, terms, collateral, delinquency and the original schedule.</summary>
    private sealed partial class DetailsSections
    {
        public StackPanel panel;
        public LoanAccountPage page;

        internal async Task AddSectionAsync(string title, RecordList list)
        {
            // The heading and list are added before reloading, so the section appears at once and
            // fills in when the data arrives.
            panel.Children.Add(new TextBlock { Text = title, Style = (Style) Application.Current.Resources["SubtitleTextBlockStyle"] });
            panel.Children.Add(list);
            await list.ReloadAsync();
        }

        internal Task<IReadOnlyList<RecordCard>> GuarantorsAsync() => LoanDetailsApi.GuarantorsAsync(App.Api, page.id);

        /// <summary>Finds a customer, asks for the relationship and any pledged savings, and adds them as a guarantor.</summary>
        /// <returns>Whether a guarantor was added.</returns>
        internal async Task<bool> AddGuarantorAsync()
        {
            var search = await Dialogs.AskTextAsync(page.XamlRoot, "Add Guarantor", "Customer Name or Number", "", true);
            // A cancelled or blank search ends the flow without adding anyone.
            if(string.IsNullOrWhiteSpace(search))
            {
                return false;
            }
            var found = await ClientsApi.SearchAsync(App.Api, new ClientFilters(-1L, 300, search.Trim(), "", ""), 0, 50, default);
            // Each match is labelled as its name followed by the customer number in brackets; its
            // client id is kept as the option's Id.
            var options = found.Rows.Select(r => new Option(r.ClientId, r.Name + " (" + r.CustomerNo + ")")).ToList();
            if(options.Count == 0)
            {
                await Dialogs.DoneAsync(page.XamlRoot, "No Match", "No active customers match.");
                return false;
            }
            // The first match is preselected, so confirming the form without a change picks it.
            var guarantor = new ComboBox { Header = "Guarantor", ItemsSource = options, DisplayMemberPath = "Name", SelectedIndex = 0 };
            var relationship = new ComboBox { Header = "Relationship" };
            relationship.ItemsSource = await LoanDetailsApi.GuarantorRelationshipsAsync(App.Api, page.id);
            relationship.DisplayMemberPath = "Name";
            relationship.PlaceholderText = "Optional";
            // Cancelling the form, or confirming it with no guarantor selected, ends the flow.
            if(!await Dialogs.FormAsync(page.XamlRoot, "Add Guarantor", new FrameworkElement[] { guarantor, relationship })
                || guarantor.SelectedItem is not Option chosen)
            {
                return false;
            }
            var pledge = await LoanDetailsApi.GuarantorPledgeAsync(App.Api, page.id, chosen.Id);
            var standing = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = $"Loans Guaranteed: {pledge.Guarantees}   Still Guaranteed: UGX {pledge.Guaranteed:N0}\nOwn Loans in Arrears: {pledge.LoansInArrears}   Savings Balance: UGX {pledge.Savings:N0}",
            };
            // The standing text turns red when the guarantor has loans of their own in arrears.
            if(pledge.LoansInArrears > 0)
            {
                standing.Foreground = new SolidColorBrush(Color.FromArgb(255, 180, 35, 24));
            }
            var account = new ComboBox
            {
                Header = "Pledged Savings Account",
                ItemsSource = pledge.Accounts,
                DisplayMemberPath = "Label",
                PlaceholderText = !pledge.PledgeHeld ? "This loan product does not hold pledged savings" : pledge.Accounts.Count == 0 ? "No savings account to pledge" : "Optional",
                IsEnabled = pledge.Accounts.Count > 0,
            };
            var amount = new AmountBox { Header = "Amount Guaranteed (UGX)", IsEnabled = pledge.Accounts.Count > 0 };
            // The pledge form is shown again, with the values already entered, until the input
            // passes the checks or the user cancels.
            while(true)
            {
                if(!await Dialogs.FormAsync(page.XamlRoot, "Pledge: " + chosen.Name, new FrameworkElement[] { standing, account, amount }))
                {
                    return false;
                }
                var pledged = account.SelectedItem as PledgeAccount;
                // An account and an amount must be given together. For example, an account with no
                // amount shows the message and reopens the form.
                if((pledged is null) != (amount.Amount is null))
                {
                    await Dialogs.DoneAsync(page.XamlRoot, "Pledge", "Choose the account and the amount together, or leave both empty.");
                    continue;
                }
                // The balance check runs only when the account has a known balance; with a balance
                // of 100,000, an amount of 120,000 is rejected.
                if(pledged is not null && pledged.Balance is decimal balance && amount.Amount > balance)
                {
                    await Dialogs.DoneAsync(page.XamlRoot, "Pledge", $"Amount Guaranteed cannot be more than the account's balance (UGX {balance:N0}).");
                    continue;
                }
                break;
            }
            // The relationship and pledge are optional, so null ids and a null amount are passed
            // when they are left empty.
            await LoanDetailsApi.AddGuarantorAsync(App.Api, page.id, chosen.Id, (relationship.SelectedItem as Option)?.Id,
                (account.SelectedItem as PledgeAccount)?.Id, amount.Amount);
            return true;
        }

        /// <summary>
        /// These loaders fetch the cards for one section of the page's loan.
        /// </summary>
        internal Task<IReadOnlyList<RecordCard>> AccountDetailAsync() => LoanTermsApi.AccountDetailAsync(App.Api, page.id);

        internal Task<IReadOnlyList<RecordCard>> CollateralAsync() => LoanCollateralApi.CollateralCardsAsync(App.Api, page.id);

        /// <summary>
        /// Passing null asks the page to create new collateral; the edit path below passes the
        /// card's id instead.
        /// </summary>
        internal Task<bool> AddCollateralAsync() => page.Collateral(null);

        internal Task<bool> EditCollateralAsync(RecordCard card) => page.Collateral(card.Id);

        internal Task<IReadOnlyList<RecordCard>> DelinquencyHistoryAsync() => LoanDetailsApi.DelinquencyHistoryAsync(App.Api, page.id);

        internal Task<IReadOnlyList<RecordCard>> OriginalScheduleAsync() => LoanDetailsApi.OriginalScheduleAsync(App.Api, page.id);
    }
}
