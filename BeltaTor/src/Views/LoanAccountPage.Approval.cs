/*
 * Loads an approval summary and the list of possible deciders for the current loan, then builds an
 * approval form from them. The approval is posted only after the form reports success. The form's
 * check requires an approval date and amount, and every other field may be left empty. Returns
 * true only after the approval call and the completion dialog.
 */
using System.Globalization;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    private async Task<bool> ApproveAsync()
    {
        // Both lookups finish before any control is built, so the deciders list is ready for the
        // Decided By combo box.
        var summary = await LoanApprovalApi.ApprovalSummaryAsync(App.Api, id);
        var deciders = await LoanApprovalApi.DecidersAsync(App.Api, id);
        var facts = new TextBlock
        {
            Text = $"Before You Approve\n" +
                $"CRB Check: {summary.Crb}   " +
                $"AI Assessment: {summary.Ai ?? "–"}\nGuarantors: {summary.Guarantors}   Collateral: {summary.Collateral}" +
                (summary.CrbNeeded ? "\nThis product needs a completed CRB check on the loan before approval." : ""),
            TextWrapping = TextWrapping.Wrap
        };
        // Only changes the text colour. Approval is not blocked here when a CRB check is needed.
        if (summary.CrbNeeded) facts.Foreground = Danger;
        var date = new CalendarDatePicker
        {
            Header = "Approved On",
            Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var amount = new AmountBox
        {
            Header = "Approved Amount (UGX)",
            Amount = ClientCharges.ParseAmount(loan?.Principal ?? ""),
        };
        AutomationProperties.SetAutomationId(amount, "LoanAmount");
        var disbursement = new CalendarDatePicker
        {
            Header = "Expected Disbursement On",
            PlaceholderText = "Optional",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var decidedBy = new ComboBox
        {
            Header = "Decided By",
            ItemsSource = deciders,
            DisplayMemberPath = "Label",
            PlaceholderText = "Optional",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetAutomationId(decidedBy, "LoanDecidedBy");
        var reference = new TextBox
        {
            Header = "Minute or Reference No.",
            PlaceholderText = "Optional",
            MaxLength = 100
        };
        AutomationProperties.SetAutomationId(reference, "LoanApprovalReference");
        var note = new TextBox() { Header = "Note" };
        // If Form reports false, nothing is submitted and false is returned. The check lambda is
        // what makes the null-forgiving reads of date and amount below hold.
        if (!await Form($"Approve Loan: {Product.Text}",
            new FrameworkElement[] { facts, date, amount, disbursement, decidedBy, reference, note },
            () => date.Date != null && amount.Amount != null)) return false;

        // Dates are sent as invariant-culture yyyy-MM-dd text. The disbursement date and decider
        // code stay null when left empty.
        await LoanApprovalApi.ApproveAsync(App.Api, id,
            date.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            amount.Amount!.Value,
            disbursement.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            (decidedBy.SelectedItem as ApprovalDecider)?.Code,
            reference.Text,
            note.Text);
        await Dialogs.DoneAsync(XamlRoot, "Approve Loan",
            "The loan is approved and ready to disburse.");
        return true;
    }
}
