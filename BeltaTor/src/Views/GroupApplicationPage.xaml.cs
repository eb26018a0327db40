/*
 * Builds an application form for one group, loads that group's products and active members, and
 * submits a GLIM or GSIM for the members the user ticks. OnNavigatedTo must run first: it sets
 * target from the navigation parameter, lays out the page and fills rows, one row per active
 * member. Chosen reads rows each time it is called, so ShowTotal and Submit always see the current
 * ticks and amounts. Submit checks the choices, asks for confirmation, sends the loan or savings
 * request, and goes back to the previous page once it succeeds.
 */
using System.Net.Http;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Lets the user choose a group's members and amounts to take out a GLIM or GSIM, then submit it for review.</summary>
public sealed partial class GroupApplicationPage : Page
{
    /// <summary>
    /// Filled in OnNavigatedTo; Submit reads SelectedItem as Option, so no selection, or an item of
    /// another type, gives a null product id.
    /// </summary>
    private readonly ComboBox product = new() { Header = "Product", DisplayMemberPath = "Name", Width = 400 };
    private readonly CalendarDatePicker submitted = new() { Header = "Submitted On", Date = DateTimeOffset.Now, Width = 400, DateFormat = "{day.integer} {month.abbreviated} {year.full}" };
    private readonly CalendarDatePicker disbursement = new() { Header = "Expected Disbursement On", Date = DateTimeOffset.Now, Width = 400, DateFormat = "{day.integer} {month.abbreviated} {year.full}" };
    private readonly StackPanel members = new() { Spacing = 8 };
    private readonly TextBlock total = new() { Opacity = 0.8 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// One tuple per active member, in the order ActiveMembersAsync returned them.
    /// </summary>
    private readonly List<(GroupMemberShare Member, CheckBox Chosen, AmountBox Principal)> rows = new();

    /// <summary>
    /// The null! holds only once OnNavigatedTo has run, so no other member may be called before it.
    /// </summary>
    private GroupApplicationRef target = null!;

    public GroupApplicationPage() => InitializeComponent();

    /// <inheritdoc />
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The cast throws if the page is reached with any other parameter type.
        target = (GroupApplicationRef)e.Parameter;
        AutomationProperties.SetAutomationId(product, "GroupAppProduct");
        var submit = FormLayout.Submit();
        submit.Click += async (_, _) => await Submit(submit);
        var fields = new List<FrameworkElement> { product, submitted };
        // The disbursement date and the running total are only added for loans.
        if (target.Loan)
            fields.Add(disbursement);
        fields.Add(new TextBlock { Text = "Members", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"] });
        fields.Add(members);
        if (target.Loan)
            fields.Add(total);
        // The page is built before the awaits, so the form and its problem bar are on screen while
        // the lists load and can show a load error.
        Content = FormLayout.Build(
            (target.Loan ? "GLIM" : "GSIM") + " Application: " + target.GroupName, problem, submit, Frame.GoBack, fields.ToArray());
        try
        {
            product.ItemsSource = target.Loan
                ? await GroupAccountsApi.GroupLoanProductsAsync(App.Api, target.GroupId)
                : await GroupAccountsApi.GroupSavingsProductsAsync(App.Api, target.GroupId);
            foreach (var m in await GroupAccountsApi.ActiveMembersAsync(App.Api, target.GroupId))
            {
                var chosen = new CheckBox { Content = m.Name, IsChecked = true, MinWidth = 260 };
                // For savings the box is collapsed and left empty, so Chosen gives these members a
                // principal of 0.
                var principal = new AmountBox { Header = "Principal (UGX)", Width = 220, Visibility = target.Loan ? Visibility.Visible : Visibility.Collapsed };
                AutomationProperties.SetAutomationId(chosen, $"GroupAppMember_{m.ClientId}");
                AutomationProperties.SetAutomationId(principal, $"GroupAppPrincipal_{m.ClientId}");
                // Both handlers rebuild the total from every row rather than adjusting it.
                principal.TextChanged += (_, _) => ShowTotal();
                chosen.Click += (_, _) => ShowTotal();
                rows.Add((m, chosen, principal));
                members.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { chosen, principal } });
            }
            // The form stays open with nothing to tick, and Validate gets an empty list if the
            // user submits.
            if (rows.Count == 0)
                FormLayout.Show(problem, "This group has no active members.");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    // The members ticked, with their principal.
    private List<GroupMemberShare> Chosen() => [.. rows.Where(r => r.Chosen.IsChecked == true)
        .Select(r => r.Member with { Principal = r.Principal.Amount ?? 0 })];

    private void ShowTotal()
    {
        // Gives "Total Loan UGX 500,000" for the example above, with separators from the current
        // culture.
        total.Text = $"Total Loan UGX {Chosen().Sum(m => m.Principal):N0}";
    }

    private async Task Submit(Button submit)
    {
        var chosen = Chosen();
        var productId = (product.SelectedItem as Option)?.Id;
        var problems = GroupAccountsApi.Validate(productId, chosen, target.Loan);
        if (problems.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", problems));
            return;
        }
        var kind = target.Loan ? "GLIM" : "GSIM";
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Submit " + kind + " Application",
            $"Submit a {kind} application for {chosen.Count} member{(chosen.Count == 1 ? "" : "s")} of {target.GroupName}?"))
            return;
        // Stays disabled while the request runs, so a second click cannot send a second
        // application.
        submit.IsEnabled = false;
        try
        {
            // A cleared date falls back to today, and .Date drops the time of day.
            var submittedOn = (submitted.Date ?? DateTime.Today).Date;
            if (target.Loan)
                await GroupAccountsApi.CreateGlimAsync(App.Api, target.GroupId, productId!.Value, chosen, submittedOn,
                    (disbursement.Date ?? submittedOn).Date);
            else
                await GroupAccountsApi.CreateGsimAsync(App.Api, target.GroupId, productId!.Value, chosen, submittedOn);
            await Dialogs.DoneAsync(XamlRoot, "Application Submitted", $"The {kind} application of {target.GroupName} was submitted.");
            Frame.GoBack();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
        finally { submit.IsEnabled = true; }
    }
}
