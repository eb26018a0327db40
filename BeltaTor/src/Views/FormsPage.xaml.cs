/*
 * Shows form templates as a filterable text table whose controls are all built in code.
 * OnNavigatedTo lays out the title, error bar, filter box, count, header row and list, then
 * fetches the templates once into a cached list. Show rebuilds every row from that list on each
 * filter keystroke. Clicking a row opens the template page for that row's id. Row builds header
 * and data rows with the same star-weighted columns so they line up.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed record FormTemplateRef(long Id, bool Edit = false);

public sealed partial class FormsPage : Page
{
  /// <summary>
  /// Row looks up these weights by cell position, so a cell list must follow this order and have at
  /// most five entries.
  /// </summary>
  static readonly (string Head, double Weight)[] Columns =
    { ("Form", 3.0), ("Category", 1.6), ("Used For", 1.4), ("Wording", 1.3), ("Status", 1.0) };

  readonly TextBox find = new TextBox { Header = "Filter", Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
  readonly ListView rows = new ListView { SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true };
  readonly InfoBar problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
  readonly TextBlock count = new TextBlock { Opacity = 0.7 };
  /// <summary>
  /// Stays empty until the fetch succeeds, so typing before then, or after a failure, shows "No
  /// forms found.".
  /// </summary>
  IReadOnlyList<FormTemplate> all = Array.Empty<FormTemplate>();

  public FormsPage()
  {
    InitializeComponent();
    AutomationProperties.SetAutomationId(rows, "FormsRows");
    AutomationProperties.SetAutomationId(count, "FormsCount");
    AutomationProperties.SetAutomationId(find, "FormsFilter");
    find.TextChanged += (_, _) => Show();
    // Show stores each template's id in its row's Tag, and this reads it back; a click on any
    // other item does nothing.
    rows.ItemClick += (_, e) => { if (e.ClickedItem is FrameworkElement { Tag: long id }) Frame.Navigate(typeof(FormTemplatePage), new FormTemplateRef(id)); };
  }

  protected override async void OnNavigatedTo(NavigationEventArgs e)
  {
    var panel = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
    foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
      panel.RowDefinitions.Add(new RowDefinition { Height = height });
    panel.Children.Add(new TextBlock { Text = "Forms and Policies", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });

    var stack = new StackPanel { Spacing = 12, Children = { problem, find, count } };
    Grid.SetRow(stack, 1);
    panel.Children.Add(stack);

    var header = Row(Columns.Select(c => c.Head).ToList(), header: true);
    header.Padding = new Thickness(12, 0, 12, 0);
    Grid.SetRow(header, 2);
    panel.Children.Add(header);

    Grid.SetRow(rows, 3);
    panel.Children.Add(rows);
    Content = panel;

    // Only API, HTTP and cancellation failures go to the info bar; any other exception is not
    // caught here.
    try { all = await FormTemplatesApi.FormTemplatesAsync(App.Api); Show(); }
    catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, exception); }
  }

  void Show()
  {
    // Empty text keeps every template; otherwise a template stays if any of its five columns
    // contains the text, ignoring case, so "pol" keeps a row whose Category is "Policy".
    var text = find.Text.Trim();
    var shown = all
      .Select(f => (f.Id, (IReadOnlyList<string>)new[] { f.Name, f.Category, f.UsedFor, f.Wording, f.Status }))
      .Where(r => text.Length == 0 || r.Item2.Any(c => c.Contains(text, StringComparison.OrdinalIgnoreCase)))
      .ToList();
    // One match gives "1 form", three give "3 forms".
    count.Text = shown.Count == 0 ? "No forms found." : $"{shown.Count} {(shown.Count == 1 ? "form" : "forms")}";
    rows.ItemsSource = shown.Select(r => { var row = Row(r.Item2, false); row.Tag = r.Id; return row; }).ToList();
  }

  // Columns grow to share the width; cells are plain text, so long values truncate instead of overflowing.
  static Grid Row(IReadOnlyList<string> cells, bool header)
  {
    var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 6, 0, 6) };
    for (var c = 0; c < cells.Count; c++)
    {
      // The weights add up to 8.3, so the Form column gets 3/8.3 of the width left after spacing.
      grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Columns[c].Weight, GridUnitType.Star) });
      var text = new TextBlock { Text = cells[c], TextTrimming = TextTrimming.CharacterEllipsis, Opacity = header ? 0.8 : 1,
        FontWeight = header || c == 0 ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal };
      Grid.SetColumn(text, c);
      grid.Children.Add(text);
    }
    return grid;
  }
}
