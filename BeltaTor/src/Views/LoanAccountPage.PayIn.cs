/*
 * Builds and runs the pay-in dialog for a loan, covering both a repayment and a prepayment. It
 * fetches the loan's due, outstanding and overdue figures, builds the input controls, and hands
 * them to a RepaymentForm whose Refresh reruns whenever the "Pay In By" choice changes. The dialog
 * reopens until the input passes CanSave and, for savings, the balance check, or until the user
 * cancels. Mobile money then goes through a separate start flow, while savings and cash or bank
 * post through their own calls and end with a confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    /// <summary>Takes a payment in for the loan — repayment or prepayment.</summary>
    private async Task<bool> PayInAsync(bool prepay)
    {
        var title = prepay ? "Prepay Loan" : "Make Repayment";
        var s = await LoanPayInApi.PayInSummaryAsync(App.Api, id, prepay);

        // The amount is prefilled with the amount due only when it is positive; otherwise it
        // starts empty.
        var amount = new AmountBox { Header = "Amount (UGX)", Amount = s.Due > 0 ? s.Due : null };
        AutomationProperties.SetAutomationId(amount, "LoanAmount");
        var types = await LoanApprovalApi.PaymentTypeChoicesAsync(App.Api);
        var type = new ComboBox { Header = "Payment Type", DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
        var from = new ComboBox { Header = "From Savings Account", DisplayMemberPath = "Label", HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(from, "LoanPayFrom");
        var narration = new TextBox { Header = "Narration", MaxLength = 100 };
        AutomationProperties.SetAutomationId(narration, "LoanNarration");
        var receipt = new TextBox { Header = "Receipt or Reference No.", PlaceholderText = "Optional", MaxLength = 100 };
        var note = new TextBox { Header = "Internal Note" };
        var savings = Array.Empty<PayFromAccount>();

        // Mobile money is offered first; paying from a customer's savings
        // is offered only to staff allowed to make account transfers.
        var ways = new List<string> { "Mobile Money", "Cash", "Bank" };
        if (Can("CREATE_ACCOUNTTRANSFER")) ways.Add("Customer's Savings");
        var how = new RadioButtons
        {
            Header = "Pay In By",
            ItemsSource = ways,
            SelectedIndex = 0, MaxColumns = 4,
        };
        AutomationProperties.SetAutomationId(how, "LoanPayInBy");
        // MaxDate of now keeps future transaction dates out.
        var date = new CalendarDatePicker
        {
            Header = "Transaction Date", Date = DateTimeOffset.Now,
            MaxDate = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summary.Text = $"{(prepay ? "Payoff Today" : "Due Now")}: UGX {s.Due:N0}   Outstanding: UGX {s.Outstanding:N0}   Overdue: UGX {s.Overdue:N0}";
        // Any overdue amount turns the whole summary line to the Danger brush.
        if (s.Overdue > 0) summary.Foreground = (Brush)Danger;

        // The form shows the fields the chosen way needs, fills the payment types for cash or bank,
        // and loads the customer's savings accounts when paying from savings.
        var form = new RepaymentForm
        {
            how = how, date = date, amount = amount, type = type, from = from, narration = narration,
            receipt = receipt, note = note, types = types, savings = savings, s = s, prepay = prepay,
        };
        how.SelectionChanged += (_, _) => form.Refresh();
        // The first Refresh is called by hand so the form matches the initial selection (index 0)
        // before any change event fires.
        form.Refresh();

        // Maps the selected label to one of three keys; both Cash and Bank fall through to "Cash"
        // and so share the payment-type path.
        string PayingFor() => how.SelectedItem switch
        {
            string h when h.StartsWith("Mobile") => "Mobile Money",
            string h when h.StartsWith("Customer") => "Customer's Savings",
            _ => "Cash",
        };

        // Mobile money enables Save at once because that branch uses the due amount, not the typed
        // one. Savings with an amount of 0 or no account chosen stays disabled.
        bool CanSave() => PayingFor() switch
        {
            "Mobile Money" => true,
            "Customer's Savings" => amount.Amount > 0 && date.Date != null && from.SelectedItem is PayFromAccount,
            _ => amount.Amount > 0 && date.Date != null && type.SelectedItem is PaymentTypeChoice,
        };

        while (true)
        {
            // False from Form means the user cancelled, so nothing is posted.
            if (!await Form(title, [summary, how, from, date, amount, type, narration, receipt, note], CanSave))
                return false;
            // With an amount of 60,000 against a balance of 50,000 the message shows and the loop
            // reopens the same controls, keeping what was entered.
            if (PayingFor() == "Customer's Savings" && from.SelectedItem is PayFromAccount p
                && amount.Amount is { } due && (decimal)due > p.Balance)
            {
                await Dialogs.DoneAsync(XamlRoot, title, $"No more than the account's balance, UGX {p.Balance:N0}.");
                continue;
            }
            break;
        }
        if (PayingFor() == "Mobile Money")
        {
            // The amount due and the account holder's mobile number are filled in.
            var xamlRoot = XamlRoot;
            var accountId = id;
            var accountLabel = loan?.Product + " " + loan?.AccountNo;
            var holderMsisdn = await MobileMoneyStartApi.AccountHolderMobileAsync(App.Api, "loans", id);
            var paid = await MobileMoneyStart.RunAsync(
                xamlRoot, MobileMoneyStart.LoanRepayment, accountId, accountLabel, holderMsisdn,
                s.Due > 0 ? s.Due : null);
            // The mobile money result is returned as is, without the confirmation shown for the
            // other ways.
            return paid;
        }
        if (PayingFor() == "Customer's Savings")
        {
            // Only this path trims the narration.
            await LoanPayInApi.PayFromSavingsAsync(
                App.Api, id, s, ((PayFromAccount)from.SelectedItem!).Id,
                amount.Amount!.Value, date.Date!.Value.Date, narration.Text.Trim());
        }
        else
        {
            // The date is sent in year-month-day form with the invariant culture, so the user's
            // locale does not change it.
            await LoanPayInApi.RepayAsync(App.Api, id,
                date.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), amount.Amount!.Value,
                ((PaymentTypeChoice)type.SelectedItem!).Id,
                narration.Text, receipt.Text, note.Text);
        }
        // Reached after either posting call, so both savings and cash or bank payments return
        // true.
        await Dialogs.DoneAsync(XamlRoot, title, $"UGX {amount.Amount:N0} is applied to the loan.");
        return true;
    }
}
