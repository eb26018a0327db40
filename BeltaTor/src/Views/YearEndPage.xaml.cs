/*
 * Builds a page listing the SACCO's surplus appropriations as cards, with buttons leading to two
 * year-end reports and, for sessions holding the create permission, to proposing a new
 * appropriation. The whole layout is built in code on each arrival, then the list loads through
 * the loader given to RecordList, and request failures are shown in the error bar. Editing a card
 * opens the appropriation page with that card's id, while proposing opens it with null.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// The SACCO's own year end: lists the appropriations of surplus and leads to
/// the year-end reports and to proposing a new appropriation.
/// </summary>
public sealed partial class YearEndPage : Page
{
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly RecordList list = new();
    /// <summary>
    /// Holds the appropriations from the latest load and is replaced each time the loader runs.
    /// </summary>
    private IReadOnlyList<Appropriation> rows = [];

    public YearEndPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With no session, or a session that does not grant the permission, this gives false.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(list, "YearEndList");

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each report button passes its own caption to the reports page as the navigation
        // parameter.
        foreach (var report in new[] { "Appropriation of Surplus", "Dividend Schedule" })
        {
            var b = new Button { Content = report };
            b.Click += (_, _) => Frame.Navigate(typeof(ReportsPage), report);
            toolbar.Children.Add(b);
        }
        // The propose button is added only when the session grants this permission, so without it
        // the toolbar has just the report buttons.
        if (Can("CREATE_SACCOAPPROPRIATION"))
        {
            var propose = new Button { Content = "Propose Appropriation", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            AutomationProperties.SetAutomationId(propose, "YearEndPropose");
            propose.Click += (_, _) => Frame.Navigate(typeof(AppropriationPage), null);
            toolbar.Children.Add(propose);
        }

        // The loader fetches every appropriation and turns each one into a card titled by its year
        // end, with amounts shown without decimals and the appropriation id attached for editing.
        list.Configure(async () =>
        {
            rows = await AppropriationsApi.AppropriationsAsync(App.Api);
            return rows.Select(a => new RecordCard(
                "Year Ending " + Display.Date(a.YearEnd), [a.StatusLabel],
                [new("Surplus (UGX)", a.Surplus.ToString("N0")),
                 new("Statutory Reserve", a.StatutoryReserve.ToString("N0")),
                 new("Share Transfer Fund", a.ShareTransferFund.ToString("N0")),
                 new("Education Fund", a.EducationFund.ToString("N0")),
                 new("Dividend", a.Dividend.ToString("N0"))], a.Id)).ToList();
        }, "No appropriations yet.",
            onEdit: card =>
            {
                // The edit callback only navigates away with the card's id, so it returns an
                // already finished task holding false.
                Frame.Navigate(typeof(AppropriationPage), card.Id);
                return Task.FromResult(false);
            });

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = "SACCO Year End", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    toolbar, problem, list,
                }
            }
        };
        try
        {
            // The first load happens only after the layout is in place, and only API, HTTP and
            // cancellation errors are caught to be shown in the error bar.
            await list.ReloadAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }
}
