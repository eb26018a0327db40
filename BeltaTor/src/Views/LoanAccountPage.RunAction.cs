/*
 * Builds and runs the dialogs behind a loan's actions on the loan account page. Run sends
 * approval, disbursement, repayment and prepayment to their own handlers. For any other action it
 * builds a form from the fields the action declares, or a bare confirmation when there are none,
 * then posts the values through LoansApi and reports completion. CrbReport fetches one record's
 * bureau report and shows it read-only. Both methods use the page's shared id and loan.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace BeltaTor.Views
{
    /// <summary>A loan's account and the actions you can run on it.</summary>
    public sealed partial class LoanAccountPage : Page
    {
        /// <summary>Run one of the loan's actions, showing whatever it needs.
        /// Approval, disbursement and repayments have their own screens;
        /// everything else is one form, or a confirmation when it asks nothing.</summary>
        async Task<bool> Run(LoanAction action)
        {
            if (action.Command == "approve") return await ApproveAsync();
            if (action.Command == "disburse") return await DisburseAsync();
            // Repayment and prepayment are matched by their label text, not by command, and the
            // flag tells PayInAsync which of the two it is.
            if (action.Label is "Make Repayment" or "Prepay Loan") return await PayInAsync(action.Label == "Prepay Loan");

            var rows = new List<FrameworkElement>();

            CalendarDatePicker? date = null;
            // The date picker is added only when the action names a date field, and it starts at
            // today.
            if (action.DateField.Length > 0)
            {
                date = new CalendarDatePicker { Header = action.DateLabel,
                    Date = System.DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
                rows.Add(date);
            }
            AmountBox? amount = null;
            if (action.AmountField is not null)
            {
                // With a TemplateCommand the starting amount is fetched from the server for that
                // template; otherwise it comes from ClientCharges.ParseAmount.
                amount = new AmountBox
                {
                    Header = action.Command == "approve" ? "Approved Amount (UGX)" : "Transaction Amount (UGX)",
                    Amount = action.TemplateCommand == null
                        ? ClientCharges.ParseAmount(action.Command is "approve" or "disburse"
                            ? loan?.Principal ?? "" : "")
                        : await LoansApi.ActionAmountAsync(App.Api, id, action.TemplateCommand),
                };
                AutomationProperties.SetAutomationId(amount, "LoanAmount");
                rows.Add(amount);
            }
            ComboBox? choice = null;
            if (action.ChoiceOptions is { } source)
            {
                // Choices are loaded per loan before the form opens, and a required choice gets no
                // "Optional" placeholder.
                var options = await LoansApi.LoanChoicesAsync(App.Api, id, source);
                choice = new ComboBox { Header = action.ChoiceLabel, ItemsSource = options,
                    DisplayMemberPath = "Name", PlaceholderText = action.ChoiceRequired ? "" : "Optional",
                    HorizontalAlignment = HorizontalAlignment.Stretch };
                AutomationProperties.SetAutomationId(choice, "LoanChoice");
                rows.Add(choice);
            }
            ComboBox? paymentType = null;
            if (action.AsksPaymentType)
            {
                var types = await ClientCharges.PaymentTypesAsync(App.Api);
                // The first payment type is preselected when any exist; with an empty list nothing
                // is selected and a null Id is sent.
                paymentType = new ComboBox { Header = "Payment Type", ItemsSource = types,
                    DisplayMemberPath = "Name", SelectedIndex = types.Count > 0 ? 0 : -1,
                    HorizontalAlignment = HorizontalAlignment.Stretch };
                rows.Add(paymentType);
            }
            // The note box is created even when hidden, so noteBox.Text can always be read below;
            // a hidden box sends its untouched starting text.
            var noteBox = new TextBox { Header = "Note" };
            if (action.AsksNote) rows.Add(noteBox);

            var heading = $"{action.Label}: {Product.Text}";
            // An action with no fields gets only a yes/no confirmation, and declining returns
            // false without calling the API.
            if (rows.Count == 0)
            {
                if (!await Dialogs.ConfirmAsync(XamlRoot, heading,
                    $"{action.Label} on loan {loan?.AccountNo}?")) return false;
            }
            else if (!await Form(heading, rows.ToArray(), () =>
                (date == null || date.Date != null)
                && (amount == null || amount.Amount != null)
                && (choice == null || !action.ChoiceRequired || choice.SelectedItem != null))) return false;

            // The date is formatted as yyyy-MM-dd with the invariant culture so the text does not
            // depend on the user's locale; absent controls pass null.
            await LoansApi.RunLoanActionAsync(App.Api, id, action,
                date?.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), amount?.Amount,
                (paymentType?.SelectedItem as Option)?.Id, noteBox.Text,
                (choice?.SelectedItem as Option)?.Id);
            // This runs only after RunLoanActionAsync completes; if that call throws, the
            // exception propagates and true is never returned.
            await Dialogs.DoneAsync(XamlRoot, action.Label, $"{action.Label} is done for loan {loan?.AccountNo}.");
            return true;
        }

        /// <summary>Open a row's Bureau Report, read-only. When nothing has
        /// come back yet it just says the bureau is still answering.</summary>
        async Task<bool> CrbReport(RecordCard card)
        {
            var rows = await LoanQualifications.CrbReportAsync(App.Api, id, card.Id);
            var panel = new StackPanel { Spacing = 8, Width = 420 };
            foreach (var row in rows)
                panel.Children.Add(new TextBox { Header = row.Key, Text = row.Value, IsReadOnly = true });
            // An empty result shows a waiting message instead of fields.
            if (rows.Count == 0)
                panel.Children.Add(new TextBlock { Text = "The bureau has not answered yet." });
            await new ContentDialog
            {
                XamlRoot = XamlRoot, Title = $"Bureau Report: {card.Title}",
                Content = new ScrollViewer { Content = panel, MaxHeight = 520 },
                CloseButtonText = "Got it",
            }.ShowAsync();
            // This returns false whatever the report held, after the dialog closes.
            return false;
        }
    }
}
