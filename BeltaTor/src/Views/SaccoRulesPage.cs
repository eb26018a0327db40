/*
 * Shows loan products with their SACCO lending rule and a history of dividend withholding tax
 * rates, each in a RecordList whose loader calls SaccoRulesApi. On navigation both lists are
 * configured, the layout is built in code, and both loads run together, with API, HTTP or
 * cancellation failures shown in an error InfoBar. Editing a rule and adding a rate each open a
 * form dialog, validate through SaccoRulesApi, send the change and confirm it, returning true only
 * after a save. The rule editor finds its product in the rules kept from the last load.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Net.Http;

namespace BeltaTor.Views;

/// <summary>
/// SACCO lending rules and dividend tax rates.
/// </summary>
public sealed partial class SaccoRulesPage : Page
{
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly RecordList rules = new();
    private readonly RecordList rates = new();
    /// <summary>
    /// Holds the rules from the most recent load so the edit callback can turn a card Id back into
    /// its full SaccoLoanRule; every reload replaces it.
    /// </summary>
    private IReadOnlyList<SaccoLoanRule> loaded = [];

    public SaccoRulesPage() => InitializeComponent();

    /// <summary>
    /// With no session every permission check is false, so the edit and add actions are not
    /// offered.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(rules, "SaccoLoanRules");
        AutomationProperties.SetAutomationId(rates, "SaccoTaxRates");

        rules.Configure(async () =>
        {
            loaded = await SaccoRulesApi.SaccoLoanRulesAsync(App.Api);
            // Each card carries ProductId as its Id, which the edit callback matches against
            // loaded to find the rule being edited.
            return loaded.Select(r => new RecordCard(r.ProductName,
                [r.HasRule ? "Applied" : "Not Applied"],
                [KeyValuePair.Create("Rule", r.Summary)],
                r.ProductId)).ToList();
        }, "No loan products yet.",
            onEdit: Can("UPDATE_SACCOLOANRULE")
                ? card => EditRule(loaded.First(r => r.ProductId == card.Id)) : null);

        // Rate cards use their list position as Id and drop a Source or Recorded By field whose
        // value is empty; the 0.## format shows 12.5 as "12.5%" and 10 as "10%".
        rates.Configure(async () => (await SaccoRulesApi.DividendTaxRatesAsync(App.Api)).Select(
            (r, i) => new RecordCard($"{r.Rate:0.##}% from {r.EffectiveFrom}", [],
                [.. new[] { KeyValuePair.Create("Source", r.Source),
                    KeyValuePair.Create("Recorded By", r.RecordedBy) }
                    .Where(f => f.Value.Length > 0)], i)).ToList(),
            "No dividend tax rates recorded.",
            addButton: Can("CREATE_SACCODIVIDENDTAXRATE") ? "Add Dividend Tax Rate" : null,
            onAdd: AddRate);

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                Children =
                {
                    new TextBlock
                    {
                        Text = "SACCO Lending Rules",
                        Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
                    },
                    problem,
                    rules,
                    new TextBlock
                    {
                        Text = "Dividend Withholding Tax",
                        Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                    },
                    rates,
                },
            },
        };

        // Both lists load at the same time; only the three listed exception types are caught and
        // shown in the problem bar.
        try { await Task.WhenAll(rules.ReloadAsync(), rates.ReloadAsync()); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        { FormLayout.Show(problem, ex); }
    }

    /// <summary>
    /// An empty box reads as NaN and becomes null; any other value is truncated toward zero by the
    /// cast, so 3.7 becomes 3.
    /// </summary>
    private static int? Int(NumberBox b) => double.IsNaN(Numbers.Read(b)) ? null : (int)Numbers.Read(b);

    private async Task<bool> EditRule(SaccoLoanRule r)
    {
        var enabled = new CheckBox { Content = "Apply SACCO Lending Rule to This Product", IsChecked = r.HasRule };
        // For a product with no rule yet, this box and the arrears box start checked; an existing
        // rule shows its stored values.
        var member = new CheckBox { Content = "Active Members Only", IsChecked = r.HasRule ? r.RequiresMembership : true };
        var months = new NumberBox
        {
            Header = "Minimum Months of Membership (Empty Uses the SACCO Policy)",
            Value = r.MinimumMembershipMonths ?? double.NaN,
            Minimum = 0,
            Maximum = 120,
        };
        var savings = new NumberBox
        {
            Header = "Maximum Loan as a Multiple of Savings (Empty for No Limit)",
            Value = r.SavingsMultiplier is { } m ? (double)m : double.NaN,
        };
        var open = new NumberBox
        {
            Header = "Maximum Open Loans per Member (Empty for No Limit)",
            Value = r.MaximumOpenLoans ?? double.NaN,
            Minimum = 1,
        };
        // The limit is read back from Amount and passed to validation and the save unchanged.
        var limit = new AmountBox { Header = "Single-Borrower Limit (UGX, Empty for No Limit)", Amount = r.SingleBorrowerLimit };
        var arrears = new CheckBox { Content = "No New Loan While Another Is in Arrears", IsChecked = r.HasRule ? r.BlockIfInArrears : true };

        // turning the rule off makes the values below meaningless, so hide them rather than
        // collect numbers the SACCO no longer applies
        FrameworkElement[] detail = [member, months, savings, open, limit, arrears];
        // Visibility follows the checkbox on each click and is also set once before the dialog
        // opens, so an unchecked rule starts with its details hidden.
        void ShowDetail()
        {
            foreach (var d in detail)
                d.Visibility = enabled.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        enabled.Click += (_, _) => ShowDetail();
        ShowDetail();

        // Cancelling returns false and sends nothing.
        if (!await Dialogs.FormAsync(XamlRoot, "Lending Rule: " + r.ProductName, [enabled, .. detail]))
            return false;

        var savingsMultiplier = double.IsNaN(Numbers.Read(savings)) ? (decimal?)null
            : (decimal)Numbers.Read(savings);
        // Validation runs only when the rule is enabled; a disabled rule is sent with whatever the
        // hidden fields hold.
        var problems = enabled.IsChecked == true
            ? SaccoRulesApi.ValidateRule(Int(months), savingsMultiplier, Int(open), limit.Amount)
            : [];
        if (problems.Count > 0)
        { await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", problems)); return false; }

        await SaccoRulesApi.UpdateSaccoLoanRuleAsync(App.Api, r.ProductId, SaccoRulesApi.RuleBody(
            enabled.IsChecked == true, member.IsChecked == true, Int(months), savingsMultiplier,
            Int(open), arrears.IsChecked == true, limit.Amount));
        await Dialogs.DoneAsync(XamlRoot, "Lending Rule Updated", $"The lending rule for {r.ProductName} was saved.");
        return true;
    }

    private async Task<bool> AddRate()
    {
        var from = new CalendarDatePicker { Header = "Effective From", Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        var rate = new NumberBox { Header = "Rate (%)", Minimum = 0, Maximum = 100 };
        var source = new TextBox { Header = "Source", MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };

        if (!await Dialogs.FormAsync(XamlRoot, "Add Dividend Tax Rate", [from, rate, source]))
            return false;

        var value = double.IsNaN(Numbers.Read(rate)) ? (decimal?)null : (decimal)Numbers.Read(rate);
        var problems = SaccoRulesApi.ValidateTaxRate(value, source.Text);
        // The missing-date message appears only when validation found nothing else, because
        // DefaultIfEmpty adds it just to an empty list.
        if (problems.Count > 0 || from.Date is not { } effective)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved",
                string.Join(" ", problems.DefaultIfEmpty("Choose the date the rate applies from.")));
            return false;
        }
        await SaccoRulesApi.AddDividendTaxRateAsync(App.Api,
            SaccoRulesApi.TaxRateBody(effective.Date, value!.Value, source.Text));
        await Dialogs.DoneAsync(XamlRoot, "Dividend Tax Rate Added",
            $"{value:0.##}% applies from {effective:d MMM yyyy}.");
        return true;
    }
}
