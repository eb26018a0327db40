/*
 * Loads one savings transaction, shows its fields in a dialog, and offers Undo as the primary
 * button and either Release Amount or Edit as the secondary one. Each button needs both the
 * transaction's own flag and the officer's permission. The chosen action is either confirmed or
 * collected in a follow-up form, then sent through SavingsTransactionsApi, and the outcome is
 * reported with a done or error dialog. The method returns true only when an undo, release or edit
 * succeeded. A failed load, a declined confirmation, Back, invalid input or an API error all
 * return false.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>
/// The savings account transaction — what an officer sees after
/// opening one on Account Transactions, with the controls their
/// permissions allow: Undo, Release Amount, Edit.
/// </summary>
public static class SavingsTransactionDialog
{
    /// <summary>
    /// A null session counts as lacking the permission: the null-conditional yields null, which is
    /// not equal to true.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    public static async Task<bool> ShowAsync(XamlRoot root, long accountId,
        long transactionId, string accountNo)
    {
        SavingsTransactionDetail transaction;
        // If loading fails, an error is shown and false is returned before any dialog is built.
        try { transaction = await SavingsTransactionsApi.SavingsTransactionAsync(App.Api, accountId, transactionId); }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(root, "Could not load transaction", ex);
            return false;
        }

        // Fixed 200-wide cells inside a 420 maximum width fit two label/value pairs per row.
        var panel = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 200,
            ItemHeight = 56,
            MaxWidth = 420,
        };
        // Each field renders as a dimmed label above a semibold, wrapping value, in the order
        // Fields yields them.
        foreach (var field in transaction.Fields)
            panel.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = field.Key, Opacity = .7, FontSize = 12 },
                    new TextBlock { Text = field.Value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                },
            });

        AutomationProperties.SetAutomationId(panel, "SavingsTransactionView");
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = $"{transaction.Type} {transaction.Id}",
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Children =
                    {
                        panel,
                        ReportFiles.ReceiptButton("Savings Transaction Receipt", transaction.Id),
                    },
                },
            },
            CloseButtonText = "Back",
        };
        // Without primary text, ContentDialog shows no primary button, so Undo appears only when
        // both CanUndo and the permission hold.
        if (transaction.CanUndo && Can("UNDOTRANSACTION_SAVINGSACCOUNT")) dialog.PrimaryButtonText = "Undo";
        // Release takes precedence over Edit. If an officer may do both, only Release Amount is
        // offered, and Edit is reachable only when release is not.
        var act = transaction.CanRelease && Can("RELEASEAMOUNT_SAVINGSACCOUNT") ? "Release Amount"
            : transaction.CanEdit && Can("ADJUSTTRANSACTION_SAVINGSACCOUNT") ? "Edit"
            : null;
        if (act != null) dialog.SecondaryButtonText = act;

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            if (!await Dialogs.ConfirmAsync(root, "Undo Transaction",
                $"Undo the {transaction.Type.ToLowerInvariant()} of UGX {transaction.Amount:N0} on account {accountNo}?"))
                return false;
            try
            {
                await SavingsTransactionsApi.UndoSavingsTransactionAsync(App.Api, accountId, transaction);
                await Dialogs.DoneAsync(root, "Transaction Undone", $"The {transaction.Type.ToLowerInvariant()} was undone.");
            }
            catch (Exception ex)
            {
                await Dialogs.ErrorAsync(root, "Undo Failed", ex);
                return false;
            }
            return true;
        }
        // Both secondary actions come back as Secondary, so the text chosen for act tells which
        // one was shown.
        if (result == ContentDialogResult.Secondary && act == "Release Amount")
        {
            if (!await Dialogs.ConfirmAsync(root, "Release Amount",
                $"Release the UGX {transaction.Amount:N0} held on account {accountNo}?"))
                return false;
            try
            {
                await SavingsTransactionsApi.ReleaseAmountAsync(App.Api, accountId, transaction.Id);
                await Dialogs.DoneAsync(root, "Amount Released", $"UGX {transaction.Amount:N0} was released.");
            }
            catch (Exception ex)
            {
                await Dialogs.ErrorAsync(root, "Could not release", ex);
                return false;
            }
            return true;
        }
        // Back or any other non-secondary result ends here; a Secondary result reaching past this
        // point can only mean Edit.
        if (result != ContentDialogResult.Secondary) return false;

        // Edit: revising the date, the amount and the note.
        var date = new CalendarDatePicker { Header = "Transaction Date", Date = transaction.Date ?? DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        var amount = new AmountBox { Header = "Transaction Amount (UGX)", Amount = transaction.Amount };
        // The note box starts empty rather than prefilled from the transaction.
        var note = new TextBox { Header = "Note" };
        if (!await Dialogs.FormAsync(root, $"Edit {transaction.Type}", date, amount, note)) return false;
        // `is not > 0` rejects a null amount as well as zero or negative ones; a cleared date
        // picker is also refused.
        if (amount.Amount is not > 0 || date.Date == null)
        {
            await Dialogs.DoneAsync(root, "Not Saved", "Enter the date and an amount more than zero.");
            return false;
        }
        try
        {
            // `.Date` on the picker's DateTimeOffset drops the time of day, so only the calendar
            // day is sent.
            await SavingsTransactionsApi.ModifySavingsTransactionAsync(App.Api, accountId, transaction.Id,
                date.Date.Value.Date, amount.Amount.Value, note.Text);
            await Dialogs.DoneAsync(root, "Transaction Saved", $"The {transaction.Type.ToLowerInvariant()} was saved.");
        }
        catch (Exception ex)
        {
            await Dialogs.ErrorAsync(root, "Could not save", ex);
            return false;
        }
        return true;
    }
}
