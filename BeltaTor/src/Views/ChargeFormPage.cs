/*
 * Builds a form for creating or editing a charge, loads its choice lists from a server template,
 * and sends the result back on submit. The navigation parameter picks the mode: a long id means
 * edit, and the saved charge is filled in once the lists have loaded. Choices cascade. Picking the
 * owner in appliesTo resets the time types and calculations. Picking a time type reloads the
 * calculations. Refresh then shows or hides fields to match. The template t and editId are set in
 * OnNavigatedTo and read by the handlers, and any API failure is shown in the InfoBar.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Globalization;

namespace BeltaTor.Views;

/// <summary>Create or edit a charge product.</summary>
public sealed partial class ChargeFormPage : Page
{
    /// <summary>
    /// Controls are created in the constructor but placed into a layout only in OnNavigatedTo.
    /// </summary>
    private readonly ComboBox appliesTo;
    private readonly TextBox name;
    private readonly ComboBox currency;
    private readonly ComboBox timeType;
    private readonly ComboBox calculation;
    private readonly ComboBox paymentMode;
    private readonly AmountBox amount;
    private readonly ComboBox taxGroup, incomeAccount;
    private readonly AmountBox minCap, maxCap;
    private readonly ComboBox month;
    private readonly NumberBox day, interval;
    private readonly CheckBox addFrequency;
    private readonly ComboBox frequency;
    private readonly CheckBox active, penalty;
    private readonly StackPanel monthDay;
    private readonly InfoBar problem;
    private readonly Button submit;

    /// <summary>
    /// Boxes made here display the Name of each item. Currency and month are built directly because
    /// their items are plain strings.
    /// </summary>
    private static ComboBox Box(string header, string id)
    {
        var box = new ComboBox { Header = header, Width = 320, DisplayMemberPath = "Name" };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }
    public ChargeFormPage()
    {
        appliesTo = Box("Charge Applies To", "ChargeAppliesTo");
        name = new TextBox { Header = "Name", Width = 320 };
        currency = new ComboBox { Header = "Currency", Width = 320 };
        timeType = Box("Charge Time Type", "ChargeTimeType");
        calculation = Box("Charge Calculation", "ChargeCalculation");
        paymentMode = Box("Charge Payment Mode", "ChargePaymentMode");
        amount = new AmountBox { Header = "Amount", Width = 320 };
        taxGroup = Box("Tax Group", "ChargeTaxGroup");
        incomeAccount = Box("Income From Charge", "ChargeIncome");
        minCap = new AmountBox { Header = "Minimum Cap", Width = 320 };
        maxCap = new AmountBox { Header = "Maximum Cap", Width = 320 };
        month = new ComboBox { Header = "Fee On Month", Width = 155 };
        day = new NumberBox { Header = "Day", Width = 155, Minimum = 1, Maximum = 31,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        interval = new NumberBox { Header = "Repeat Every", Width = 320, Minimum = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        addFrequency = new CheckBox { Content = "Add Fee Frequency" };
        frequency = Box("Fee Frequency", "ChargeFrequency");
        active = new CheckBox { Content = "Active" };
        penalty = new CheckBox { Content = "Penalty" };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        submit = new Button { Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };

        InitializeComponent();
        AutomationProperties.SetAutomationId(name, "ChargeName");
        AutomationProperties.SetAutomationId(amount, "ChargeAmount");
        AutomationProperties.SetAutomationId(submit, "ChargeSubmit");

        // MonthNames has thirteen entries, the last empty, so Take(12) keeps only real months.
        // Index 0 is January, which is why Fill subtracts 1 and Submit adds 1.
        month.ItemsSource = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12).ToList();
        monthDay = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { month, day } };

        // These handlers are wired before any list is loaded, so AppliesChanged and TimeChanged
        // return early while t is still null.
        appliesTo.SelectionChanged += (_, _) => AppliesChanged();
        timeType.SelectionChanged += (_, _) => TimeChanged();
        calculation.SelectionChanged += (_, _) => Refresh();
        addFrequency.Checked += (_, _) => Refresh();
        addFrequency.Unchecked += (_, _) => Refresh();
        submit.Click += async (_, _) => await Submit();
    }

    /// <summary>
    /// Stays null until the template arrives; the handlers check for that before using it.
    /// </summary>
    private ChargeTemplate t = null!;
    private long? editId;

    /// <summary>
    /// Each visit rebuilds the layout and re-parents the same control instances. Only the three
    /// caught exception types are reported; anything else escapes this async void method.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // This is null when the parameter is absent or is not a boxed long, and null selects
        // create mode.
        editId = e.Parameter as long?;
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();

        Content = new ScrollViewer { Content = new StackPanel
        {
            Spacing = 14, Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new TextBlock { Text = editId is null ? "Create Charge" : "Edit Charge",
                    Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                problem,
                new VariableSizedWrapGrid { Orientation = Orientation.Horizontal,
                    ItemWidth = 340, ItemHeight = 72, MaximumRowsOrColumns = 2,
                    Children =
                    {
                        appliesTo, name, currency, timeType, calculation, paymentMode, amount,
                        taxGroup, incomeAccount, minCap, maxCap, monthDay, interval, frequency
                    }
                },
                addFrequency,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24, Children = { active, penalty } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { cancel, submit } },
            },
        }};

        try
        {
            t = await ChargesApi.ChargeTemplateAsync(App.Api);
            appliesTo.ItemsSource = t.AppliesTo;
            currency.ItemsSource = t.Currencies;
            // IndexOf gives -1 when UGX is missing, and Math.Max turns that into 0 so the first
            // currency is chosen. With [USD, UGX] the index is 1.
            currency.SelectedIndex = Math.Max(0, t.Currencies.ToList().IndexOf("UGX"));
            paymentMode.ItemsSource = t.PaymentModes;
            taxGroup.ItemsSource = t.TaxGroups;
            incomeAccount.ItemsSource = t.IncomeAccounts;
            frequency.ItemsSource = t.FeeFrequencies;
            Refresh();
            // Fill must run after the lists are assigned, because Pick searches ItemsSource and
            // would find nothing before then.
            if (editId is not null) Fill(await ChargesApi.ChargeForEditAsync(App.Api, editId.Value));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
    }

    /// <summary>
    /// Order matters here. Picking appliesTo fires AppliesChanged, which loads the time types.
    /// Picking the time type then fires TimeChanged, which loads the calculations that
    /// Pick(calculation) needs. The owner is locked afterwards so an edit cannot change it.
    /// </summary>
    private void Fill(ChargeForm f)
    {
        Pick(appliesTo, f.AppliesTo);
        appliesTo.IsEnabled = false;
        name.Text = f.Name;
        currency.SelectedItem = f.Currency;
        Pick(timeType, f.TimeType);
        Pick(calculation, f.Calculation);
        Pick(paymentMode, f.PaymentMode);
        // N0 rounds to a whole number and adds group separators, so 1234.4 shows as 1,234 in an
        // en-US culture.
        amount.Text = f.Amount?.ToString("N0") ?? "";
        Pick(taxGroup, f.TaxGroupId);
        Pick(incomeAccount, f.IncomeAccountId);
        minCap.Text = f.MinCap?.ToString("N0") ?? "";
        maxCap.Text = f.MaxCap?.ToString("N0") ?? "";
        // The stored month is 1-based, so (3, 15) selects March and day 15.
        if (f.FeeOnMonthDay is var (m, d))
        {
            month.SelectedIndex = m - 1;
            day.Value = d;
        }
        if (f.FeeInterval is { } iv) interval.Value = iv;
        addFrequency.IsChecked = f.AddFeeFrequency;
        Pick(frequency, f.FeeFrequency);
        active.IsChecked = f.Active;
        penalty.IsChecked = f.Penalty;
        Refresh();
    }

    /// <summary>
    /// Matches on Id. If nothing matches, or the list holds no Option items, the selection is set
    /// to null and cleared.
    /// </summary>
    private static void Pick(ComboBox box, long? id) =>
        box.SelectedItem = (box.ItemsSource as IEnumerable<Option>)?.FirstOrDefault(o => o.Id == id);
    /// <summary>
    /// Returns null when nothing is selected.
    /// </summary>
    private static long? Id(ComboBox box) => (box.SelectedItem as Option)?.Id;

    private void AppliesChanged()
    {
        if (t is null || Id(appliesTo) is not { } owner) return;
        timeType.ItemsSource = t.TimeTypes.GetValueOrDefault(owner, []);
        // Calculations depend on the time type, so they are cleared until TimeChanged supplies a
        // new list.
        calculation.ItemsSource = null;
        // A Shares owner cannot carry a penalty, so the box is disabled and unchecked.
        penalty.IsEnabled = owner != ChargesApi.Shares;
        if (owner == ChargesApi.Shares) penalty.IsChecked = false;
        Refresh();
    }

    private void TimeChanged()
    {
        if (t is null || Id(appliesTo) is not { } owner) return;
        // The previous calculation is remembered so it stays selected if the new list still offers
        // it; otherwise the selection is cleared.
        var was = Id(calculation);
        calculation.ItemsSource = ChargesApi.CalculationsFor(t, owner, Id(timeType));
        Pick(calculation, was);
        // An overdue fee forces the penalty on. Switching to another time type does not turn it
        // off.
        if (Id(timeType) == ChargesApi.OverdueFee) penalty.IsChecked = true;
        Refresh();
    }

    /// <summary>
    /// Only visibility and one header change here. Hidden fields keep their values, and Submit
    /// still reads them.
    /// </summary>
    private void Refresh()
    {
        static Visibility V(bool show) => show ? Visibility.Visible : Visibility.Collapsed;
        var owner = Id(appliesTo);
        var time = Id(timeType);
        paymentMode.Visibility = V(owner == ChargesApi.Loan);
        incomeAccount.Visibility = V(owner == ChargesApi.Client);
        var caps = ChargesApi.ShowsCaps(owner, time, Id(calculation));
        minCap.Visibility = maxCap.Visibility = V(caps);
        monthDay.Visibility = V(time is ChargesApi.AnnualFee or ChargesApi.MonthlyFee);
        addFrequency.Visibility = V(time == ChargesApi.OverdueFee);
        // The interval is shown for monthly or weekly fees, or for an overdue fee once frequency
        // is ticked.
        var series = time is ChargesApi.MonthlyFee or ChargesApi.WeeklyFee
                     || (time == ChargesApi.OverdueFee && addFrequency.IsChecked == true);
        interval.Visibility = V(series);
        interval.Header = time == ChargesApi.MonthlyFee ? "Repeat Every (Months)"
            : time == ChargesApi.WeeklyFee ? "Repeat Every (Weeks)" : "Repeat Every";
        frequency.Visibility = V(time == ChargesApi.OverdueFee
                                  && addFrequency.IsChecked == true);
    }

    private async Task Submit()
    {
        // Every field is read whether or not it is visible; what the server keeps is left to
        // ChargesApi.
        var form = new ChargeForm
        {
            AppliesTo = Id(appliesTo), Name = name.Text,
            Currency = currency.SelectedItem as string ?? "UGX",
            TimeType = Id(timeType), Calculation = Id(calculation), PaymentMode = Id(paymentMode),
            Amount = amount.Amount is { } a ? (decimal)a : null,
            Active = active.IsChecked == true, Penalty = penalty.IsChecked == true,
            TaxGroupId = Id(taxGroup), MinCap = minCap.Amount is { } lo ? (decimal)lo : null,
            MaxCap = maxCap.Amount is { } hi ? (decimal)hi : null, IncomeAccountId = Id(incomeAccount),
            FeeOnMonthDay = month.SelectedIndex < 0 || double.IsNaN(Numbers.Read(day))
                ? null : (month.SelectedIndex + 1, (int)Numbers.Read(day)),
            FeeInterval = double.IsNaN(Numbers.Read(interval)) ? null : (int)Numbers.Read(interval),
            AddFeeFrequency = addFrequency.IsChecked == true, FeeFrequency = Id(frequency),
        };
        // Checks run locally before any request, and every problem is shown in a single message
        // joined by spaces.
        var problems = ChargesApi.Validate(form);
        if (problems.Count > 0) { Show(string.Join(" ", problems)); return; }

        // Submit stays disabled until the request settles, so repeated clicks cannot send
        // duplicates; finally re-enables it on every path.
        submit.IsEnabled = false;
        try
        {
            if (editId is { } id)
            {
                await ChargesApi.UpdateChargeAsync(App.Api, id, form);
                await Dialogs.DoneAsync(XamlRoot, "Charge Updated", $"{form.Name.Trim()} was saved.");
                Frame.GoBack();
            }
            else
            {
                var created = await ChargesApi.CreateChargeAsync(App.Api, form);
                await Dialogs.DoneAsync(XamlRoot, "Charge Created", $"{form.Name.Trim()} was created.");
                // The new charge opens in the catalog view. The form is then removed from the back
                // stack, so Back skips over it.
                Frame.Navigate(typeof(CatalogViewPage),
                    new CatalogRef(ProductCatalog.Charges, created));
                if (Frame.BackStack.Count > 0) Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }

    /// <summary>
    /// An API error shows its own message; network errors and timeouts get a generic connection
    /// message.
    /// </summary>
    private void Show(Exception ex) => Show(ex is ApiException ? ex.Message
        : "Landedex could not be reached. Check your connection and try again.");
    private void Show(string message)
    {
        problem.Message = message;
        problem.IsOpen = true;
    }
}
