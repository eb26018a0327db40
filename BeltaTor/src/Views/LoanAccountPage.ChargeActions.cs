/*
 * Runs the action menu for one row of a loan's Charges card. The loan's stage, the user's
 * permissions and whether the row has a badge decide which options appear. A choice dialog is
 * shown only when more than one option remains. The chosen action then collects input through a
 * dialog, calls the matching loan charge API with the page's loan id and the row's id, and
 * confirms the result. The method returns true only after a call succeeds; any cancel, empty list
 * or rejected input returns false.
 */
using Microsoft.UI.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Landedex.Core;
using BeltaTor.Controls;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage
{
    /// <summary>
    /// Act on one row of the loan's Charges card. Editing and deleting are
    /// offered while the loan is submitted; adjusting and paying once it is
    /// active, and only for a row that carries no status badge yet.
    /// </summary>
    private async Task<bool> ActOnChargeAsync(RecordCard card)
    {
        // A row counts as settled if it has any badge, and the first badge's text is reused in the
        // no-actions message.
        var settled = card.Badges.Count > 0;

        // Option ids 1 to 4 are the values the switch below dispatches on; only permitted actions
        // are added.
        var actions = new List<Option>();

        // When loan is null, neither stage check matches, so the list stays empty.
        if (loan?.Stage == LoanStage.Pending)
        {
            if (Can("UPDATE_LOANCHARGE")) actions.Add(new Option(1, "Edit Charge"));
            if (Can("DELETE_LOANCHARGE")) actions.Add(new Option(2, "Delete Charge"));
        }

        if (loan?.Stage == LoanStage.Active && !settled)
        {
            if (Can("ADJUSTMENT_LOANCHARGE")) actions.Add(new Option(3, "Adjust Charge"));
            if (Can("PAY_LOANCHARGE")) actions.Add(new Option(4, "Pay Charge"));
        }

        // For example, an active loan whose row has the badge "Paid" reports "... is already
        // paid." A pending row with no permitted actions gets the stage message.
        if (actions.Count == 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "No Actions",
                settled
                    ? $"{card.Title} is already {card.Badges[0].ToLowerInvariant()}."
                    : $"{card.Title} cannot be changed at this stage of the loan.");
            return false;
        }

        // With one option the choice dialog is skipped; otherwise the dialog returns the picked
        // id, or null on cancel.
        var action = actions.Count == 1
            ? actions[0].Id
            : await Dialogs.AskChoiceAsync(XamlRoot, card.Title, actions, "Action");

        // The card's displayed amount prefills the edit and adjust boxes; a missing field gives
        // null, which is parsed as an empty string.
        var current = card.Fields.FirstOrDefault(f => f.Key == "Amount (UGX)").Value;
        var amount = ClientCharges.ParseAmount(current ?? "");

        // The amount is parsed before this cancel check, so parsing runs even when the user backs
        // out.
        if (action is null) return false;

        switch (action.Value)
        {
            case 1:
            {
                var box = new AmountBox { Header = "Amount (UGX)", Amount = amount };
                if (!await Dialogs.FormAsync(XamlRoot, $"Edit Charge: {card.Title}", [box])) return false;
                // The pattern `is not > 0` rejects an empty box (null) as well as zero or negative
                // values, so the `!.Value` below never sees null.
                if (box.Amount is not > 0)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Enter an amount.");
                    return false;
                }
                await EntityRecordsApi.UpdateLoanChargeAsync(App.Api, id, card.Id, box.Amount!.Value, null);
                await Dialogs.DoneAsync(XamlRoot, "Charge Updated", $"{card.Title} is now UGX {box.Amount:N0}.");
                return true;
            }
            case 2:
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Charge", $"Delete the {card.Title} charge from this loan?"))
                    return false;
                await EntityRecordsApi.DeleteLoanChargeAsync(App.Api, id, card.Id);
                await Dialogs.DoneAsync(XamlRoot, "Charge Deleted", $"{card.Title} was removed from the loan.");
                return true;
            case 3:
            {
                var box = new AmountBox { Header = "Amount (UGX)", Amount = amount };
                // Payment types are fetched each time the adjust form opens.
                var types = await ClientCharges.PaymentTypesAsync(App.Api);
                var type = new ComboBox
                {
                    Header = "Payment Type", ItemsSource = types,
                    DisplayMemberPath = "Name", PlaceholderText = "Optional",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                var note = new TextBox { Header = "Note", AcceptsReturn = true, MinHeight = 60 };
                AutomationProperties.SetAutomationId(box, "ChargeAdjustAmount");
                if (!await Dialogs.FormAsync(XamlRoot, $"Adjust Charge: {card.Title}", [box, type, note])) return false;
                if (box.Amount is not > 0)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Not Adjusted", "Enter an amount.");
                    return false;
                }
                // A selected payment type sends its Option Id, and no selection sends null; the
                // note text is sent as entered.
                await EntityRecordsApi.AdjustLoanChargeAsync(App.Api, id, card.Id, box.Amount!.Value,
                    (type.SelectedItem as Option)?.Id, note.Text);
                await Dialogs.DoneAsync(XamlRoot, "Charge Adjusted", $"{card.Title} was adjusted by UGX {box.Amount:N0}.");
                // Of the four actions, only the adjust path reloads the page before returning.
                await Load();
                return true;
            }
            case 4:
            {
                var d = await Dialogs.AskDateAsync(XamlRoot, $"Pay {card.Title}", "Payment Date");
                // Null means the date dialog was cancelled.
                if (d is null) return false;
                // The date dialog returns a string in the first tuple item, written and read in the
                // invariant (Gregorian) calendar.
                await EntityRecordsApi.PayLoanChargeAsync(App.Api, id, card.Id, DateTime.Parse(d.Value.Item1, CultureInfo.InvariantCulture));
                await Dialogs.DoneAsync(XamlRoot, "Charge Paid", $"{card.Title} was paid.");
                return true;
            }
            default:
                // Any id outside 1 to 4 makes no change and returns false.
                return false;
        }
    }
}
