/*
 * Shows the data tables for one kind of record, each with a heading and a list of its entries for
 * one record id, and lets the user add or delete entries. EnsureLoadedAsync fetches the tables for
 * appTable once and adds each table's heading and RecordList. The Add and Delete actions are
 * offered only when the session holds the matching permission. Add builds a form from the table's
 * columns, reads the typed values back through per-column closures after the dialog is confirmed,
 * and sends them only if every required column has a value.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>
/// The Data Tables tabs shown against a record (a loan or a savings account): each table of that
/// kind gets a list of its entries and a form with a control matching each column's display type.
/// Permissions are named like "CREATE_" / "DELETE_" followed by the table name.
/// </summary>
public sealed class DatatablesPanel : StackPanel
{
    private readonly string appTable;
    private readonly long entityId;
    private bool loaded;

    public DatatablesPanel(string appTable, long entityId)
    {
        this.appTable = appTable;
        this.entityId = entityId;
        Spacing = 16;
        AutomationProperties.SetAutomationId(this, "DatatablesPanel");
    }

    /// <summary>
    /// A missing session counts as no permission.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    public async Task EnsureLoadedAsync()
    {
        // The flag is set before the first await, so a second call made while loading is under way
        // returns at once instead of adding a second copy of the tables.
        if (loaded) return;
        loaded = true;
        Children.Clear();
        try
        {
            var tables = await DatatablesApi.DatatablesAsync(App.Api, appTable);
            if (tables.Count == 0)
            {
                Children.Add(new TextBlock
                {
                    Text = "No data tables for this kind of record. Add one in System > Data Tables.",
                    Opacity = 0.8,
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }
            foreach (var table in tables)
            {
                Children.Add(new TextBlock
                {
                    Text = DatatablesApi.Label(table.Name),
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SubtitleTextBlockStyle"],
                });
                var list = new RecordList();
                // Permission names use the upper-cased table name, so a table "loan_docs" needs
                // "CREATE_LOAN_DOCS" and "DELETE_LOAN_DOCS". A null button or handler leaves that
                // action out.
                list.Configure(() => DatatablesApi.EntriesAsync(App.Api, table, entityId),
                    "No entries yet.",
                    addButton: Can("CREATE_" + table.Name.ToUpperInvariant()) ? "Add Entry" : null,
                    onAdd: () => Add(table),
                    onEdit: null,
                    onDelete: Can("DELETE_" + table.Name.ToUpperInvariant()) ? (async card =>
                    {
                        // Declining the confirmation returns false without deleting; true is
                        // returned only after the delete call comes back.
                        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Entry",
                            "Delete this " + DatatablesApi.Label(table.Name) + " entry?")) return false;
                        await DatatablesApi.DeleteEntryAsync(App.Api, table, entityId, card.Id);
                        return true;
                    }) : null,
                    "Edit",
                    "Delete");
                Children.Add(list);
                // Tables load one after another, so an error stops the loop and leaves later
                // tables out, with the error bar below those already shown.
                await list.ReloadAsync();
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Only API, network and timeout failures become an error bar; any other exception
            // reaches the caller.
            Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = true,
                Message = ex is ApiException
                    ? ex.Message
                    : "Landedex could not be reached. Check your connection and try again.",
            });
        }
    }

    private async Task<bool> Add(Datatable table)
    {
        // Each reader is a closure over its control and runs only after the dialog closes, so it
        // sees the final value.
        var readers = new Dictionary<string, Func<object?>>();
        var fields = new List<FrameworkElement>();
        // System columns are not shown and never get a value from the form.
        foreach (var column in table.Columns.Where(c => !c.System))
        {
            string label = DatatablesApi.Label(column.Name) + (column.Nullable ? "" : " *");
            switch (column.DisplayType)
            {
                case "BOOLEAN":
                {
                    var check = new CheckBox { Content = label };
                    fields.Add(check);
                    // An unset checkbox reads as false, so a boolean column is never counted as
                    // missing.
                    readers[column.Name] = () => check.IsChecked ?? false;
                    break;
                }
                case "DATE":
                case "DATETIME":
                {
                    var date = new CalendarDatePicker { Header = label };
                    fields.Add(date);
                    // This yields the picked day at midnight, or null when no date is chosen.
                    readers[column.Name] = () => date.Date?.Date;
                    break;
                }
                case "CODELOOKUP":
                case "CODEVALUE":
                {
                    var combo = new ComboBox { Header = label, ItemsSource = column.Values, DisplayMemberPath = "Name" };
                    fields.Add(combo);
                    readers[column.Name] = () => (combo.SelectedItem as Option)?.Id;
                    break;
                }
                case "INTEGER":
                case "DECIMAL":
                {
                    var number = new NumberBox { Header = label, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
                    fields.Add(number);
                    readers[column.Name] = () =>
                    {
                        // An empty or unreadable box gives NaN, which becomes null here.
                        double value = Numbers.Read(number);
                        if (double.IsNaN(value)) return null;
                        // INTEGER drops the fraction through the long cast, so 12.7 is sent as 12.
                        // Both branches give a boxed decimal.
                        return column.DisplayType == "INTEGER" ? (object)(decimal)(long)value : (decimal)value;
                    };
                    break;
                }
                default:
                {
                    // Only TEXT columns take several lines. The raw text is read back, so an
                    // untouched box gives an empty string.
                    var text = new TextBox { Header = label, AcceptsReturn = column.DisplayType == "TEXT" };
                    fields.Add(text);
                    readers[column.Name] = () => text.Text;
                    break;
                }
            }
        }
        if (!await Dialogs.FormAsync(XamlRoot, "Add " + DatatablesApi.Label(table.Name), fields.ToArray())) return false;
        var values = readers.ToDictionary(r => r.Key, r => r.Value());
        // Null and empty string both count as missing, but text made only of spaces does not. A
        // blank required text column gives "", so its label is listed.
        var missing = table.Columns.Where(c => !c.System && !c.Nullable
            && values.GetValueOrDefault(c.Name) is null or "").Select(c => DatatablesApi.Label(c.Name)).ToList();
        if (missing.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Entry Not Added", "Fill in: " + string.Join(", ", missing) + ".");
            return false;
        }
        // Failures from this call are not caught here.
        await DatatablesApi.AddEntryAsync(App.Api, table, entityId, values);
        return true;
    }
}
