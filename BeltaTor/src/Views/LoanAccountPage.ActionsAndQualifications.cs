/*
 * Defines the loan page's confirm-then-call actions: removing a guarantor, deleting collateral,
 * running CRB checks and AI assessments, and the account's toolbar actions. QualificationTab loads
 * one qualifications view, shows its first card as the summary and the rest as CRB checks, and
 * builds its options from that view. AssessmentOptions and each LoanActionItem hand their work to
 * QualificationTab or to the page's Run and Guard methods. Each action returns false when the user
 * declines the confirmation, and true only after its API call finishes without throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    private async Task<bool> RemoveGuarantor(RecordCard card)
    {
        // Declining returns false before any API call; an exception from the removal call reaches
        // the caller.
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Remove Guarantor",
                $"Remove {card.Title} as guarantor?")) return false;

        await LoanDetailsApi.RemoveGuarantorAsync(App.Api, id, card.Id);
        return true;
    }

    private async Task<bool> DeleteCollateral(RecordCard card)
    {
        // Same pattern as guarantor removal: false on decline, true only after the delete call
        // returns.
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Collateral",
                $"Delete the {card.Title} collateral?")) return false;

        await LoanCollateralApi.DeleteCollateralAsync(App.Api, id, card.Id);
        return true;
    }

    /// <summary>The qualification tab: the summary card on top, the CRB checks below it.</summary>
    private sealed class QualificationTab
    {
        public LoanAccountPage Owner;
        public LoanQualificationsView View;
        public RecordList Checks;
        public RecordList Summary;

        internal async Task<IReadOnlyList<RecordCard>> LoadSummaryAsync()
        {
            // View is shared state: Options, ConfigureChecks, CrbChecks and AddCrbCheck all read
            // it, so until this runs they behave as if there were no qualifications.
            View = await LoanQualifications.QualificationsAsync(App.Api, Owner.id);
            // Only the first card is the summary; CrbChecks returns the cards after it.
            return View.Cards.Take(1).ToList();
        }

        internal IReadOnlyList<(string Label, Func<Task<bool>> Run, bool Confirm)> Options()
        {
            // No option is offered when the view is not loaded, CRB checks are "OFF" for the
            // product, or the user lacks CREATE_CRBCHECK.
            if (View == null || View.CrbCheck == "OFF" || !Can("CREATE_CRBCHECK"))
                return Array.Empty<(string Label, Func<Task<bool>> Run, bool Confirm)>();

            return [("Run CRB Check", AddCrbCheck, false)];
        }

        internal void ConfigureChecks() => Checks.Configure(CrbChecks,
            View?.CrbCheck == "OFF"
                ? "CRB checks are switched off for this loan product."
                : "No CRB check on this loan yet.",
            null, null, Owner.CrbReport, null, "View Report", "Delete");

        /// <summary>
        /// Runs synchronously; with no view loaded it yields an empty list.
        /// </summary>
        internal async Task<IReadOnlyList<RecordCard>> CrbChecks()
            => View?.Cards.Skip(1).ToList() ?? [];

        internal async Task<bool> AddCrbCheck()
        {
            // Builds the fee wording for the prompt, e.g. Fee 15000 gives "UGX 15000"; with no fee
            // it falls back to "The CRB fee".
            string fee = View?.Fee is { } charged ? $"UGX {charged}" : "The CRB fee";
            if (!await Dialogs.ConfirmAsync(Owner.XamlRoot, "Run CRB Check",
                    $"Run a CRB check for this loan? {fee} is charged to the Service Wallet and"
                    + " refunded if the bureau does not answer. The customer has consented."))
                return false;

            await LoanQualifications.RunLoanCrbCheckAsync(App.Api, Owner.id);
            // Offers the client.crbcheck form after the check; client id 0 is used when no view is
            // loaded.
            await FormCards.OfferAfterAsync(Root, "client.crbcheck",
                new FormRecord(View?.ClientId ?? 0, Owner.id, null, null),
                Owner.loan?.Customer ?? "this customer");
            // Both lists are reloaded so the summary and the new check appear.
            await Summary.ReloadAsync();
            await Checks.ReloadAsync();
            return true;
        }

        /// <summary>
        /// Passed as a method group to OfferAfterAsync, so the form offer gets the page's XamlRoot
        /// through this callback.
        /// </summary>
        internal XamlRoot Root() => Owner.XamlRoot;

        internal Task<IReadOnlyList<RecordCard>> Assessments()
            => LoanQualifications.AiAssessmentsAsync(App.Api, Owner.id);

        internal async Task<bool> RunAssessmentAsync()
        {
            if (!await Dialogs.ConfirmAsync(Owner.XamlRoot, "Run AI Assessment",
                    $"Run an AI assessment of {Owner.loan?.Customer ?? "this customer"}'s application?"
                    + " It uses one AI Assessment credit, or the Service Wallet when none is left,"
                    + " and is refunded if it fails. The decision stays with your officers."))
                return false;

            await LoanQualifications.RunAiAssessmentAsync(App.Api, Owner.id);
            // The assessment result arrives later, so the user is told it will appear here rather
            // than shown a result now.
            await Dialogs.DoneAsync(Owner.XamlRoot, "AI Assessment Asked For",
                    "Its answer shows here in a few seconds.");
            return true;
        }
    }

    /// <summary>Offers an AI assessment while the application is still pending.</summary>
    private sealed class AssessmentOptions
    {
        public bool Pending;
        public QualificationTab Tab;

        internal IReadOnlyList<(string Label, Func<Task<bool>> Run, bool Confirm)> Options()
        {
            // Offered only while Pending is set and the user holds CREATE_AIPREQUALIFICATION.
            if (!Pending || !Can("CREATE_AIPREQUALIFICATION"))
                return Array.Empty<(string Label, Func<Task<bool>> Run, bool Confirm)>();

            return [("Run AI Assessment", Tab.RunAssessmentAsync, false)];
        }
    }

    /// <summary>The actions above the loan.</summary>
    private sealed class AccountActions
    {
        public LoanAccountPage Owner;
        public LoanAction Main;
        public LoanAccount Account;

        /// <summary>
        /// async void because it is an event handler; the main action runs through Owner.Guard.
        /// </summary>
        internal async void MainClicked(object sender, RoutedEventArgs e)
            => await Owner.Guard(RunMain);

        internal Task<bool> RunMain() => Owner.Run(Main);

        internal Task Modify() => Owner.Guard(Owner.ModifyAsync);

        internal Task Transfer()
        {
            // Navigates right away and returns a completed task, so callers can treat it like the
            // other asynchronous actions.
            Owner.Frame.Navigate(typeof(TransferPage), new TransferRef(Owner.id, 1));
            return Task.CompletedTask;
        }

        internal async Task ExportTransactions()
        {
            try
            {
                // The file is named by account number, or by the loan id when the loan or its
                // number is missing.
                await ReportFiles.ExportTransactionsAsync(Owner.XamlRoot, "Client Loan Transactions",
                    "R_loanId", Owner.id, Owner.loan?.AccountNo ?? Owner.id.ToString());
            }
            catch (Exception e) when (e is ApiException or HttpRequestException
                or TaskCanceledException or IOException)
            {
                Owner.Show(e);
            }
        }

        internal Task RecordForms()
        {
            // The forms page title joins product and account number, e.g. "Boda Loan" and "000123"
            // give "Boda Loan 000123".
            Owner.Frame.Navigate(typeof(RecordFormsPage), new RecordFormsRef(
                Account.Product + " " + Account.AccountNo, "loan",
                new FormRecord(null, Owner.id, null, null)));
            return Task.CompletedTask;
        }
    }

    /// <summary>One further action on the loan.</summary>
    private sealed class LoanActionItem
    {
        public LoanAction Action;
        public AccountActions Actions;

        /// <summary>
        /// Runs this action through the owning page's Guard, as the main action does.
        /// </summary>
        internal Task Click() => Actions.Owner.Guard(RunAction);

        internal Task<bool> RunAction() => Actions.Owner.Run(Action);
    }
}
