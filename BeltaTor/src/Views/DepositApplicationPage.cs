/*
 * Collects a fixed or recurring deposit application, checks it, submits it, then opens the new
 * account. The controls are built once in the constructor. The page body is only assembled in
 * OnNavigatedTo, because which fields appear depends on the DepositRef passed as the navigation
 * parameter. Submit reads that same target and the optional form cards, so OnNavigatedTo must have
 * run first.
 */
using System.Net.Http;
using Landedex.Core;
using Core = Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;
using Page = Microsoft.UI.Xaml.Controls.Page;

namespace BeltaTor.Views;

/// <summary>Apply for a fixed or a recurring deposit.</summary>
public sealed partial class DepositApplicationPage : Page
{
    /// <summary>
    /// Both unit pickers share this list, and each Id is what goes into PeriodFrequency or
    /// RecurFrequency.
    /// </summary>
    private static readonly IReadOnlyList<Core.Option> Units = new List<Core.Option>
        { new(0, "Days"), new(1, "Weeks"), new(2, "Months"), new(3, "Years") };

    private readonly ComboBox product;
    private readonly CalendarDatePicker submitted;
    private readonly AmountBox amount;
    private readonly NumberBox period;
    private readonly ComboBox periodUnit;
    private readonly NumberBox every;
    private readonly ComboBox everyUnit;
    private readonly CalendarDatePicker firstDeposit;
    private readonly InfoBar problem;
    private readonly Button submit;
    /// <summary>
    /// Set from the navigation parameter, and null until OnNavigatedTo runs.
    /// </summary>
    private DepositRef target = null!;
    /// <summary>
    /// Null when form cards cannot open, and Submit then skips storing them.
    /// </summary>
    private FormCards? forms;

    public DepositApplicationPage()
    {
        product = new ComboBox { Header = "Product", Width = 320, DisplayMemberPath = nameof(Core.Option.Name) };
        submitted = new CalendarDatePicker { Header = "Submitted On", Width = 320, Date = DateTimeOffset.Now };
        amount = new AmountBox { Width = 320 };
        period = new NumberBox { Header = "Deposit Period", Width = 155, Minimum = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        periodUnit = new ComboBox { Header = "Period Unit", Width = 155, DisplayMemberPath = nameof(Core.Option.Name) };
        every = new NumberBox { Header = "Deposit Every", Width = 155, Minimum = 1, Value = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        everyUnit = new ComboBox { Header = "Frequency", Width = 155, DisplayMemberPath = nameof(Core.Option.Name) };
        firstDeposit = new CalendarDatePicker { Header = "Expected First Deposit On", Width = 320 };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        submit = FormLayout.Submit();
        InitializeComponent();
        AutomationProperties.SetAutomationId(product, "DepositProduct");
        AutomationProperties.SetAutomationId(amount, "DepositApplyAmount");
        AutomationProperties.SetAutomationId(period, "DepositPeriod");
        periodUnit.ItemsSource = everyUnit.ItemsSource = Units;
        // Index 2 preselects Months for both the period and the frequency.
        periodUnit.SelectedIndex = everyUnit.SelectedIndex = 2;
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // A parameter that is not a DepositRef makes this cast throw.
        target = (DepositRef)e.Parameter;
        var recurring = target.Kind.IsRecurring;
        amount.Header = recurring ? "Recurring Deposit Amount (UGX)" : "Deposit Amount (UGX)";
        var children = new List<UIElement>
        {
            product, submitted, amount,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { period, periodUnit } }
        };
        // Only recurring deposits show the repeat interval and first-deposit date. A fixed deposit
        // still sends whatever these controls hold, and Validate gets the kind to judge them.
        if (recurring)
        {
            children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10, Children = { every, everyUnit }
            });
            children.Add(firstDeposit);
        }
        if (FormCards.CanOpen)
        {
            // The form key follows the deposit kind. The record holds only the client id here, and
            // Submit adds the new application id.
            forms = new FormCards(() => XamlRoot,
                                  recurring ? "recurringdeposit.open" : "fixeddeposit.open",
                                  [], new FormRecord(target.Id), "", pending: true);
            children.Add(forms.View);
            // Loading is not awaited, so the page shows while the cards fill in.
            _ = forms.LoadAsync();
        }
        Content = FormLayout.Build($"Apply for {target.Kind.Noun}", problem, submit, Frame.GoBack, [.. children]);
        // Products load after the content is placed. On an API, HTTP or cancellation failure the
        // picker stays empty and the error shows in the problem bar.
        try { product.ItemsSource = await DepositsApi.DepositProductsAsync(App.Api, target.Kind); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    private async Task Submit()
    {
        // Missing selections become null ids, and an empty submitted date falls back to today. The
        // int casts truncate, so a period of 2.7 is sent as 2. A NaN reading leaves Period null
        // but makes RecurEvery 1.
        var application = new NewDeposit
        {
            ClientId = target.Id, ProductId = (product.SelectedItem as Core.Option)?.Id,
            SubmittedOn = submitted.Date?.Date ?? DateTime.Today,
            Amount = amount.Amount,
            Period = double.IsNaN(Numbers.Read(period)) ? null : (int)Numbers.Read(period),
            PeriodFrequency = (periodUnit.SelectedItem as Core.Option)?.Id,
            RecurEvery = double.IsNaN(Numbers.Read(every)) ? 1 : (int)Numbers.Read(every),
            RecurFrequency = (everyUnit.SelectedItem as Core.Option)?.Id,
            FirstDepositOn = firstDeposit.Date?.Date
        };
        // Any returned message stops submission, and the messages are joined with spaces into the
        // problem bar.
        var invalid = DepositsApi.Validate(target.Kind, application, DateTime.Today);
        if (invalid.Count > 0) { FormLayout.Show(problem, string.Join(" ", invalid)); return; }
        // Blocks a second click while the request runs, and finally re-enables it on every path.
        submit.IsEnabled = false;
        try
        {
            var id = await DepositsApi.ApplyForDepositAsync(App.Api, target.Kind, application);
            // Stores the pending form cards against the application id the API returned.
            if (forms is not null) await forms.StoreWaitingAndReportAsync(new FormRecord(target.Id, null, id));
            await Dialogs.DoneAsync(XamlRoot, "Application Submitted",
                                    $"The {target.Kind.Noun.ToLowerInvariant()} application was submitted.");
            // Opens the created account by kind and the returned id.
            Frame.Navigate(typeof(DepositAccountPage), new DepositRef(target.Kind, id));
            // drop the form from history so Back does not return here
            if (Frame.BackStack.Count > 0) Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
        finally { submit.IsEnabled = true; }
    }
}
