/*
 * Builds the page when it is navigated to, using the ToggleSpec parameter to lay out a title,
 * error bar, optional role picker, find box, save button and grouped checkboxes. Load fetches
 * ToggleItems through the spec and rebuilds one titled panel per group, recording each checkbox
 * under its item key in boxes. Filter then hides the boxes and whole groups that don't match the
 * find text. Save compares the checkbox states with the loaded items, asks for confirmation,
 * writes through the spec and reloads. API, HTTP and cancellation failures appear in the InfoBar
 * instead of propagating.
 */
using Landedex.Core;
using BeltaTor.Controls;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>
/// One page drives every switchboard (key=value). The ToggleSpec passed on navigation says
/// what to load and how to save, so a new switchboard is a new ToggleSpec, not a new page.
/// </summary>
public sealed partial class TogglesPage : Page
{
    private readonly TextBox find = new() { Header = "Find", Width = 320 };
    private readonly ComboBox scope = new()
    {
        Header = "Role", Width = 320, DisplayMemberPath = nameof(Option.Name), Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel groups = new() { Spacing = 10 };
    private readonly InfoBar problem =
        new() { Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Keyed by item key. If loaded items repeat a key, only the last checkbox for it is kept, so
    /// Save sees one state per key.
    /// </summary>
    private readonly Dictionary<string, CheckBox> boxes = [];
    private IReadOnlyList<ToggleItem> items = System.Array.Empty<ToggleItem>();
    private ToggleSpec spec = TogglesApi.ExternalEvents;
    /// <summary>
    /// Role from the last successful load. It stays null for unscoped specs, and Save writes to it
    /// rather than to the current selection.
    /// </summary>
    private Option? loadedFor;

    public TogglesPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(find, "ToggleFind");
        AutomationProperties.SetAutomationId(scope, "ToggleScope");
        find.TextChanged += (_, _) => Filter();
        // Every role pick reloads the boxes. Load returns early while no role is selected.
        scope.SelectionChanged += async (_, _) => await Load();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        spec = (ToggleSpec)e.Parameter;
        var save = FormLayout.Submit();
        save.Content = "Save";
        // Saving is disabled when there is no session or the session lacks spec.Permission, though
        // the click handler is still attached.
        save.IsEnabled = App.Api.Session?.Can(spec.Permission) ?? false;
        save.Click += async (_, _) => await Save();
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Thickness(24),
                Children =
                {
                    new TextBlock { Text = spec.Title, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"] },
                    problem,
                    new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 12, Children = { scope, find } },
                    save,
                    groups,
                },
            },
        };
        // For scoped specs, this only fills the role list. No switches appear until a role is
        // picked, which fires SelectionChanged and so Load.
        if (spec.Scoped)
        {
            scope.Visibility = Visibility.Visible;
            try
            {
                var roles = await ProductCatalog.CatalogAsync(App.Api, SystemForms.Roles);
                // Pairs each role's Id with its first cell, and the combo box displays the
                // option's Name.
                scope.ItemsSource = roles.Select(r => new Option(r.Id, r.Cells[0])).ToList();
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, ex);
            }
        }
        else
        {
            await Load();
        }
    }

    private async Task Load()
    {
        var option = spec.Scoped ? scope.SelectedItem as Option : null;
        var scopedId = option?.Id;
        // Returns without clearing anything, so boxes from an earlier load stay in place.
        if (spec.Scoped && scopedId is null)
        {
            return;
        }

        try
        {
            // If this throws, items, loadedFor and the existing boxes keep their previous values,
            // so the page still shows the last role's switches.
            items = await spec.Load(App.Api, scopedId);
            loadedFor = option;
            boxes.Clear();
            groups.Children.Clear();
            foreach (var group in items.GroupBy(i => i.Group).OrderBy(g => g.Key))
            {
                var wrap = new VariableSizedWrapGrid
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, ItemWidth = 300, ItemHeight = 36,
                };
                foreach (var item in group)
                {
                    // The box and its group panel both carry the group key as Tag, which Filter
                    // uses to match boxes to their panel.
                    var box = new CheckBox { Content = item.Label, IsChecked = item.On, Tag = group.Key };
                    boxes[item.Key] = box;
                    wrap.Children.Add(box);
                }

                groups.Children.Add(new StackPanel
                {
                    Tag = group.Key,
                    Children = { new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold }, wrap },
                });
            }

            Filter();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    private void Filter()
    {
        var text = find.Text.Trim();
        foreach (var (_, box) in boxes)
        {
            // Matches on either the label or the group name, ignoring case. For example, "mail"
            // shows a box labelled "Email alerts" and every box in a group called "Mail". Empty or
            // whitespace-only text shows all boxes.
            box.Visibility = text.Length == 0 || ((string)box.Content).Contains(text, StringComparison.OrdinalIgnoreCase)
                || ((string)box.Tag).Contains(text, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        foreach (var panel in groups.Children.OfType<StackPanel>())
        {
            // A group panel stays visible only if at least one of its boxes is visible.
            panel.Visibility = boxes.Values.Any(b => (string)b.Tag == (string)panel.Tag && b.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async Task Save()
    {
        // Unchecked and indeterminate boxes both count as off.
        var current = boxes.ToDictionary(b => b.Key, b => b.Value.IsChecked == true);
        // Compares the current states against the items from the last successful load, not against
        // what the server holds now.
        var changes = TogglesApi.Changes(items, current);
        if (changes.Count == 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Nothing Changed", "No switches were changed.");
            return;
        }

        if (!await Dialogs.ConfirmAsync(XamlRoot, $"Save {spec.Title}", $"Save {changes.Count} change(s)?"))
        {
            return;
        }

        try
        {
            // Changes are saved to the role the boxes were last successfully loaded for, which may
            // differ from the selected role if its reload failed.
            await spec.Save(App.Api, spec.Scoped ? loadedFor?.Id : null, changes);
            await Dialogs.DoneAsync(XamlRoot, "Saved", $"{changes.Count} change(s) saved.");
            // Reloading after a save refreshes items, so the next Save is compared against the
            // saved state instead of reporting the same changes again.
            await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }
}
