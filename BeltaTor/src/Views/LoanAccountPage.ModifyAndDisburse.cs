/*
 * Builds two dialogs on the loan account page: one edits a loan application's terms and one pays
 * out the loan. Each method builds its controls in code, shows them through a shared form dialog,
 * checks the input, calls the loans API and reports the outcome in a second dialog. Each returns
 * true only when something was sent, and false when the officer cancels or the input is rejected.
 * The disbursement form re-runs a local Sync routine whenever the payout method changes, so the
 * amount and the other fields follow the chosen method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BeltaTor.Controls;
using Landedex.Core;
using BeltaTor.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    /// <summary>Modify the principal, the number of repayments, the interest rate and the
    /// expected disbursement date.</summary>
    private async Task<bool> ModifyAsync()
    {
        // The current terms are loaded first so the form opens prefilled, and the same record is
        // later copied so that fields the form does not show are sent back unchanged.
        var t = await LoansApi.LoanTermsAsync(App.Api, this.id);
        var principal = new AmountBox { Header = "Principal (UGX)", Amount = t.Principal };
        var repayments = new NumberBox
        {
            Header = "Number Of Repayments", Value = t.Repayments,
            Minimum = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var rate = new NumberBox
        {
            Header = "Interest Rate (%)", Value = (double)t.Rate,
            Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden
        };
        var expected = new CalendarDatePicker
        {
            Header = "Expected Disbursement On", Date = new DateTimeOffset(t.ExpectedDisbursement)
        };
        AutomationProperties.SetAutomationId(principal, "ModifyPrincipal");
        // A false result means the dialog was dismissed, so nothing is validated or sent.
        if (!await Dialogs.FormAsync(this.XamlRoot, "Modify Application", principal, repayments, rate, expected)) return false;
        // The repayments box is read twice; an empty box reads as NaN, so a cleared count, like a
        // principal that is zero, negative or missing, stops the save.
        if (principal.Amount is not { } p || p <= 0 || double.IsNaN(Numbers.Read(repayments)) || Numbers.Read(repayments) < 1)
        {
            await Dialogs.DoneAsync(this.XamlRoot, "Not Saved", "Enter the principal and number of repayments.");
            return false;
        }
        // The record copy replaces only these four fields; an empty rate box keeps the old rate
        // and a cleared date keeps the old expected date.
        await LoansApi.ModifyLoanAsync(App.Api, this.id, t with
        {
            Principal = p,
            Repayments = (int)Numbers.Read(repayments),
            Rate = double.IsNaN(Numbers.Read(rate)) ? t.Rate : (decimal)Numbers.Read(rate),
            ExpectedDisbursement = expected.Date?.Date ?? t.ExpectedDisbursement
        });
        // When the page's loan is not loaded, the account number is left out of the message.
        await Dialogs.DoneAsync(this.XamlRoot, "Application Modified", $"Loan {this.loan?.AccountNo} was saved.");
        return true;
    }
    /// <summary>
    /// Pays out the loan by mobile money, cash, bank or, with permission, into the customer's
    /// savings. It returns whether the payout was started.
    /// </summary>
    private async Task<bool> DisburseAsync()
    {
        var choices = new List<string> { "Mobile Money", "Cash", "Bank" };
        // The savings option is offered only when the officer holds that permission, so the radio
        // list has three or four entries.
        if (Can("DISBURSETOSAVINGS_LOAN"))
            choices.Add("Customer's Savings");
        var how = new RadioButtons
        {
            Header = "Pay Out By", ItemsSource = choices, SelectedIndex = 0,
            MaxColumns = 4,
        };
        AutomationProperties.SetAutomationId(how, "LoanPayOutBy");
        // Payment types are fetched once, before the form opens, and Sync attaches them to the
        // combo box.
        var types = await LoanApprovalApi.PaymentTypeChoicesAsync(App.Api);
        var date = new CalendarDatePicker
        {
            Header = "Disbursed On", Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The loan's principal arrives as text; when the loan is not loaded, an empty string is
        // parsed instead.
        var principal = ClientCharges.ParseAmount(this.loan?.Principal ?? "");
        var amount = new AmountBox { Header = "Amount (UGX)", Amount = principal };
        AutomationProperties.SetAutomationId(amount, "LoanAmount");
        var type = new ComboBox
        {
            Header = "Payment Type", DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var narration = new TextBox { Header = "Narration", MaxLength = 100 };
        AutomationProperties.SetAutomationId(narration, "LoanNarration");
        var receipt = new TextBox { Header = "Receipt or Reference No.", PlaceholderText = "Optional", MaxLength = 100 };
        var note = new TextBox { Header = "Internal Note" };
        // Only a payout into savings lets the officer edit the amount. Cash is held at
        // PayOutByCash.LimitUgx: a larger or empty amount is set to the limit. Switching to any
        // other way gives back the loan's amount.
        void Sync()
        {
            type.ItemsSource = types;
            var through = how.SelectedItem as string;
            amount.IsEnabled = through == "Customer's Savings";
            type.IsEnabled = through == "Cash" || through == "Bank";
            narration.IsEnabled = through == "Cash" || through == "Bank";
            receipt.IsEnabled = through == "Cash";
            // Cash only ever lowers the amount: a principal above the limit becomes the limit,
            // while a smaller principal is kept.
            if (through == "Cash" && amount.Amount is { } m && m > PayOutByCash.LimitUgx)
                amount.Amount = PayOutByCash.LimitUgx;
            if (through == "Cash" && amount.Amount is null)
                amount.Amount = PayOutByCash.LimitUgx;
            if (through != "Cash")
                amount.Amount = principal;
        }
        // Sync is attached and then run once, so the first state matches the Mobile Money option
        // that starts selected.
        how.SelectionChanged += (_, _) => Sync();
        Sync();
        // The payout check runs only for choices listed in PayOutBy.Values. Any other choice is
        // accepted as it is, every choice but Mobile Money needs a date, and the messages go to a
        // "Not Saved" dialog.
        if (!await Form($"Disburse: {this.Product.Text}",
                new FrameworkElement[] { how, date, amount, type, narration, receipt, note },
                () => (how.SelectedItem as string == "Mobile Money" || date.Date is not null)
                      && (!PayOutBy.Values.Contains(how.SelectedItem as string)
                      || PayOutBy.Valid(how.SelectedItem as string, amount, type,
                            m => Dialogs.DoneAsync(this.XamlRoot, "Not Saved", m)))))
            return false;
        // Because the form check demands a date for every method but Mobile Money, the date is
        // only dereferenced below that point.
        switch (how.SelectedItem as string)
        {
            case "Mobile Money":
                // A mobile money payout returns the result of its own flow and skips the closing
                // dialog at the end of this method.
                return await MobileMoneyStart.RunAsync(this.XamlRoot, MobileMoneyStart.LoanDisbursement, this.id,
                    $"{this.loan?.Product} {this.loan?.AccountNo}",
                    await MobileMoneyStartApi.AccountHolderMobileAsync(App.Api, "loans", this.id),
                    amount.Amount);
            case "Customer's Savings":
                // The date is written as year-month-day with the invariant culture, so the
                // officer's regional settings cannot change the text sent to the server.
                await LoanApprovalApi.DisburseToSavingsAsync(App.Api, this.id, date.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    amount.Amount!.Value, note.Text);
                break;
            default:
                // Cash and Bank both land here, passing the chosen payment type's id and the
                // narration and receipt texts.
                await LoanApprovalApi.DisburseAsync(App.Api, this.id, date.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    amount.Amount!.Value, ((PaymentTypeChoice)type.SelectedItem).Id, narration.Text, receipt.Text, note.Text);
                break;
        }
        // This message is shown only after a savings, cash or bank payout.
        await Dialogs.DoneAsync(this.XamlRoot, "Disburse Loan",
            "The loan is disbursed and its repayment schedule has started.");
        return true;
    }
}
