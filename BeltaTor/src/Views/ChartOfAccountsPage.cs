/*
 * Builds the chart-of-accounts page entirely in code: a title, a create button shown only with
 * permission, an error bar, a search box with a match count, a column header and a clickable
 * account list. On load it fetches the accounts once into a field, and each edit of the search box
 * re-filters that cached list without another request. Each list item is a grid whose Tag holds
 * the account id, which the click handler reads to open that account. Header and data rows share
 * one column table, so their columns line up.
 */
namespace BeltaTor.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

public sealed partial class ChartOfAccountsPage : Page
{
    private readonly TextBox find = new()
    {
        Header = "Find an Account",
        Width = 320,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    private readonly ListView rows = new() { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly TextBlock count = new() { Opacity = 0.7 };
    private IReadOnlyList<GlAccount> accounts = [];

    public ChartOfAccountsPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(rows, "ChartRows");
        AutomationProperties.SetAutomationId(count, "ChartCount");

        find.TextChanged += (_, _) => Show();
        rows.ItemClick += (_, itemEventArgs) =>
        {
            // Clicked items are the Grid rows made by Row, so the match depends on Tag holding a
            // boxed long id.
            if (itemEventArgs.ClickedItem is FrameworkElement { Tag: long Id })
            {
                Frame.Navigate(typeof(GlAccountPage), Id);
            }
        };

        Grid layout = new() { Padding = new(24), RowSpacing = 12 };

        // Rows are the title, filter panel, column header, a fourth auto row that nothing here is
        // placed in, and the list, which fills the remaining height.
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
        {
            layout.RowDefinitions.Add(new RowDefinition { Height = height });
        }

        layout.Children.Add(new TextBlock { Text = "Chart of Accounts", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });

        // A null session gives null, which `== true` turns into false, so the button is hidden
        // both without a session and without the permission.
        if (App.Api.Session?.Can("CREATE_GLACCOUNT") == true)
        {
            Button create = new()
            {
                Content = "Create GL Account",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetAutomationId(create, "CreateGl");
            create.Click += (_, _) => Frame.Navigate(typeof(GlAccountFormPage), new GlFormRef());
            layout.Children.Add(create);
        }

        StackPanel filter = new() { Spacing = 12, Children = { problem, find, count } };
        Grid.SetRow(filter, 1);
        layout.Children.Add(filter);

        // The header uses the same Row helper so its star widths match the data rows, and its Tag
        // is the default id 0.
        Grid header = Row([.. Columns.Select(c => c.Heading)], header: true);
        header.Padding = new(12, 0, 12, 0);
        Grid.SetRow(header, 2);
        layout.Children.Add(header);

        Grid.SetRow(rows, 4);
        layout.Children.Add(rows);
        Content = layout;

        Loaded += async (_, _) =>
        {
            // The previous error is hidden first because Loaded can run again each time the page
            // is shown.
            problem.IsOpen = false;
            try
            {
                accounts = await AccountingApi.ChartOfAccountsAsync(App.Api);
                Show();
            }
            catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException)
            {
                // API errors show the server's message, while network failures and timeouts get
                // fixed text; any other exception is not caught here.
                problem.Message = exception is ApiException problemException
                    ? problemException.Message
                    : "Landedex could not be reached. Check your connection and try again.";
                problem.IsOpen = true;
            }
        };
    }

    private void Show()
    {
        var filter = find.Text.Trim();
        // Names match anywhere, ignoring case, but codes match only as a case-sensitive prefix, so
        // the filter "10" matches code "1000" but not "2100".
        var matches = accounts
            .Where(a => filter.Length == 0 || a.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) || a.Code.StartsWith(filter, StringComparison.Ordinal))
            .ToList();

        count.Text = $"{matches.Count} accounts";
        // Unfiltered rows show Decorated and filtered rows show Name, and only accounts whose
        // Usage is "Header" get a bold first cell.
        rows.ItemsSource = matches
            .Select(a => Row(
            [
                filter.Length == 0 ? a.Decorated : a.Name,
                a.Code,
                a.Type,
                a.Usage,
                a.ManualEntries ? "Allowed" : "Not Allowed",
                a.Disabled ? "Disabled" : "Enabled",
            ], header: false, bold: a.Usage == "Header", id: a.Id))
            .ToList();
    }

    /// <summary>
    /// Widths are star weights out of 8, so Account takes 3/8 of the row and each other column 1/8.
    /// </summary>
    private static readonly (string Heading, double Width)[] Columns =
    [
        ("Account", 3),
        ("GL Code", 1),
        ("Type", 1),
        ("Usage", 1),
        ("Manual Entries", 1),
        ("Status", 1),
    ];

    /// <summary>
    /// The cells list must have no more items than Columns, or Columns[index] throws.
    /// </summary>
    private static Grid Row(IReadOnlyList<string> cells, bool header, bool bold = false, long id = 0)
    {
        Grid row = new() { ColumnSpacing = 12, Padding = new(0, 6, 0, 6), Tag = id };

        for (var index = 0; index < cells.Count; index++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(Columns[index].Width, GridUnitType.Star) });
            TextBlock cell = new()
            {
                Text = cells[index],
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = header || (bold && index == 0) ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Opacity = header ? 0.8 : 1,
            };
            Grid.SetColumn(cell, index);
            row.Children.Add(cell);
        }

        return row;
    }
}
