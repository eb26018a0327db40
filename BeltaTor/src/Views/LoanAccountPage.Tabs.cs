/*
 * Builds the loan account page's Details and Qualifications tabs and its charges list out of
 * RecordList controls. Each list gets a loader, an empty-state message and optional add, edit and
 * remove actions, which appear only when the user has the matching permission (checked through
 * Can) and, for some, only at certain loan stages. LoadDetails and LoadQualifications append
 * titled sections to the panel they are given, one after another, awaiting each load in turn. If
 * the API fails, the HTTP request fails or the call is cancelled, they stop and append an error
 * InfoBar below whatever sections have already loaded. Show and Add write to the page's Problem
 * and Details elements.
 */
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
    /// <summary>
    /// Opaque red brush built from alpha 255 and RGB 180, 35, 24. Because it is static, every page
    /// instance shares the one brush.
    /// </summary>
    private static readonly SolidColorBrush Danger = new(Windows.UI.Color.FromArgb(255, 180, 35, 24));

    /// <summary>
    /// Sections appear in a fixed order: Account Detail, Guarantors, Collateral, Tranches, Term
    /// Variations, Delinquency History, Original Schedule.
    /// </summary>
    private async Task LoadDetails(StackPanel panel)
    {
        // Every section loader and action below goes through this one object, which holds the
        // target panel and this page.
        var sections = new DetailsSections { panel = panel, page = this };
        // Guarantors — a part of the loan detail, with their Edit and Remove.
        var guarantors = new RecordList();
        // Add Guarantor appears only while the loan is Pending or Approved, and only with the
        // create permission.
        guarantors.Configure(() => sections.GuarantorsAsync(),
            "No guarantors.",
            Can("CREATE_GUARANTOR") && (loan?.Stage is LoanStage.Pending or LoanStage.Approved) ? "Add Guarantor" : null,
            () => sections.AddGuarantorAsync(),
            null,
            Can("DELETE_GUARANTOR") ? card => RemoveGuarantor(card) : null, "Edit", "Remove");

        // The guarantors list is configured outside this block, but it is only added to the panel
        // inside it, after Account Detail has loaded.
        try
        {
            // Shows the loan terms, and takes no actions.
            var schedule = new RecordList();
            schedule.Configure(() => sections.AccountDetailAsync(), "No loan terms.");
            await sections.AddSectionAsync("Account Detail", schedule);
            await sections.AddSectionAsync("Guarantors", guarantors);

            var collateral = new RecordList();
            // Add, edit and delete are each shown only when the user holds the matching collateral
            // permission.
            collateral.Configure(() => sections.CollateralAsync(), "No collateral on this loan yet.",
                Can("CREATE_COLLATERAL") ? "Add Collateral" : null,
                () => sections.AddCollateralAsync(),
                Can("UPDATE_COLLATERAL") ? card => sections.EditCollateralAsync(card) : null,
                Can("DELETE_COLLATERAL") ? card => DeleteCollateral(card) : null);
            await sections.AddSectionAsync("Collateral", collateral);

            // One call fetches both tranches and term variations. Their lists wrap those captured
            // results, so reloading either list shows the same data and does not fetch again.
            var (tranches, variations) = await LoanDetailsApi.LoanExtrasAsync(App.Api, id);
            var trancheList = new RecordList();
            trancheList.Configure(() => Task.FromResult(tranches), "Single disbursement (no tranches).");
            await sections.AddSectionAsync("Tranches", trancheList);
            var variationList = new RecordList();
            variationList.Configure(() => Task.FromResult(variations), "No term variations.");
            await sections.AddSectionAsync("Term Variations", variationList);

            var delinquency = new RecordList();
            delinquency.Configure(() => sections.DelinquencyHistoryAsync(), "Never delinquent.");
            await sections.AddSectionAsync("Delinquency History", delinquency);

            var original = new RecordList();
            original.Configure(() => sections.OriginalScheduleAsync(), "The schedule has not changed since disbursement.");
            await sections.AddSectionAsync("Original Schedule", original);
        }
        catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException)
        {
            // Appended after the sections that have already loaded. Sections after the failing one
            // are never added. Only an ApiException's own message reaches the user.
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
        // The automation ids give UI tests a stable name for each list.
        var checks = new RecordList();
        AutomationProperties.SetAutomationId(checks, "LoanCrbChecks");
        var summary = new RecordList();
        AutomationProperties.SetAutomationId(summary, "LoanQualificationsSummary");
        // The summary card on top and the checks below it come from one answer, which the tab
        // keeps; each check opens its bureau report.
        var tab = new QualificationTab { Owner = this, Checks = checks, Summary = summary };
        // Loading the summary fills the answer that the tab shares with the checks list.
        summary.Configure(tab.LoadSummaryAsync, "No qualifications.");
        // The summary's toolbar takes its options from the shared tab.
        summary.UseToolbar(tab.Options);
        try
        {
            panel.Children.Add(new TextBlock { Text = "CRB Check", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            panel.Children.Add(summary);
            await summary.ReloadAsync();
            // Must run after the summary has loaded, because the checks' empty message reads
            // whether checks are switched off for the product.
            tab.ConfigureChecks();

            panel.Children.Add(new TextBlock { Text = "Checks Run for This Loan", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            panel.Children.Add(checks);
            await checks.ReloadAsync();

            // The AI assessment section is added only for users who may read prequalifications.
            if (Can("READ_AIPREQUALIFICATION"))
            {
                // The stage is read once, here. It decides both the empty message and the
                // toolbar's Pending option for as long as the tab is shown.
                var pending = loan?.Stage is LoanStage.Pending;
                var assessments = new RecordList();
                AutomationProperties.SetAutomationId(assessments, "LoanAiAssessments");
                assessments.Configure(
                    tab.Assessments,
                    pending ? "No AI assessment on this loan yet." : "AI assessment runs on applications awaiting approval or disbursal.");
                assessments.UseToolbar(new AssessmentOptions { Pending = pending, Tab = tab }.Options);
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
    }

    /// <summary>
    /// Add Charge appears only when the loan is Pending or Approved and the user holds
    /// CREATE_LOANCHARGE. The `is` pattern binds tighter than `&amp;&amp;`, and the conditional
    /// operator applies last.
    /// </summary>
    private RecordList Charges()
    {
        var list = new RecordList();
        list.Configure(() => EntityRecordsApi.LoanChargesAsync(App.Api, id), "No charges on this loan.",
            loan?.Stage is LoanStage.Pending or LoanStage.Approved
                && Can("CREATE_LOANCHARGE") ? "Add Charge" : null,
            async () =>
            {
                // The charge choices are fetched each time the dialog opens, and the combo box
                // shows each option's Name.
                var options = await EntityRecordsApi.LoanChargeOptionsAsync(App.Api, id);
                var charge = new ComboBox { Header = "Charge", ItemsSource = options, DisplayMemberPath = "Name" };
                var amount = new AmountBox { Header = "Amount (UGX)" };
                var due = new CalendarDatePicker { Header = "Due For Collection On", Date = DateTimeOffset.Now };
                // If the dialog is cancelled, nothing is saved and the action returns false.
                if (!await Dialogs.FormAsync(XamlRoot, "Add Charge", charge, amount, due)) return false;
                // A missing charge, an empty amount or an amount of 0 or less is refused. For
                // example, 0 UGX shows "Choose a charge and enter an amount." and returns false.
                if (charge.SelectedItem is not Option selected || amount.Amount == null || amount.Amount <= 0)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Charge Not Added", "Choose a charge and enter an amount.");
                    return false;
                }
                // Only the date part of the picked due date is sent. If the picker is cleared,
                // null is sent instead.
                await EntityRecordsApi.AddLoanChargeAsync(App.Api, id, selected.Id, amount.Amount.Value, due.Date?.Date);
                return true;
            }, ActOnChargeAsync,
            Can("WAIVE_LOANCHARGE") ? async card =>
            {
                // Nothing is sent unless the user confirms. The prompt names the card's title.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Waive Charge", $"Waive {card.Title}?")) return false;
                await EntityRecordsApi.WaiveLoanChargeAsync(App.Api, id, card.Id);
                return true;
            } : null, "Actions", "Waive");
        return list;
    }

    /// <summary>
    /// Shows an ApiException's message as it stands. Any other exception gets the generic
    /// connection message.
    /// </summary>
    private void Show(Exception ex)
    {
        Problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }

    private void Add(string label, string value)
    {
        // Null or empty values are skipped, so a label never appears without a value under it.
        if (string.IsNullOrEmpty(value)) return;
        // Each pair stacks a small, faded label above its value in semibold.
        var pair = new StackPanel();
        pair.Children.Add(new TextBlock { Text = label, Opacity = 0.8, FontSize = 12 });
        pair.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold });
        Details.Children.Add(pair);
    }
}
