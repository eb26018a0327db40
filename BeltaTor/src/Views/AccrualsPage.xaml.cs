/*
 * Builds a page that asks for a cut-off date and, after confirmation, calls
 * AccountingSetupApi.RunAccrualsAsync with it. Every control is created in code in the constructor
 * and passed to SetupLayout.Wrap. The error InfoBar is shared between that layout and the click
 * handler.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Periodic accruals: runs the accrue-till batch up to a chosen date.</summary>
public sealed partial class AccrualsPage : Page
{
    public AccrualsPage()
    {
        InitializeComponent();

        var problem = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsClosable = true
        };

        // Defaults to yesterday and caps the choice at the current moment, so a date after today
        // cannot be picked.
        var date = new CalendarDatePicker
        {
            Header = "Accrue Until",
            Width = 320,
            Date = DateTimeOffset.Now.AddDays(-1),
            MaxDate = DateTimeOffset.Now
        };
        var run = new Button
        {
            Content = "Run Periodic Accruals",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            IsEnabled = SetupLayout.Can("EXECUTE_PERIODICACCRUALACCOUNTING")
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(run, "RunAccruals");
        run.Click += async (_, _) =>
        {
            // A cleared picker leaves Date null, so the run falls back to today, and .Date drops
            // the time of day.
            var till = (date.Date?.Date) ?? DateTime.Today;
            if (!await Dialogs.ConfirmAsync(
                    XamlRoot,
                    "Run Periodic Accruals",
                    $"Post accrued income for every loan up to {till:d MMM yyyy}?"))
                return;
            // Disabling the button while the call runs keeps a second click from starting another
            // run, and finally turns it back on whether the call succeeds or fails.
            run.IsEnabled = false;
            try
            {
                await AccountingSetupApi.RunAccrualsAsync(App.Api, till);
                await Dialogs.DoneAsync(XamlRoot, "Accruals Posted", "Periodic accruals ran successfully.");
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                // Only API, HTTP and cancellation exceptions reach here and are shown in the
                // InfoBar, and other exception types are not caught in this handler.
                SetupLayout.Show(problem, ex);
            }
            finally
            {
                run.IsEnabled = true;
            }
        };

        Content = SetupLayout.Wrap(
            "Periodic Accruals",
            problem,
            new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Accrued interest, fees and penalties on loans are posted to income up to the chosen date.",
                        TextWrapping = TextWrapping.Wrap,
                        Opacity = 0.8
                    },
                    date,
                    run
                }
            });
    }
}
