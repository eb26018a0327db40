using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Landedex.Core;

namespace BeltaTor.Controls;

/// <summary>
/// Starting a mobile money payment from a money screen, and waiting for the network to answer.
///
/// The dialog asks for the number and the amount, names who the number is registered to and shows
/// the cost before anything is sent. Once confirmed it starts the payment and waits, re-reading its
/// status until the outcome is decided, then shows a receipt or what happened.
/// </summary>
public static class MobileMoneyStart
{
    /// <summary>
    /// Collection is true for the two kinds that pull money from the customer and false for the two
    /// that pay out; the wait dialog, the fee text and the outcome messages all branch on it.
    /// </summary>
    public static readonly Kind LoanRepayment = new(
        "Repay with Mobile Money", "loans", "REPAYMENT", true,
        "Loan Transaction Receipt", "LOAN_REPAYMENT");
    /// <summary>
    /// Purpose "DISBURSEMENT" is compared by value after success to fetch the receipt transaction
    /// from the account's latest disbursement.
    /// </summary>
    public static readonly Kind LoanDisbursement = new(
        "Disburse to Mobile Money", "loans", "DISBURSEMENT", false,
        "Loan Transaction Receipt", "LOAN_DISBURSEMENT");
    public static readonly Kind SavingsDeposit = new(
        "Deposit with Mobile Money", "savingsaccounts", "DEPOSIT", true,
        "Savings Transaction Receipt", "SAVINGS_DEPOSIT");
    public static readonly Kind SavingsWithdrawal = new(
        "Withdraw to Mobile Money", "savingsaccounts", "WITHDRAWAL", false,
        "Savings Transaction Receipt", "SAVINGS_WITHDRAWAL");

    /// <summary>
    /// One mobile money action: its title, the account route, the purpose sent to the server,
    /// whether money is collected from the customer or paid out, the receipt report and the fee
    /// purpose used for the quote.
    /// </summary>
    public sealed record Kind(
        string Title, string AccountPath, string Purpose, bool Collection, string ReceiptReport,
        string FeePurpose);

