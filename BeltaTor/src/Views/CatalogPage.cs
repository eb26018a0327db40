/*
 * On navigation the page takes the CatalogSpec it was handed, looks up that catalogue's
 * CatalogActions entry, builds its layout in code and then loads the rows. Build lays out three
 * grid rows: the title with an optional create button, a status area holding the progress bar and
 * the error bar, and the list. Load turns each record into a RowGrid tagged with its id, which
 * OnOpen and the row buttons act on; a successful delete reloads through Load. API, network and
 * timeout failures show in the error bar instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// One catalogue as a table: the spec's columns over the rows <see cref="ProductCatalog.CatalogAsync"/>
/// reads, and what the catalogue's <see cref="CatalogActions"/> entry allows - create, and per row
/// open, edit, delete and its second page - each behind the permission the entry names.
/// </summary>
public sealed partial class CatalogPage : Page
{
    private readonly ListView rows = new() { IsItemClickEnabled = true, SelectionMode = ListViewSelectionMode.None };
    private readonly ProgressBar busy = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = false };
    /// <summary>
    /// Holds the loan products spec only until OnNavigatedTo replaces it with the navigation
    /// parameter.
    /// </summary>
    private CatalogSpec spec = ProductCatalog.LoanProducts;
    /// <summary>
    /// Null when the catalogue has no CatalogActions entry; then no create button, no row buttons
    /// and no form opening appear.
    /// </summary>
    private CatalogActions? actions;

    public CatalogPage()
    {
        InitializeComponent();
    }

    private static bool Can(string permission) => CatalogActions.Can(permission);

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The parameter must be a CatalogSpec; any other value throws an InvalidCastException
        // here.
        spec = (CatalogSpec)e.Parameter;
        actions = CatalogActions.For(spec);
        // Build runs first so the busy bar, error bar and list are on screen before Load changes
        // them.
        Build();
        await Load();
    }

    private void Build()
    {
        var root = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            root.RowDefinitions.Add(new RowDefinition { Height = height });

        var header = new Grid();
        header.Children.Add(new TextBlock { Text = spec.Title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        // Create appears only with an actions entry and its create permission; the form gets the
        // parameter built from null instead of a record id.
        if (actions is { } a && Can(a.CreatePermission))
        {
            var create = new Button { Content = "Create " + a.Entity, Style = (Style)Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Right };
            AutomationProperties.SetAutomationId(create, "CatalogCreate");
            create.Click += (_, _) => Frame.Navigate(a.Form, a.Parameter(null));
            header.Children.Add(create);
        }
        root.Children.Add(header);

        var status = new StackPanel { Spacing = 8 };
        status.Children.Add(busy);
        status.Children.Add(problem);
        Grid.SetRow(status, 1);
        root.Children.Add(status);

        // The header goes through the same RowGrid as the records, with no buttons, so its column
        // widths match theirs.
        rows.Header = RowGrid(spec.Columns.Select(c => c.Label).ToList(), header: true, null);
        // Items are stretched so each row's star columns fill the list's width instead of
        // shrinking to fit their text.
        var stretch = new Style(typeof(ListViewItem));
        stretch.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        rows.ItemContainerStyle = stretch;
        AutomationProperties.SetAutomationId(rows, "CatalogRows");
        rows.ItemClick += OnOpen;
        Grid.SetRow(rows, 2);
        root.Children.Add(rows);
        Content = root;
    }

    private async Task Load()
    {
        // Closing the error bar first keeps a message from an earlier failed load or delete from
        // lingering after a retry.
        problem.IsOpen = false;
        busy.Visibility = Visibility.Visible;
        try
        {
            var list = await ProductCatalog.CatalogAsync(App.Api, spec);
            // An empty catalogue shows the spec's Empty text as the only item; it has no Tag, so
            // OnOpen ignores a click on it.
            rows.ItemsSource = list.Count == 0
                ? new List<FrameworkElement> { new TextBlock { Text = spec.Empty, Margin = new Thickness(0, 24, 0, 0), HorizontalAlignment = HorizontalAlignment.Center } }
                : list.Select(r =>
                {
                    var row = RowGrid(r.Cells, header: false, RowActions(r.Id));
                    // OnOpen reads this id back when the row is clicked.
                    row.Tag = r.Id;
                    return (FrameworkElement)row;
                }).ToList();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
        finally
        {
            // Done in finally so the bar hides whether the load succeeded or failed.
            busy.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The cells in the spec's relative widths, amounts right-aligned, and a last column for the
    /// row's buttons (empty in the header, so the columns line up).
    /// </summary>
    private Grid RowGrid(IReadOnlyList<string> cells, bool header, FrameworkElement? buttons)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = header ? new Thickness(12, 0, 12, 8) : new Thickness(0) };
        // Only the spec's columns are laid out: extra cells are dropped and missing ones show as
        // empty, so a short row still lines up.
        for (var i = 0; i < spec.Columns.Count; i++)
        {
            var column = spec.Columns[i];
            // Widths are star weights, so columns weighted 2 and 1 share the space left as two
            // thirds and one third.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(column.Width, GridUnitType.Star) });
            var text = new TextBlock
            {
                Text = i < cells.Count ? cells[i] : "", TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = column.Kind is CellKind.Money or CellKind.Percent or CellKind.Number
                    ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        // Every row, header included, gets this column: 240 wide when any row could carry a button
        // and 0 otherwise, so all columns line up.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(HasRowActions ? 240 : 0) });
        if (buttons is not null)
        {
            // The buttons sit in the extra column at index Columns.Count, after the last cell.
            Grid.SetColumn(buttons, spec.Columns.Count);
            grid.Children.Add(buttons);
        }
        return grid;
    }

    /// <summary>Whether any row can carry a button: an edit, a delete, or the second page.</summary>
    private bool HasRowActions => actions is { } a
        && ((!a.OpensForm && Can(a.UpdatePermission)) || (a.Delete is not null && Can(a.DeletePermission)) || a.Extra is not null);

    /// <summary>
    /// Edit opens the catalogue's form on the record (a form that opens on its own view is reached
    /// by the row itself); Delete asks first, then reloads; the second page is handed the id.
    /// </summary>
    private FrameworkElement? RowActions(long id)
    {
        // No panel for an id of 0 or when no action applies, leaving the action column empty.
        if (actions is not { } a || id == 0 || !HasRowActions) return null;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (a.Extra is { } extra)
        {
            var open = new Button { Content = extra.Label };
            open.Click += (_, _) => Frame.Navigate(extra.Form, id);
            panel.Children.Add(open);
        }
        // Edit is left out when OpensForm is set, since clicking the row already opens the form.
        if (!a.OpensForm && Can(a.UpdatePermission))
        {
            var edit = new Button { Content = "Edit" };
            AutomationProperties.SetAutomationId(edit, "CatalogEdit");
            edit.Click += (_, _) => Frame.Navigate(a.Form, a.Parameter(id));
            panel.Children.Add(edit);
        }
        if (a.Delete is { } delete && Can(a.DeletePermission))
        {
            var danger = new SolidColorBrush(Windows.UI.Color.FromArgb(0xff, 0xb4, 0x23, 0x18));
            var remove = new Button { Content = "Delete", Foreground = danger, BorderBrush = danger };
            AutomationProperties.SetAutomationId(remove, "CatalogDelete");
            remove.Click += async (_, _) =>
            {
                // Declining the dialog returns without deleting anything.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete " + a.Entity, $"Delete this {a.Entity.ToLowerInvariant()}? This cannot be undone.")) return;
                try
                {
                    await delete(id);
                    // The whole list is reloaded so the deleted row disappears; a failure of
                    // either the delete or the reload shows in the error bar.
                    await Load();
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    Show(ex);
                }
            };
            panel.Children.Add(remove);
        }
        return panel;
    }

    /// <summary>
    /// A catalogue whose form has a view of its own opens the row there; otherwise a spec with a
    /// detail path opens the record's page. A row without an id opens nothing.
    /// </summary>
    private void OnOpen(object sender, ItemClickEventArgs e)
    {
        // Skips the empty-catalogue text and rows whose id is 0.
        if (e.ClickedItem is not FrameworkElement { Tag: long id } || id == 0) return;
        if (actions is { OpensForm: true } a)
            Frame.Navigate(a.Form, a.Parameter(id));
        else if (spec.Detail is not null)
            Frame.Navigate(typeof(CatalogViewPage), new CatalogRef(spec, id));
    }

    private void Show(Exception ex)
    {
        // An ApiException's own message is shown; network failures and timeouts get a general
        // connection message.
        problem.Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.";
        problem.IsOpen = true;
    }
}
