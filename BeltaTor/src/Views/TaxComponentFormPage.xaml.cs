/*
 * Creates or edits a tax component. A long navigation parameter selects edit mode for that id. The
 * constructor builds the controls. OnNavigatedTo lays them out, then loads either the saved
 * component or a template of account types and accounts. Submit validates locally, then updates or
 * creates the component and opens its record page. API, HTTP and cancellation failures are shown
 * in the InfoBar.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Create or edit a tax component.</summary>
public sealed partial class TaxComponentFormPage : Page
{
    private readonly TextBox name;
    private readonly NumberBox percentage;
    private readonly ComboBox debitType, debitAccount, creditType, creditAccount;
    private readonly CalendarDatePicker start;
    private readonly InfoBar problem;
    private readonly Button submit;
    /// <summary>
    /// Null means create mode. It is set on each navigation.
    /// </summary>
    private long? editId;
    /// <summary>
    /// The original start date loaded in edit mode is sent back on submit. It stays null on create,
    /// so Submit sends DateTime.MinValue.
    /// </summary>
    private DateTime? savedStart;

    public TaxComponentFormPage()
    {
        name = new TextBox { Header = "Name", Width = 320 };
        // An empty NumberBox reports NaN, and Submit turns NaN into a null percentage.
        percentage = new NumberBox
        {
            Header = "Percentage %", Width = 320,
            Minimum = 0, Maximum = 100, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
        };
        // The placeholder shows while no type is selected. Each account combo stays empty until
        // its type is chosen.
        debitType = new ComboBox { Header = "Debit Account Type", Width = 320, DisplayMemberPath = "Name", PlaceholderText = "None" };
        debitAccount = new ComboBox { Header = "Debit Account", Width = 320, DisplayMemberPath = "Name" };
        creditType = new ComboBox { Header = "Credit Account Type", Width = 320, DisplayMemberPath = "Name", PlaceholderText = "None" };
        creditAccount = new ComboBox { Header = "Credit Account", Width = 320, DisplayMemberPath = "Name" };
        start = new CalendarDatePicker { Header = "Start Date", Width = 320, Date = DateTimeOffset.Now };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        submit = FormLayout.Submit();

        InitializeComponent();
        AutomationProperties.SetAutomationId(name, "TaxName");
        AutomationProperties.SetAutomationId(percentage, "TaxPercentage");
        AutomationProperties.SetAutomationId(creditType, "TaxCreditType");
        AutomationProperties.SetAutomationId(creditAccount, "TaxCreditAccount");
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any parameter that is not a boxed long, including null, yields null and therefore create
        // mode.
        editId = e.Parameter as long?;
        // Create form field order: name, percentage, debit type, debit account,
        // credit type, credit account, start. Edit form drops the four account pickers.
        var col = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal, ItemWidth = 340, ItemHeight = 72, MaximumRowsOrColumns = 2,
            Children = { name, percentage },
        };
        // In edit mode the four account pickers are never shown or filled, so Submit sends null
        // for all account fields.
        if (editId is null)
            foreach (var child in new UIElement[] { debitType, debitAccount, creditType, creditAccount })
                col.Children.Add(child);
        col.Children.Add(start);
        // This text is set only in edit mode when the component has a credit account. Otherwise it
        // stays empty.
        var locked = new TextBlock { Opacity = 0.8 };
        Content = FormLayout.Build(editId is null ? "Create Tax Component" : "Edit Tax Component",
            problem, submit, Frame!.GoBack, col, locked);
        try
        {
            if (editId is { } id)
            {
                var form = await TaxesApi.TaxComponentForEditAsync(App.Api, id);
                name.Text = form.Name;
                // A missing percentage displays as 0 rather than as an empty box.
                percentage.Value = (double)(form.Percentage ?? 0m);
                if (form.StartDate is { } d) start.Date = d;
                savedStart = form.OriginalStartDate;
                if (form.CreditAccountName != null)
                    locked.Text = "Credit Account: " + form.CreditAccountName + " (cannot be changed)";
            }
            else
            {
                var t = await TaxesApi.TaxComponentTemplateAsync(App.Api);
                // Both type combos share one list of account types from the template.
                debitType.ItemsSource = creditType.ItemsSource = t.AccountTypes;
                // Choosing a type with id 2, for example, shows Accounts[2]. A type with no entry
                // gets an empty list. Clearing the selection sets ItemsSource to null.
                debitType.SelectionChanged += (_, _) => debitAccount.ItemsSource =
                    debitType.SelectedItem is Option op
                        ? t.Accounts.GetValueOrDefault(op.Id, Array.Empty<Option>()) : null;
                creditType.SelectionChanged += (_, _) => creditAccount.ItemsSource =
                    creditType.SelectedItem is Option op
                        ? t.Accounts.GetValueOrDefault(op.Id, Array.Empty<Option>()) : null;
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        { FormLayout.Show(problem, ex); }
    }

    private async Task Submit()
    {
        // An unset start date falls back to today. The date picker's DateTimeOffset is reduced to
        // its DateTime part.
        var body = new TaxComponentForm
        {
            Name = name.Text, StartDate = start.Date?.DateTime ?? DateTime.Today,
            OriginalStartDate = savedStart ?? DateTime.MinValue,
            Percentage = double.IsNaN(percentage.Value) ? null : (decimal)percentage.Value,
            DebitAccountType = (debitType.SelectedItem as Option)?.Id, DebitAccountId = (debitAccount.SelectedItem as Option)?.Id,
            CreditAccountType = (creditType.SelectedItem as Option)?.Id, CreditAccountId = (creditAccount.SelectedItem as Option)?.Id,
        };
        // Validation runs before any request, as on the tax group form.
        var problems = TaxesApi.Validate(body, editId is not null);
        // All problems are joined with spaces into one message, and no request is sent.
        if (problems.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", problems));
            return;
        }
        // Disabling stops duplicate submits while the request runs. The button is re-enabled only
        // on failure, because success navigates away.
        submit.IsEnabled = false;
        try
        {
            // Update returns no id, so an edit reopens the record it edited.
            if (editId is { } existing) await TaxesApi.UpdateTaxComponentAsync(App.Api, existing, body);
            // In edit mode no create call is made, and the edited id is the one reopened.
            var id = editId ?? await TaxesApi.CreateTaxComponentAsync(App.Api, body);
            FormLayout.OpenCreated(Frame!, ProductCatalog.TaxComponents, id);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        { FormLayout.Show(problem, ex); submit.IsEnabled = true; }
    }
}