    /// <summary>
    /// Returns false when the dialog is cancelled, and true once the payment has been started and
    /// its outcome shown.
    /// </summary>
    public static async Task<bool> RunAsync(
        XamlRoot root, Kind kind, long accountId, string accountLabel,
        string ownMsisdn, long? amountHint = null)
    {
        // Validate and LookupHolder treat a number shorter than 12 characters as incomplete; no
        // lookup or quote is sent for it.
        PhoneField phone = new() { Header = "Mobile Money Number", NumberAutomationId = "MobileMoneyNumber" };
        // Prefilling with the customer's own number lets a payout pass the BlockedPayout check
        // without a confirmed holder name.
        if (ownMsisdn is { Length: > 0 }) phone.Set(ownMsisdn);

        TextBlock holderText = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        AmountBox amount = new() { Header = "Amount (UGX)", Amount = amountHint };
        AutomationProperties.SetAutomationId(amount, "MobileMoneyAmount");
        TextBlock feeText = new() { TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        AutomationProperties.SetAutomationId(feeText, "MobileMoneyFee");

        StackPanel content = new()
        {
            Spacing = 12,
            Width = 420,
            Children =
            {
                phone,
                holderText,
                amount,
                feeText,
            },
        };

        ContentDialog dialog = new()
        {
            XamlRoot = root,
            Title = $"{kind.Title}: {accountLabel}",
            Content = content,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Null until the current lookup answers, so a payout stays blocked while the owner is
        // unknown or the number has just changed.
        MobileMoneyHolder? holder = null;
        int lookup = 0;
        int quoteRun = 0;

        // The primary button follows the form.
        void Validate() => dialog.IsPrimaryButtonEnabled =
            phone.Value.Length >= 12 && amount.Amount > 0 &&
            !MobileMoneyWait.BlockedPayout(kind.Collection, holder, phone.Value, ownMsisdn);

        // Names whoever the network says the number is registered to. Stale answers are dropped
        // by a sequence number.
        async void LookupHolder()
        {
            string number = phone.Value;
            // Every change bumps the counter; an answer that returns after a newer lookup began
            // sees a different value and is discarded.
            int mine = ++lookup;
            // Cleared before the await so Validate cannot keep approving the previous number's
            // holder.
            holder = null;
            holderText.Text = number.Length >= 12 ? "Checking who owns this number…" : "";
            Validate();
            if (number.Length < 12) return;
            try
            {
                MobileMoneyHolder? found = await MobileMoneyStartApi.MobileMoneyHolderAsync(App.Api, number);
                // A stale answer also skips the trailing Validate, leaving the newer lookup to set
                // the button.
                if (mine != lookup) return;
                holder = found;
                holderText.Text = found switch
                {
                    null => "",
                    { Name: { Length: > 0 } name } => $"{found.NetworkLabel}: registered to {name}",
                    _ when MobileMoneyWait.BlockedPayout(kind.Collection, found, number, ownMsisdn)
                        => "Money is paid only to the customer's own number or to a number the network can confirm.",
                    _ => $"{found.NetworkLabel}: we could not confirm who owns this number.",
                };
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                // Only the latest lookup may show its error; holder stays null, so a payout
                // remains blocked.
                if (mine == lookup) holderText.Text = ex.Message;
            }
            Validate();
        }

        // Both handlers run on every edit of the number; each keeps its own sequence, so they
        // never cancel each other.
        phone.Changed += () => LookupHolder();
        phone.Changed += () => Quote();

        // Cost of the amount being typed, so the customer knows the fee before the money moves.
        // Stale answers are dropped by a sequence number, and a failed quote is not reported.
        async void Quote()
        {
            // Incremented before the early return so an in-flight quote for an amount since
            // cleared to zero is dropped.
            int mine = ++quoteRun;
            feeText.Text = "";
            string number = phone.Value;
            if (number.Length < 12 || amount.Amount is not ( > 0)) return;
            // Waits 400 ms so typing a long amount sends one quote for the settled value rather
            // than one per keystroke.
            await Task.Delay(400);
            // A newer edit during the delay has already started its own quote, so this one stops
            // without calling the server.
            if (mine != quoteRun) return;
            try
            {
                MobileMoneyQuote? quote = await MobileMoneyStartApi.MobileMoneyQuoteAsync(
                    App.Api, kind.FeePurpose, number, (decimal)amount.Amount!);
                if (mine == quoteRun) feeText.Text = quote?.FeeText(kind.Collection) ?? "";
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                // A failed quote leaves the fee blank rather than showing a stale figure from an
                // earlier amount.
                if (mine == quoteRun) feeText.Text = "";
            }
        }

        // Amount edits revalidate at once, while the fee follows only after the quote delay.
        amount.TextChanged += (_, _) => { Validate(); Quote(); };

        // Runs once at open so a prefilled number and amount hint get a holder name and fee
        // without any edit.
        LookupHolder();
        Quote();

        if (!await Dialogs.ShowConfirmedAsync(dialog)) return false;

        string msisdn = phone.Value;
        // Formatted once here so the wait dialog and the success message show the same text, for
        // example 150000 as "UGX 150,000".
        string amountText = $"UGX {amount.Amount!.Value:N0}";

        long paymentId = await MobileMoneyStartApi.StartMobileMoneyAsync(
            App.Api, kind.AccountPath, accountId, kind.Purpose, msisdn, (decimal)amount.Amount);

        (MobileMoneyOutcome outcome, MobileMoneyStatus? resolved) =
            await WaitAsync(root, kind, msisdn, amountText, paymentId);

        switch (outcome)
        {
            case MobileMoneyOutcome.Completed:
                // A disbursement is found from the account's latest disbursement; everything else
                // carries the posted transaction in its status.
                long? transactionId = kind.Purpose == "DISBURSEMENT"
                    ? await MobileMoneyStartApi.LatestDisbursementAsync(App.Api, accountId)
                    : resolved?.TransactionId;
                // With no transaction id the receipt cannot be exported, so a plain confirmation
                // naming the amount and number is shown instead.
                if (transactionId is { } id)
                {
                    await ReportFiles.PreviewAsync(root, $"Receipt {id}", true,
                        () => Landedex.Core.ReportsApi.ExportReportAsync(
                            App.Api, kind.ReceiptReport,
                            new System.Collections.Generic.Dictionary<string, string>
                            {
                                ["R_transactionId"] = id.ToString(),
                            }, true));
                }
                else
                {
                    await Dialogs.DoneAsync(root, "Payment Successful",
                        $"{amountText} {(kind.Collection ? "received from" : "sent to")} {msisdn}.");
                }
                return true;

            case MobileMoneyOutcome.Failed:
                await Dialogs.DoneAsync(root, "Payment Failed",
                    $"{resolved?.FailureReason ?? "The network did not complete the payment."} " +
                    (kind.Collection ? "No money was moved." : "No money was sent; the posting was reversed."));
                return true;

            // The network took the money but posting did not finish; it still returns true because
            // the payment was started.
            case MobileMoneyOutcome.NeedsAttention:
                await Dialogs.DoneAsync(root, "Payment Received",
                    "The network confirmed the money, but the posting needs a staff member to finish it: " +
                    resolved?.FailureReason);
                return true;

            // Undecided after the time limit: the payment is not cancelled, so the message warns
            // against sending it twice.
            default:
                await Dialogs.DoneAsync(root, "Still Processing",
                    "The network has not answered yet. Do not send it again: it stays Pending on the " +
                    "account's Mobile Money tab and finishes on its own when the network answers.");
                return true;
        }
    }

    /// <summary>
    /// The waiting dialog: progress and a countdown, re-reading the payment's status until
    /// MobileMoneyWait decides the outcome.
    /// </summary>
    static async Task<(MobileMoneyOutcome Outcome, MobileMoneyStatus? Resolved)> WaitAsync(
        XamlRoot root, Kind kind, string msisdn, string amountText, long paymentId)
    {
        TextBlock hint = new() { Opacity = 0.8 };
        StackPanel panel = new()
        {
            Spacing = 12,
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new ProgressRing { IsActive = true, Width = 48, Height = 48 },
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = kind.Collection
                        ? $"{msisdn} has a prompt to approve {amountText} with their mobile money PIN."
                        : $"Sending {amountText} to {msisdn}. Waiting for the network to confirm.",
                },
                hint,
            },
        };
        ContentDialog waiting = new()
        {
            XamlRoot = root,
            Title = kind.Collection ? "Waiting for the Customer to Approve" : "Sending the Money",
            Content = panel,
        };

        // The dialog closes only when the outcome is in; there is no button that approves a
        // payment on the customer's behalf, and none that gives up early either.
        bool closable = false;
        // Blocks every close, including Escape, until the loop has decided the outcome.
        waiting.Closing += (_, e) => { if (!closable) e.Cancel = true; };

        DateTime started = DateTime.UtcNow;
        MobileMoneyStatus? status = null;
        MobileMoneyOutcome outcome = MobileMoneyOutcome.Waiting;
        // Not awaited here so polling can run while the dialog is open; it is awaited after Hide
        // so the dialog finishes closing before the next one can be shown.
        var show = waiting.ShowAsync();

        while (outcome == MobileMoneyOutcome.Waiting)
        {
            // Sleeps first, so the first status read comes one poll interval after the payment was
            // started.
            await Task.Delay(MobileMoneyWait.Poll);
            // A paymentId of zero or below is never polled, so status stays null and only the
            // elapsed time can end the wait.
            if (paymentId > 0)
            {
                // A failed read is not fatal here; the dialog keeps waiting and the next one
                // retries.
                try { status = await MobileMoneyStartApi.MobileMoneyStatusAsync(App.Api, paymentId); }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { }
            }

            TimeSpan elapsed = DateTime.UtcNow - started;
            // Decided from the last status successfully read, so a failed read reuses the previous
            // one rather than resetting it.
            outcome = MobileMoneyWait.Decide(status?.Status, elapsed);

            TimeSpan remaining = MobileMoneyWait.Limit - elapsed;
            // Clamped so the countdown shows 0:00 instead of a negative time while the last read
            // is still being decided.
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            // For 95 seconds left this shows "1:35 left".
            hint.Text = $"{(int)remaining.TotalMinutes}:{remaining.Seconds:00} left. Keep this window open.";
        }

        // Set before Hide, otherwise the Closing handler would cancel this programmatic close.
        closable = true;
        waiting.Hide();
        await show;
        return (outcome, status);
    }
}
