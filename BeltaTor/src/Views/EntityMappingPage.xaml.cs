/*
 * Builds the entity-mapping page in code. The user picks a mapping type, narrows each side to one
 * entity or "All", and presses Submit to list the matching mappings. OnNavigatedTo creates the
 * controls and loads the types, and TypeChanged fills both side boxes for the chosen type. Show
 * fetches into the shared mappings field and reloads the list, whose loader only projects that
 * field into cards. Edit and Delete find their mapping in the same field and call Show afterwards
 * to refresh. API, HTTP and cancellation errors from loading and listing appear in the problem
 * bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Entity mapping. The type decides which entities are mapped together; the table
/// lists the existing ones for the chosen pair.</summary>
public sealed partial class EntityMappingPage : Page
{
    /// <summary>
    /// First entry in both side boxes; its Id 0 is sent to the query just as an empty selection is.
    /// </summary>
    private static readonly Option All = new(0, "All");

    private readonly ComboBox type = new() { Header = "Mapping Between Entities", DisplayMemberPath = "Label", Width = 320 };
    private readonly ComboBox from = new() { DisplayMemberPath = "Name", Width = 280 };
    private readonly ComboBox to = new() { DisplayMemberPath = "Name", Width = 280 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly RecordList list = new();
    /// <summary>
    /// Side options for the current type without "All", kept so the add/edit dialog offers only
    /// real entities.
    /// </summary>
    private IReadOnlyList<Option> fromOptions = Array.Empty<Option>();
    private IReadOnlyList<Option> toOptions = Array.Empty<Option>();
    /// <summary>
    /// What the list renders; replaced only by Show, so cards and the Edit/Delete lookups always
    /// come from the same fetch.
    /// </summary>
    private IReadOnlyList<EntityMapping> mappings = Array.Empty<EntityMapping>();

    public EntityMappingPage() => InitializeComponent();
    /// <summary>
    /// No session means no permission.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    private MappingType? Type => type.SelectedItem as MappingType;

    /// <summary>
    /// Permissions are read once here: a missing permission passes null, which leaves that action
    /// off the list.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(type, "MappingType");
        AutomationProperties.SetAutomationId(from, "MappingFrom");
        AutomationProperties.SetAutomationId(to, "MappingTo");
        AutomationProperties.SetAutomationId(list, "MappingList");

        var show = new Button { Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"], VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(show, "MappingShow");
        show.Click += async (_, _) => await Show();

        // The loader makes no request; it maps the cached field, so Show must assign mappings
        // before calling ReloadAsync. Empty date rows are dropped, so a mapping with no end date
        // shows only its start date.
        list.Configure(
            () => Task.FromResult<IReadOnlyList<RecordCard>>(mappings.Select(m => new RecordCard(
                m.FromEntity + " → " + m.ToEntity, Array.Empty<string>(),
                new[]
                {
                    KeyValuePair.Create("Start Date", Day(m.StartDate)),
                    KeyValuePair.Create("End Date", Day(m.EndDate)),
                }.Where(x => x.Value.Length > 0).ToList(),
                m.MapId, "")).ToList()),
            "No mappings for this choice.", Can("CREATE_ENTITYMAPPING") ? "Add" : null,
            () => Edit(null),
            Can("UPDATE_ENTITYMAPPING") ? (card => Edit(mappings.First(m => m.MapId == card.Id))) : null,
            Can("DELETE_ENTITYMAPPING") ? (Func<RecordCard, Task<bool>>)Delete : null,
            "Edit", "Delete");
        // Stays hidden until the first Submit, since there is nothing to show before a type is
        // queried.
        list.Visibility = Visibility.Collapsed;
        type.SelectionChanged += async (_, _) => await TypeChanged();

        Content = new ScrollViewer { Content = new StackPanel
        {
            Spacing = 14, Padding = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "Entity to Entity Mapping", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                problem, type,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { from, to, show } },
                list,
            },
        } };

        // If loading fails the type box stays empty, so TypeChanged and Show never find a type.
        try { type.ItemsSource = await EntityMappingsApi.MappingTypesAsync(App.Api); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    /// <summary>
    /// Day without a leading zero, abbreviated month name, four-digit year; a missing date becomes
    /// "".
    /// </summary>
    private static string Day(DateTime? d) => d?.ToString("d MMM yyyy") ?? "";

    private async Task TypeChanged()
    {
        var t = Type;
        if (t is null)
            return;

        from.Header = t.FromLabel;
        to.Header = t.ToLabel;
        // The shown cards belong to the previous type, so the list is hidden until the next
        // Submit.
        list.Visibility = Visibility.Collapsed;
        try
        {
            fromOptions = await EntityMappingsApi.MappingSideAsync(App.Api, t.FromPath);
            toOptions = await EntityMappingsApi.MappingSideAsync(App.Api, t.ToPath);
            from.ItemsSource = new[] { All }.Concat(fromOptions).ToList();
            to.ItemsSource = new[] { All }.Concat(toOptions).ToList();
            // Resets both filters to "All" for the new type.
            from.SelectedIndex = to.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    private async Task Show()
    {
        var t = Type;
        if (t is null)
            return;
        try
        {
            // Unselected sides fall back to 0, the same Id as "All".
            mappings = await EntityMappingsApi.EntityMappingsAsync(App.Api, t.Id,
                (from.SelectedItem as Option)?.Id ?? 0, (to.SelectedItem as Option)?.Id ?? 0);
            // Made visible before reloading so the list shows the new cards or its empty message.
            list.Visibility = Visibility.Visible;
            await list.ReloadAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    private async Task<bool> Edit(EntityMapping? m)
    {
        // Reachable only from a visible list, and the list becomes visible only after Show found a
        // type.
        var t = Type!;
        // Editing preselects the mapping's own entity; adding preselects the filter's current
        // choice, matched by Id.
        var fromBox = new ComboBox { Header = t.FromLabel, ItemsSource = fromOptions, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = fromOptions.FirstOrDefault(o => o.Id == (m?.FromId ?? (from.SelectedItem as Option)?.Id)) };
        var toBox = new ComboBox { Header = t.ToLabel, ItemsSource = toOptions, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedItem = toOptions.FirstOrDefault(o => o.Id == (m?.ToId ?? (to.SelectedItem as Option)?.Id)) };
        var start = new CalendarDatePicker { Header = "Start Date", Date = m?.StartDate, HorizontalAlignment = HorizontalAlignment.Stretch };
        var end = new CalendarDatePicker { Header = "End Date", Date = m?.EndDate, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(fromBox, "MappingFormFrom");
        AutomationProperties.SetAutomationId(toBox, "MappingFormTo");

        if (!await Dialogs.FormAsync(XamlRoot, m is null ? "Add Entity to Entity Mapping" : "Edit Entity to Entity Mapping", fromBox, toBox, start, end))
            return false;

        long? fromId = (fromBox.SelectedItem as Option)?.Id, toId = (toBox.SelectedItem as Option)?.Id;
        // Only the date part of each picker value is passed on, so time and offset are dropped.
        var problems = EntityMappingsApi.Validate(fromId, toId, start.Date?.Date, end.Date?.Date, t.FromLabel, t.ToLabel);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", problems));
            return false;
        }

        // The casts expect both boxes to hold a selection once validation reported no problems.
        var names = ((Option)fromBox.SelectedItem).Name + " → " + ((Option)toBox.SelectedItem).Name;
        if (m is null)
            await EntityMappingsApi.CreateEntityMappingAsync(App.Api, t.Id, fromId!.Value, toId!.Value, start.Date?.Date, end.Date?.Date);
        else
            await EntityMappingsApi.UpdateEntityMappingAsync(App.Api, m.MapId, fromId!.Value, toId!.Value, start.Date?.Date, end.Date?.Date);

        await Dialogs.DoneAsync(XamlRoot, m is null ? "Mapping Added" : "Mapping Updated", names + " was saved.");
        // Refetches so the list reflects the save; false is returned either way.
        await Show();
        return false;
    }

    private async Task<bool> Delete(RecordCard card)
    {
        // Cards are built from mappings, so the card's Id has a match here.
        var m = mappings.First(x => x.MapId == card.Id);
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Mapping", $"Delete the mapping {m.FromEntity} → {m.ToEntity}?"))
            return false;
        await EntityMappingsApi.DeleteEntityMappingAsync(App.Api, m.MapId);
        await Dialogs.DoneAsync(XamlRoot, "Mapping Deleted", m.FromEntity + " → " + m.ToEntity + " was deleted.");
        // Refetch after deletion so the removed card disappears.
        await Show();
        return false;
    }
}
