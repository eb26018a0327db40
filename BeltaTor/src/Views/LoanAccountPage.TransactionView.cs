/*
 * Handles a click on a listed loan transaction: it fetches the full record, shows its fields in a
 * dialog with a receipt button, and offers Undo plus either Chargeback or Edit, depending on flags
 * on the record and permission checks. The chosen action opens a confirmation or form, calls the
 * matching loan transaction API with the page's loan id, reports success and then refreshes the
 * page through Load. Closing with Back, or cancelling the follow-up prompt, returns without
 * calling the API or reloading. API, HTTP and cancellation failures are passed to Show, and other
 * exceptions are not caught here.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    private async void Transaction_ItemClick(object sender, ItemClickEventArgs e)
    {
        // The clicked item only supplies the Id; the dialog and all actions use the freshly
        // fetched record.
        if (e.ClickedItem is not LoanTransaction listed) return;
        try
        {
            var txn = await LoanTransactionsApi.LoanTransactionAsync(App.Api, id, listed.Id);
            // With 200-wide cells and a MaxWidth of 420, at most two label and value pairs fit on
            // a row, since 420 / 200 = 2.1.
            var grid = new VariableSizedWrapGrid
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 200, ItemHeight = 56, MaxWidth = 420,
            };
            foreach (var field in txn.Fields)
            {
                grid.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = field.Key, Opacity = 0.7, FontSize = 12 },
                        new TextBlock
                        {
                            Text = field.Value, FontWeight = FontWeights.SemiBold,
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                });
            }
            AutomationProperties.SetAutomationId(grid, "LoanTransactionView");
            var view = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = $"{txn.Type} {txn.Id}",
                Content = new ScrollViewer
                {
                    Content = new StackPanel
                    {
                        Children = { grid, ReportFiles.ReceiptButton(
                            "Loan Transaction Receipt", txn.Id) },
                    },
                },
                CloseButtonText = "Back",
            };
            // A write-off needs UNDOWRITEOFF_LOAN to be undone, while any other transaction needs
            // ADJUST_LOAN.
            if (txn.CanUndo && Can(txn.WriteOff ? "UNDOWRITEOFF_LOAN" : "ADJUST_LOAN"))
            {
                view.PrimaryButtonText = "Undo";
            }
            // Chargeback wins over Edit when both apply. If neither applies, no secondary button
            // is set, so the Secondary branch below cannot run. The same string later decides
            // which form to build.
            string? secondary = txn.CanChargeback && Can("CHARGEBACK_LOAN") ? "Chargeback"
                : txn.CanEdit && Can("ADJUST_LOAN") ? "Edit" : null;
            if (secondary is not null) view.SecondaryButtonText = secondary;
            var view_result = await view.ShowAsync();
            if (view_result == ContentDialogResult.Primary)
            {
                var note = new TextBox { Header = "Note" };
                // Contract terminations ask for a note in a form, while other transactions only
                // get a yes or no confirmation. In that case the note box is never shown, but its
                // text is still passed to the undo call. A false result from either prompt sets
                // done and returns.
                var done = txn.ContractTermination
                    ? !await Dialogs.FormAsync(XamlRoot, "Undo Transaction", note)
                    : !await Dialogs.ConfirmAsync(XamlRoot, "Undo Transaction",
                        $"Undo the {txn.Type.ToLowerInvariant()} of UGX {txn.Amount:N0} " +
                        $"on loan {loan?.AccountNo}?");
                if (done) return;
                await LoanTransactionsApi.UndoLoanTransactionAsync(App.Api, id, txn, note.Text);
                await Dialogs.DoneAsync(XamlRoot, "Transaction Undone",
                    $"The {txn.Type.ToLowerInvariant()} was undone.");
            }
            else if (view_result == ContentDialogResult.Secondary)
            {
                // Payment types are loaded only once Chargeback or Edit is chosen. The first one
                // is preselected, and the index is -1 when the list is empty.
                var types = await ClientCharges.PaymentTypesAsync(App.Api);
                var types_combo = new ComboBox
                {
                    Header = "Payment Type",
                    ItemsSource = types,
                    DisplayMemberPath = nameof(Option.Name),
                    SelectedIndex = types.Count > 0 ? 0 : -1,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // The amount starts at the chargeback allowance for Chargeback, or at the
                // transaction's own amount for Edit.
                var amount = new AmountBox
                {
                    Header = "Amount (UGX)",
                    Amount = secondary == "Chargeback" ? txn.ChargebackAllowed : txn.Amount,
                };
                if (secondary == "Chargeback")
                {
                    // The form only accepts a positive amount no more than the transaction allows
                    // (ChargebackEntry). The cast of SelectedItem assumes a payment type is
                    // selected, which is the case whenever the list is non-empty, because the
                    // first entry is preselected.
                    if (!await Form($"Chargeback {txn.Type} Transaction",
                        [types_combo, amount], new ChargebackEntry { detail = txn, amount = amount }.IsValid)) return;
                    await LoanTransactionsApi.ChargebackAsync(App.Api, id, txn.Id,
                        amount.Amount!.Value,
                        ((Option)types_combo.SelectedItem).Id);
                    await Dialogs.DoneAsync(XamlRoot, "Chargeback Recorded",
                        $"UGX {amount.Amount:N0} was charged back.");
                }
                else
                {
                    var edit_date = new CalendarDatePicker
                    {
                        Header = "Transaction Date",
                        Date = txn.Date ?? DateTimeOffset.Now,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                    // Edit accepts any chosen date and any positive amount. The payment type is
                    // optional here and is sent as null when nothing is selected.
                    if (!await Form($"Edit {txn.Type}",
                        [edit_date, amount, types_combo],
                        () => edit_date.Date is not null && amount.Amount is > 0)) return;
                    await LoanTransactionsApi.ModifyLoanTransactionAsync(App.Api, id, txn.Id,
                        edit_date.Date!.Value.Date, amount.Amount!.Value,
                        (types_combo.SelectedItem as Option)?.Id);
                    await Dialogs.DoneAsync(XamlRoot, "Transaction Saved",
                        $"The {txn.Type.ToLowerInvariant()} was saved.");
                }
            }
            else return;
            // This is reached only after a successful undo, chargeback or edit.
            await Load();
        }
        catch (Exception exc) when (exc is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(exc);
        }
    }
}
