/*
 * Builds a data-entry page from a form spec. On navigation it loads the template and stored
 * values, groups the fields by section into wrap grids, and keeps, per field key, the control and
 * a closure that reads its value. Refresh runs those readers and shows or collapses each control
 * by its field's show condition. Submit runs the same readers, validates, saves, then shows a
 * dialog and navigates. API, HTTP and cancellation failures go to the error bar instead of
 * escaping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>
/// One form page for every registered form, built from the form's spec
/// and the template loaded from the service. Saving goes through the
/// product forms API; the service validates as everywhere else.
/// </summary>
public sealed partial class ProductFormPage : Page
{
    /// <summary>
    /// Set in OnNavigatedTo; Refresh and Submit dereference it with !, so they rely on navigation
    /// having run first.
    /// </summary>
    private FormRef? target;

    public ProductFormPage()
    {
        InitializeComponent();
        // The submit button is a field initializer, so it already exists when this handler is
        // attached.
        submit.Click += async (_, _) => await Submit();
    }

    // --- form machinery -----------------------------------------------------

    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly Button submit = FormLayout.Submit();
    /// <summary>
    /// Field key to control and reader; Current and Refresh both work only from this map.
    /// </summary>
    private readonly Dictionary<string, (FrameworkElement Box, Func<object?> Read)> fields = [];
    /// <summary>
    /// Replaced by the loaded values before any control is built, because Control takes each
    /// control's initial value from here.
    /// </summary>
    private FormValues values = new();

    // --- start --------------------------------------------------------------

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        target = (FormRef)e.Parameter;
        var spec = target.Spec;
        try
        {
            // Both the template and the stored values must arrive before the controls are built; a
            // null Id means a new record.
            var (template, loaded) = await ProductForms.LoadFormAsync(
                App.Api, spec, target.Id);
            values = loaded;
            var cards = new List<UIElement>();
            // GroupBy keeps sections in order of first appearance and fields in spec order within
            // each section.
            foreach (var group in spec.Fields.GroupBy(f => f.Section))
            {
                cards.Add(new TextBlock
                {
                    Text = group.Key,
                    Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                    Margin = new Thickness(0, 8, 0, 0),
                });
                // Cells are 340 wide with at most two columns, so a 320-wide control fills one
                // cell and a 660-wide one needs two (2 × 340 = 680).
                var grid = new VariableSizedWrapGrid
                {
                    Orientation = Orientation.Horizontal,
                    ItemWidth = 340, ItemHeight = 72,
                    MaximumRowsOrColumns = 2,
                };
                foreach (var field in group)
                {
                    var (box, read) = Control(field, template);
                    // Test hooks: the element is named by field key.
                    AutomationProperties.SetAutomationId(box, "F_" + field.Key);
                    fields[field.Key] = (box, read);
                    if (field.Kind is FieldKind.Ids or FieldKind.Charges)
                    {
                        // Two columns and three 72-high rows (216) leave room for the list's 200
                        // maximum height.
                        VariableSizedWrapGrid.SetColumnSpan(box, 2);
                        VariableSizedWrapGrid.SetRowSpan(box, 3);
                    }
                    grid.Children.Add(box);
                }
                cards.Add(grid);
            }
            // Single forms keep the plain title; others read "Create …" when there is no Id and
            // "Edit …" otherwise.
            Content = FormLayout.Build(
                spec.Single ? spec.Title
                    : (target.Id is null ? "Create " : "Edit ") + spec.Title,
                problem, submit, GoBack, [.. cards]);
            // Sets the initial visibility from the loaded values once every field is registered.
            Refresh();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
                                    or TaskCanceledException)
        {
            // After a failed load the page shows the title, the error bar and the button, but no
            // fields.
            Content = FormLayout.Build(spec.Title, problem, submit, Frame.GoBack);
            FormLayout.Show(problem, ex);
        }
    }

    private (FrameworkElement Box, Func<object?> Read) Control(
        FieldSpec f, JsonElement template)
    {
        // A key with no stored value gives null, so its control starts empty.
        var current = values.GetValueOrDefault(f.Key);
        switch (f.Kind)
        {
            case FieldKind.Bool:
                var check = new CheckBox
                {
                    Content = f.Label,
                    IsChecked = current is bool b && b,
                    VerticalAlignment = VerticalAlignment.Bottom,
                };
                check.Checked += (_, _) => Refresh();
                check.Unchecked += (_, _) => Refresh();
                return (check, () => check.IsChecked ?? false);
            case FieldKind.Choice:
            case FieldKind.Account:
                var options = ProductForms.Choices(template, f);
                var box = new ComboBox
                {
                    Header = f.Label, Width = 320,
                    ItemsSource = options, DisplayMemberPath = "Name",
                    SelectedItem = options.FirstOrDefault(
                        o => o.Id == current as long?),
                };
                box.SelectionChanged += (_, _) => Refresh();
                // No selection reads as null.
                return (box, () => (box.SelectedItem as Option)?.Id);
            case FieldKind.Ids:
            case FieldKind.Charges:
                var list = new ListView
                {
                    Header = f.Label,
                    SelectionMode = ListViewSelectionMode.Multiple,
                    ItemsSource = ProductForms.Choices(template, f),
                    DisplayMemberPath = "Name",
                    Width = 660, MaxHeight = 200,
                };
                // Only a stored List<long> preselects rows; any other stored value selects none.
                foreach (var o in ((IEnumerable<Option>)list.ItemsSource)
                    .Where(o => current is List<long> ids && ids.Contains(o.Id)))
                    list.SelectedItems.Add(o);
                // Reads the selected ids as a List<long>, empty when nothing is selected.
                return (list, () => list.SelectedItems
                    .OfType<Option>().Select(o => o.Id).ToList());
            case FieldKind.Code:
                var choices = ProductForms.Choices(template, f);
                // The codes line up with the choices by index: with codes ["A","B"], a stored "B"
                // gives index 1, showing the second choice, and reading index 1 gives "B" back. An
                // unknown code gives -1 and no selection.
                var optionCodes = ProductForms.Codes(template, f);
                var codeBox = new ComboBox
                {
                    Header = f.Label, Width = 320,
                    ItemsSource = choices,
                    DisplayMemberPath = "Name",
                    SelectedIndex = optionCodes.ToList().IndexOf(current as string ?? ""),
                };
                codeBox.SelectionChanged += (_, _) => Refresh();
                // The bounds check covers no selection (-1) and a choice list longer than the code
                // list.
                return (codeBox, () => codeBox.SelectedIndex < 0
                    || codeBox.SelectedIndex >= optionCodes.Count
                    ? null : optionCodes[codeBox.SelectedIndex]);
            case FieldKind.Date:
                var date = new CalendarDatePicker { Header = f.Label, Width = 320 };
                // Only a stored DateTime fills the picker; the reader returns the picked day as a
                // DateTime with no time.
                date.Date = current is DateTime d ? d : null;
                return (date, () => date.Date is null ? null
                    : (object?)date.Date.Value.Date);
            case FieldKind.Money:
                var amount = new AmountBox
                {
                    Header = f.Label, Width = 320,
                    Text = current is decimal a ? a.ToString("N0") : current is long whole ? whole.ToString("N0") : "",
                };
                return (amount, () => amount.Amount is { } a ? (decimal)a : null);
            case FieldKind.Integer:
            case FieldKind.Decimal:
                // A NaN value shows an empty box; Minimum keeps entries from going below zero.
                var day = new NumberBox
                {
                    Header = f.Label, Width = 320, Minimum = 0,
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
                    Value = current is decimal c ? (double)c
                        : current is long cl ? cl : System.Double.NaN,
                };
                // Integer values drop their fraction before saving, while Decimal keeps it; an
                // empty box reads as NaN and is saved as null.
                return (day, () => Numbers.Read(day) is var d && !double.IsNaN(d)
                    ? f.Kind is FieldKind.Integer ? (decimal)(long)d : (decimal)d : null);
        }
        // The currency is picked from the template's currencies instead of
        // typed as free text.
        if (f.Key == "currencyCode")
        {
            // Reached by every field kind the switch doesn't return for.
            var currencies = ProductForms.Currencies(template);
            var currency = new ComboBox
            {
                Header = f.Label, Width = 320, ItemsSource = currencies,
                SelectedItem = current as string ?? currencies.FirstOrDefault(),
            };
            return (currency, () => currency.SelectedItem as string);
        }
        // These three keys get a double-width box spanning both grid columns.
        var long_ = f.Key is "description" or "reportSql" or "query";
        var text = new TextBox
        {
            Header = f.Label, Width = long_ ? 660 : 320, Text = current as string ?? "",
        };
        if (long_) VariableSizedWrapGrid.SetColumnSpan(text, 2);
        if (f.MaxLength is { } m) text.MaxLength = m;
        if (f.Key is "reportSql" or "query")
        {
            // The report's SQL and parameters are written as text.
            text.AcceptsReturn = true;
            text.TextWrapping = TextWrapping.Wrap;
            text.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas");
            // Three rows (216) fit the fixed 200 height.
            VariableSizedWrapGrid.SetRowSpan(text, 3);
            text.Height = 200;
        }
        // Text is read as typed, so an empty box gives "" rather than null.
        return (text, () => text.Text);
    }

    /// <summary>Every field's current value, read from its control.</summary>
    private FormValues Current()
    {
        var v = new FormValues();
        // Reads every registered field, hidden ones included, so collapsed fields still carry
        // values.
        foreach (var (key, (_, read)) in fields)
            v[key] = read();
        return v;
    }

    /// <summary>
    /// The fields' show conditions decide which fields are visible.
    /// </summary>
    private void Refresh()
    {
        // Guards against calls before any field is registered.
        if (fields.Count == 0) return;
        var current = Current();
        // A field with no condition stays visible; each condition sees every field's current
        // value, so it can depend on any of them.
        foreach (var f in target!.Spec.Fields)
            if (fields.TryGetValue(f.Key, out var c))
                c.Box.Visibility = (f.When?.Invoke(current) ?? true)
                    ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task Submit()
    {
        var spec = target!.Spec;
        var v = Current();
        // No save is tried while any problem remains; the problems are shown joined by spaces.
        var problems = ProductForms.Validate(spec, v);
        if (problems.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", problems));
            return;
        }
        // Disabled during the save to block a second submit; the finally block enables it again
        // after success or failure.
        submit.IsEnabled = false;
        try
        {
            var id = await ProductForms.SaveFormAsync(App.Api, spec, v, target?.Id);
            // The trimmed name fills the dialog text, falling back to the form title when there is
            // no string name.
            var saved = (v.GetValueOrDefault("name") as string)?.Trim();
            await Dialogs.DoneAsync(
                XamlRoot, spec.Entity + " " + (target.Id is null && !spec.Single ? "Created" : "Updated"),
                (saved ?? spec.Title) + " was saved.");
            // A single form stays on this page after saving.
            if (spec.Single) return;
            if (target.Id is null && spec.Catalog is { } catalog)
            {
                // A new record is opened in its catalog using the id the save returned; an edit
                // (or a form with no catalog) returns to the previous page.
                FormLayout.OpenCreated(Frame, catalog, id);
            }
            else Frame.GoBack();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException
                                    or TaskCanceledException)
        {
            // Exceptions of other types are not caught here and propagate.
            FormLayout.Show(problem, e);
        }
        finally { submit.IsEnabled = true; }
    }

    /// <summary>
    /// Passed to the layout as the back action; the CanGoBack check avoids navigating back with no
    /// history.
    /// </summary>
    private void GoBack()
    {
        if (Frame.CanGoBack) Frame.GoBack();
    }
}
