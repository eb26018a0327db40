/*
 * Lists data tables as record cards and gives create, edit and delete actions only when the
 * session holds the matching permission; without it, null is passed for that action. The card
 * loader fills a shared `tables` list that the edit action searches by each card's Name field.
 * Edit and Create each build a form of controls and collect new columns in a local list through an
 * Add Column button. Once the dialog is accepted, they validate locally, then call the API. Each
 * returns true only after a successful save and false on cancel, validation failure or an
 * ApiException.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Data tables: lists the data tables and, where the session's
/// permissions allow, creates, edits and deletes them.</summary>
public sealed partial class DataTablesPage : Page
{
    /// <summary>
    /// The null-conditional makes this false when there is no session, since a null result never
    /// equals true.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    public DataTablesPage()
    {
        InitializeComponent();
        var list = new RecordList();
        // Captured by both the loader and the edit lambda, so edit lookups always search the
        // tables from the most recent reload.
        System.Collections.Generic.IReadOnlyList<Datatable> tables = System.Array.Empty<Datatable>();
        list.Configure(
            async () =>
            {
                // The null argument is passed through unchanged; its meaning belongs to
                // DatatablesApi.
                tables = await DatatablesApi.DatatablesAsync(App.Api, null);
                // Each table becomes one card: a label title, a "Multi-row" tag when set, and
                // Name, Record and Columns fields, with system columns left out. Record falls back
                // to the raw AppTable value when the lookup yields no label.
                return tables.Select((t, i) => new RecordCard(
                    DatatablesApi.Label(t.Name), t.MultiRow ? new[] { "Multi-row" } : System.Array.Empty<string>(),
                    new[]
                    {
                        System.Collections.Generic.KeyValuePair.Create("Name", t.Name),
                        System.Collections.Generic.KeyValuePair.Create("Record",
                            DatatablesApi.AppTables.FirstOrDefault(a => a.Id == t.AppTable).Label ?? t.AppTable),
                        System.Collections.Generic.KeyValuePair.Create("Columns",
                            string.Join(", ", t.Columns.Where(c => !c.System).Select(c =>
                                DatatablesApi.Label(c.Name))))
                    }, i, "")).ToList();
            },
            "No data tables yet.",
            Can("CREATE_DATATABLE") ? "Create Data Table" : null, Create,
            Can("UPDATE_DATATABLE") ? card => Edit(tables.First(t =>
                t.Name == card.Fields.First(f => f.Key == "Name").Value)) : null,
            Can("DELETE_DATATABLE") ? (async card =>
            {
                // The raw name is read from the card's Name field because the card title is the
                // display label.
                var name = card.Fields.First(f => f.Key == "Name").Value;
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Data Table",
                    "Delete " + card.Title + " and every entry in it? This cannot be undone."))
                    return false;
                // Reaching this line means the user confirmed; exceptions from the delete are not
                // caught here.
                await DatatablesApi.DeleteDatatableAsync(App.Api, name);
                return true;
            }) : null, "Edit", "Delete");

        // Two rows: the title sizes to its content, and the list takes all remaining height.
        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(new TextBlock
        {
            Text = "Data Tables",
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"]
        });
        Grid.SetRow(list, 1);
        root.Children.Add(list);
        Content = root;

        // Reloads every time the page raises Loaded, not only on first construction.
        Loaded += async (_, _) => await list.ReloadAsync();
    }

    // ===== edit =====

    /// <summary>Edits a data table: existing columns can be renamed, made
    /// mandatory or dropped, new columns added, and the record type and
    /// customer type changed.</summary>
    private async Task<bool> Edit(Datatable table)
    {
        var appBox = new ComboBox { Header = "Record Type" };
        appBox.ItemsSource = DatatablesApi.AppTables.Select(a => a.Label).ToList();
        // FindIndex returns -1 for an unknown AppTable, so Math.Max selects the first record type
        // instead, e.g. -1 becomes 0.
        appBox.SelectedIndex = Math.Max(0,
            DatatablesApi.AppTables.ToList().FindIndex(a => a.Id == table.AppTable));

        var subType = new ComboBox { Header = "Customer Type" };
        subType.ItemsSource = new[] { "Person", "Entity" };
        // The match ignores case, and any value other than "Entity" maps to Person (index 0).
        subType.SelectedIndex = table.EntitySubType.Equals("Entity",
            System.StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // Customer type applies only to the first record type, so visibility follows appBox both
        // now and on each selection change.
        subType.Visibility = appBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        appBox.SelectionChanged += (_, _) => subType.Visibility =
            appBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Pairs each existing column with its controls so their values can be read after the
        // dialog closes.
        var rows = new System.Collections.Generic.List<
            (DatatableColumn Column, TextBox Name, CheckBox Mandatory, CheckBox Drop)>();
        var controls = new System.Collections.Generic.List<FrameworkElement>
        {
            appBox, subType, new TextBlock
            {
                Text = "Columns",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyStrongTextBlockStyle"]
            }
        };
        // System columns get no row, so they cannot be renamed, made mandatory or dropped here.
        foreach (var c in table.Columns.Where(c => !c.System))
        {
            var name = new TextBox
            {
                Header = DatatablesApi.Label(c.Name) + " (" + c.DisplayType + ")",
                Text = c.Name, Width = 260
            };
            // Starts checked when the column is not nullable, so an unchanged form reports the
            // current state.
            var mandatory = new CheckBox { Content = "Mandatory", IsChecked = !c.Nullable, VerticalAlignment = VerticalAlignment.Bottom };
            var drop = new CheckBox { Content = "Drop", VerticalAlignment = VerticalAlignment.Bottom };
            // The automation id includes the column name, which gives each row a distinct id.
            AutomationProperties.SetAutomationId(name, "DtEdit_" + c.Name);
            rows.Add((c, name, mandatory, drop));
            controls.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 12,
                Children = { name, mandatory, drop }
            });
        }

        // Added columns are listed in the summary below the column builder.
        var added = new System.Collections.Generic.List<NewColumn>();
        // This text is replaced with the full list on the first successful add.
        var summary = new TextBlock { Text = "No new columns.", Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
        var colName = new TextBox { Header = "New Column Name" };
        AutomationProperties.SetAutomationId(colName, "DtEditNewColumn");
        var colType = new ComboBox { Header = "Column Type" };
        colType.ItemsSource = DatatablesApi.ColumnTypes;
        colType.SelectedIndex = 0;
        var colLength = new NumberBox { Header = "Length (text)", Value = 50, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var colCode = new TextBox { Header = "Code (dropdown)", PlaceholderText = "e.g. GENDER" };
        var colMandatory = new CheckBox { Content = "Mandatory" };
        var add = new Button { Content = "Add Column" };
        AutomationProperties.SetAutomationId(add, "DtEditAddColumn");
        // Blank names are ignored. A NaN length becomes null, and a blank or whitespace-only code
        // becomes null. The name is stored untrimmed. Only the name box is cleared afterwards, so
        // type, length, code and mandatory carry over to the next column.
        add.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(colName.Text)) return;
            added.Add(new NewColumn(colName.Text, (string)colType.SelectedItem,
                double.IsNaN(Numbers.Read(colLength)) ? null : (int)Numbers.Read(colLength),
                colMandatory.IsChecked == true,
                colCode.Text.Trim().Length > 0 ? colCode.Text.Trim() : null));
            // Rebuilt from the whole list each time, e.g. "Age (Number), Notes (Text)".
            summary.Text = string.Join(", ", added.Select(c => c.Name + " (" + c.Type + ")"));
            colName.Text = "";
        };
        controls.AddRange(new FrameworkElement[] { colName, colType, colLength, colCode, colMandatory, add, summary });

        // Cancelling returns false before anything is validated or sent.
        if (!await Dialogs.FormAsync(XamlRoot, "Edit Data Table: " +
            DatatablesApi.Label(table.Name), controls.ToArray())) return false;

        // A change is built for every listed column, whether or not the user touched it.
        var changes = rows.Select(r => new ColumnChange(r.Column,
            r.Name.Text, r.Mandatory.IsChecked == true, r.Drop.IsChecked == true)).ToList();
        // All problems are shown together, joined by spaces, and nothing is sent.
        var problems = DatatablesApi.ValidateUpdate(changes, added);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Data Table Not Saved", string.Join(" ", problems));
            return false;
        }

        // A second confirmation appears only when at least one Drop box is checked, and it names
        // each dropped column by label.
        if (changes.Any(c => c.Drop) && !await Dialogs.ConfirmAsync(XamlRoot, "Drop Columns",
            "Drop " + string.Join(", ", changes.Where(c => c.Drop).Select(c =>
                DatatablesApi.Label(c.Column.Name))) + " and every value in them? This cannot be undone."))
            return false;

        try
        {
            // The selected customer type is sent even when its box is hidden for the chosen record
            // type.
            await DatatablesApi.UpdateDatatableAsync(App.Api, table.Name,
                DatatablesApi.AppTables[appBox.SelectedIndex].Id,
                (string)subType.SelectedItem, changes, added);
        }
        catch (ApiException ex)
        {
            await Dialogs.DoneAsync(XamlRoot, "Data Table Not Saved", ex.Message);
            return false;
        }
        await Dialogs.DoneAsync(XamlRoot, "Data Table Updated",
            DatatablesApi.Label(table.Name) + " was saved.");
        // True reaches the caller only after the API call and the confirmation dialog have both
        // completed.
        return true;
    }

    // ===== create =====

    private async Task<bool> Create()
    {
        // The name is validated and sent as typed; it is trimmed only in the success message.
        var name = new TextBox { Header = "Data Table Name" };
        AutomationProperties.SetAutomationId(name, "DtName");

        var app = new ComboBox { Header = "Record Type" };
        app.ItemsSource = DatatablesApi.AppTables.Select(a => a.Label).ToList();
        // Index 0 is preselected, and Visibility is never set to Collapsed first, so the customer
        // type box starts visible to match.
        app.SelectedIndex = 0;
        var multi = new CheckBox { Content = "Multi-row (more than one entry per record)" };

        // the customer type shows only for the first record type
        var subType = new ComboBox { Header = "Customer Type" };
        subType.ItemsSource = new[] { "Person", "Entity" };
        subType.SelectedIndex = 0;
        app.SelectionChanged += (_, _) => subType.Visibility =
            app.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;

        // the column builder; added columns are listed in the summary
        var columns = new System.Collections.Generic.List<NewColumn>();
        var summary = new TextBlock { Text = "No columns yet.", Opacity = 0.8, TextWrapping = TextWrapping.Wrap };
        var colName = new TextBox { Header = "Column Name" };
        AutomationProperties.SetAutomationId(colName, "DtColumn");
        var colType = new ComboBox { Header = "Column Type" };
        colType.ItemsSource = DatatablesApi.ColumnTypes;
        colType.SelectedIndex = 0;
        var colLength = new NumberBox { Header = "Length (text)", Value = 50, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var colCode = new TextBox { Header = "Code (dropdown)", PlaceholderText = "e.g. GENDER" };
        var colMandatory = new CheckBox { Content = "Mandatory" };
        var add = new Button { Content = "Add Column" };
        AutomationProperties.SetAutomationId(add, "DtAddColumn");
        // Same rules as the edit builder. The (int?) cast gives the conditional a nullable type,
        // so the null branch compiles.
        add.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(colName.Text)) return;
            columns.Add(new NewColumn(colName.Text, (string)colType.SelectedItem,
                double.IsNaN(Numbers.Read(colLength)) ? (int?)null : (int)Numbers.Read(colLength),
                colMandatory.IsChecked == true,
                colCode.Text.Trim().Length > 0 ? colCode.Text.Trim() : null));
            summary.Text = string.Join(", ", columns.Select(c => c.Name + " (" + c.Type + ")"));
            colName.Text = "";
        };

        // Controls are passed in display order. Cancelling returns false with nothing created.
        if (!await Dialogs.FormAsync(XamlRoot, "Create Data Table",
            name, app, subType, multi, colName, colType, colLength, colCode, colMandatory, add, summary))
            return false;

        // Validation sees the column list exactly as collected, including untrimmed names.
        var problems = DatatablesApi.ValidateTable(name.Text, columns);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Data Table Not Created", string.Join(" ", problems));
            return false;
        }
        try
        {
            // Multi-row is set only here at creation; Edit offers no control for it.
            await DatatablesApi.CreateDatatableAsync(App.Api, name.Text,
                DatatablesApi.AppTables[app.SelectedIndex].Id,
                multi.IsChecked == true, columns, (string)subType.SelectedItem);
        }
        catch (ApiException ex)
        {
            // The API's message is shown as the dialog text, and false is returned.
            await Dialogs.DoneAsync(XamlRoot, "Data Table Not Created", ex.Message);
            return false;
        }
        await Dialogs.DoneAsync(XamlRoot, "Data Table Created", name.Text.Trim() + " was created.");
        return true;
    }
}
