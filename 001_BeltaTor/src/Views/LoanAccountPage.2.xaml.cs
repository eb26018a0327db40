using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    private static readonly SolidColorBrush Danger = new(Windows.UI.Color.FromArgb(255, 180, 35, 24));

    private async Task LoadDetails(StackPanel panel)
    {
        // Guarantors — a part of the loan detail, with their Edit and Remove.
        var guarantors = new RecordList();
        // Add Guarantor appears only while the loan is New, Pending or Approved, and only with the
        // create permission.
        guarantors.Configure(() => LoanDetailsApi.GuarantorsAsync(App.Api, id),
            "No guarantors.",
            Can("CREATE_GUARANTOR") && (loan?.Stage is LoanStage.New or LoanStage.Pending or LoanStage.Approved) ? "Add Guarantor" : null,
            () => LoanDetailsApi.AddGuarantorAsync(XamlRoot, App.Api, id),
            null,
            Can("DELETE_GUARANTOR") ? async card =>
            {
                // Declining the confirmation returns false, so the list is not reloaded.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Remove Guarantor", $"Remove {card.Title}?")) return false;
                await LoanDetailsApi.RemoveGuarantorAsync(App.Api, id, card.Id);
                return true;
            } : null, "Edit", "Remove");

        // A failure in any section stops the sections after it. The sections already added stay on
        // the page, with the error bar added below them.
        try
        {
            var schedule = new RecordList();
            schedule.Configure(() => EntityRecordsApi.LoanScheduleAsync(App.Api, id), "No loan terms.");
            await Section("Account Detail", schedule);
            await Section("Guarantors", guarantors);

            var collateral = new RecordList();
            collateral.Configure(() => LoanDetailsApi.CollateralAsync(App.Api, id), "No collateral on this loan yet.",
                Can("CREATE_COLLATERAL") ? "Add Collateral" : null,
                () => LoanDetailsApi.AddCollateralAsync(XamlRoot, App.Api, id),
                Can("UPDATE_COLLATERAL") ? card => LoanDetailsApi.EditCollateralAsync(XamlRoot, App.Api, card) : null,
                Can("DELETE_COLLATERAL") ? card => LoanDetailsApi.RemoveCollateralAsync(XamlRoot, App.Api, card) : null);
            await Section("Collateral", collateral);

            // Tranches and variations arrive in one call. The two lists just replay that result,
            // so reloading them does not fetch again.
            var (tranches, variations) = await LoanDetailsApi.LoanExtrasAsync(App.Api, id);
            var trancheList = new RecordList();
            trancheList.Configure(() => Task.FromResult(tranches), "Single disbursement (no tranches).");
            await Section("Tranches", trancheList);
            var variationList = new RecordList();
            variationList.Configure(() => Task.FromResult(variations), "No term variations.");
            await Section("Term Variations", variationList);

            var delinquency = new RecordList();
            delinquency.Configure(() => LoanDetailsApi.DelinquencyAsync(App.Api, id), "Never delinquent.");
            await Section("Delinquency History", delinquency);

            var original = new RecordList();
            original.Configure(() => LoanDetailsApi.OriginalScheduleAsync(App.Api, id), "The schedule has not changed since disbursement.");
            await Section("Original Schedule", original);
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = true,
                Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again."
            });
        }
    }

    /// The credit reference bureau check, the checks already run for this loan, and the AI assessment.
    private async Task LoadQualifications(StackPanel panel)
    {
        // Stays null until Publish picks a card, so the View Report action stays disabled until
        // the summary has loaded at least one card without an error.
        RecordCard? view = null;
        var checks = new RecordList();
        AutomationProperties.SetAutomationId(checks, "LoanCrbChecks");
        var summary = new RecordList();
        AutomationProperties.SetAutomationId(summary, "LoanQualificationsSummary");
        summary.Configure(() => LoanDetailsApi.CrbSummaryAsync(App.Api, id, loanId: id), "No qualifications.");
        summary.UseToolbar(() => new (string, Func<Task<bool>>, bool)[]
        {
            ("View Report", async () =>
            {
                // Returning false leaves the summary list as it is; only the checks list reloads,
                // and only when a report was actually requested.
                if (view != null && await ViewCrbReport(view)) await checks.ReloadAsync();
                return false;
            }, view != null)
        });
        try
        {
            panel.Children.Add(new TextBlock { Text = "CRB Check", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            panel.Children.Add(summary);
            await summary.ReloadAsync();
            // Must run after the summary has loaded, because the toolbar reads view to decide
            // whether View Report is enabled.
            Publish();

            panel.Children.Add(new TextBlock { Text = "Checks Run for This Loan", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            panel.Children.Add(checks);
            await checks.ReloadAsync();

            if (Can("READ_AIPREQUALIFICATION"))
            {
                // Only changes the empty-list message. Assessments are loaded for any stage.
                var pending = loan?.Stage is LoanStage.New or LoanStage.Pending;
                var assessments = new RecordList();
                AutomationProperties.SetAutomationId(assessments, "LoanAiAssessments");
                assessments.Configure(
                    () => EntityRecordsApi.LoanAiAssessmentsAsync(App.Api, id),
                    pending ? "No AI assessment on this loan yet." : "AI assessment runs on applications awaiting approval or disbursal.");
                panel.Children.Add(new TextBlock { Text = "AI Assessment", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
                panel.Children.Add(assessments);
                await assessments.ReloadAsync();
            }
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = true,
                Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again."
            });
        }

        // Takes the first card with no error. If every card failed, or there are none, view goes
        // back to null.
        void Publish() => view = summary.Cards.FirstOrDefault(c => c.Error == null);
    }

    private async Task<bool> ViewCrbReport(RecordCard card)
    {
        // A rating is derived from the card title only when the card has no detail text. Otherwise
        // an empty rating is sent.
        var rating = card.Detail.Trim().Length == 0 ? LoanDetailsApi.CrbRatingFrom(card.Title) : "";
        try
        {
            // Assumes loan is set by the time a report is requested; the null-forgiving operator
            // throws if it is not.
            await LoanDetailsApi.CrbReportAsync(App.Api, loan!.AccountNo, rating);
            return true;
        }
        catch (ApiCallException ex)
        {
            await Dialogs.ConfirmAsync(XamlRoot, "View CBR Report", ex.Message, "Cancel");
            return false;
        }
    }

    private RecordList Charges()
    {
        var list = new RecordList();
        // The && binds tighter than the stage pattern, so the permission check applies to the
        // whole stage test.
        list.Configure(() => EntityRecordsApi.LoanChargesAsync(App.Api, id), "No charges on this loan.",
            loan?.Stage is LoanStage.New or LoanStage.Pending or LoanStage.Approved
                && Can("CREATE_LOANCHARGE") ? "Add Charge" : null,
            async () =>
            {
                var options = await EntityRecordsApi.LoanChargeOptionsAsync(App.Api, id);
                var charge = new ComboBox { Header = "Charge", ItemsSource = options, DisplayMemberPath = "Name" };
                var amount = new AmountBox { Header = "Amount (UGX)" };
                var due = new CalendarDatePicker { Header = "Due For Collection On", Date = DateTimeOffset.Now };
                if (!await Dialogs.FormAsync(XamlRoot, "Add Charge", charge, amount, due)) return false;
                // Checked after the dialog closes. A missing charge, a missing amount, or an
                // amount of zero or less adds nothing and gets no server call.
                if (charge.SelectedItem is not Option selected || amount.Amount == null || amount.Amount <= 0)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Charge Not Added", "Choose a charge and enter an amount.");
                    return false;
                }
                // A cleared due date is passed as null.
                await EntityRecordsApi.AddLoanChargeAsync(App.Api, id, selected.Id, amount.Amount.Value, due.Date?.Date);
                return true;
            }, ChargeAction,
            Can("WAIVE_LOANCHARGE") ? async card =>
            {
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Waive Charge", $"Waive {card.Title}?")) return false;
                await EntityRecordsApi.WaiveLoanChargeAsync(App.Api, id, card.Id);
                return true;
            } : null, "Actions", "Waive");
        return list;
    }

    private async Task<bool> ChargeAction(RecordCard card)
    {
        // Apply is offered only for charges whose title contains WAIVED, compared without regard
        // to case. Otherwise the action falls back to collect, if the officer is allowed to
        // collect.
        var apply = Can(LandedexPermissions.ApplyLoanCharge) && card.Title.Contains("WAIVED", StringComparison.OrdinalIgnoreCase);
        var collect = Can(LandedexPermissions.CollectLoanCharge) && !apply;
        // Returning false when neither is allowed means the list does not reload.
        if (!apply && !collect) return false;

        var intent = new ComboBox { Header = "How", ItemsSource = new[] { "Apply Charge", "Collect Fee" } };
        var date = new CalendarDatePicker { Header = "Date of Payment", Date = DateTimeOffset.Now };
        // The handler is attached before the initial selection, so setting SelectedItem below
        // already enables or disables the date for that choice.
        intent.SelectionChanged += (_, _) => date.IsEnabled = (string)intent.SelectedItem == "Collect Fee";
        // Starts on Collect Fee whenever collect is allowed. The officer can still switch to Apply
        // Charge in the dialog.
        intent.SelectedItem = collect ? "Collect Fee" : "Apply Charge";

        if (!await Dialogs.FormAsync(XamlRoot, "Charge", intent, date)) return false;
        try
        {
            if ((string)intent.SelectedItem == "Apply Charge")
            {
                await EntityRecordsApi.ApplyLoanChargeAsync(App.Api, id, card.Id);
            }
            else
            {
                // Falls back to today if the date was cleared. Only the date part is sent.
                await EntityRecordsApi.CollectLoanChargeAsync(App.Api, id, card.Id, (date.Date ?? DateTimeOffset.Now).Date);
            }
            return true;
        }
        catch (ApiCallException ex)
        {
            await Dialogs.DoneAsync(XamlRoot, "Charge Not Updated", ex.Message);
            return false;
        }
    }

    private void Show(Exception ex)
    {
        // Server messages are shown as they are. Network and timeout failures get a generic
        // connection message instead.
        Problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }

    private void Add(string label, string value)
    {
        // Null or empty values add no row, so the label is left out as well.
        if (string.IsNullOrEmpty(value)) return;
        var pair = new StackPanel();
        pair.Children.Add(new TextBlock { Text = label, Opacity = 0.8, FontSize = 12 });
        pair.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold });
        Details.Children.Add(pair);
    }
}
