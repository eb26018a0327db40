/*
 * Lets the user create a hook, view one read-only, or edit one. OnNavigatedTo reads the HookRef
 * parameter, loads the templates and groupings, loads the hook when an Id is given, fills the
 * shared controls and calls Build. Build rebuilds the whole page from those long-lived controls.
 * ShowConfig fills the fields dictionary with one box per template field, and AddEvent and the
 * remove action change the chosen list that the events card list reads. Save validates the field
 * values and chosen events, asks for confirmation, sends them, and goes back.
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
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace BeltaTor.Views;

/// <summary>Create, view, or edit a hook.</summary>
public sealed partial class HookPage : Page
{
    /// <summary>
    /// These controls are fields rather than locals, so typed values and the selection survive each
    /// Build, which clears and re-adds them.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 14, Padding = new Thickness(24), MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly ComboBox template = new() { Header = "Hook Template", DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox displayName = new() { Header = "Display Name" };
    private readonly CheckBox active = new() { Content = "Active" };
    private readonly StackPanel config = new() { Spacing = 12 };
    private readonly RecordList events = new();
    /// <summary>
    /// Maps each template field name to its box; ShowConfig refills it and Save reads it.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    /// <summary>
    /// Holds the hook's events; each card's Id is its position here, which the remove action uses
    /// as a list index.
    /// </summary>
    private readonly List<HookEvent> chosen = new();
    private IReadOnlyList<HookGrouping> groupings = Array.Empty<HookGrouping>();
    /// <summary>
    /// Set first in OnNavigatedTo; Viewing and Build read it, so nothing may run before navigation.
    /// </summary>
    private HookRef target = null!;
    /// <summary>
    /// Stays null when creating; Build and Save test it to pick between create and update wording.
    /// </summary>
    private Hook? hook;

    public HookPage() => InitializeComponent();

    /// <summary>Whether the signed-in user holds the given permission; false while logged out.</summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    /// <summary>True when this page opened a hook just to view it.</summary>
    private bool Viewing => target.Id is not null && !target.Edit;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The navigation parameter must be a HookRef, or this cast throws.
        target = (HookRef)e.Parameter;
        AutomationProperties.SetAutomationId(displayName, "HookDisplayName");
        AutomationProperties.SetAutomationId(template, "HookTemplate");
        // Replaces the page's content with a scroll viewer over body, which Build fills.
        Content = new ScrollViewer { Content = body };
        try
        {
            var (templates, loadedGroupings) = await HooksApi.HookTemplateAsync(App.Api);
            groupings = loadedGroupings;
            template.ItemsSource = templates;
            // A hook is fetched only for an existing Id; a new hook leaves it null.
            if (target.Id is long id) hook = await HooksApi.HookAsync(App.Api, id);
            // Picks the saved hook's template, or "Web" for a new hook, and falls back to the
            // first template when no name matches.
            template.SelectedItem = templates.FirstOrDefault(t => t.Name == (hook?.Name ?? "Web")) ?? templates.FirstOrDefault();
            displayName.Text = hook?.DisplayName ?? "";
            active.IsChecked = hook?.Active ?? false;
            chosen.AddRange(hook?.Events ?? Array.Empty<HookEvent>());
            Build();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Build has not run here, so the error bar is the only thing shown.
            body.Children.Add(problem);
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>Rebuilds the form, the delete control, and the events.</summary>
    private void Build()
    {
        // Everything is cleared, including problem, which is added again below the title.
        body.Children.Clear();
        Grid bar = new();
        Button back = new() { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        bar.Children.Add(back);
        // Edit and Delete appear only in view mode, and each only with its permission.
        if (Viewing)
        {
            StackPanel bar_ = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            if (Can("UPDATE_HOOK"))
            {
                Button editButton = new() { Content = "Edit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
                AutomationProperties.SetAutomationId(editButton, "HookEdit");
                // Editing opens a fresh page with Edit set rather than unlocking this one in
                // place.
                editButton.Click += (_, _) => Frame.Navigate(typeof(HookPage), target with { Edit = true });
                bar_.Children.Add(editButton);
            }
            if (Can("DELETE_HOOK"))
            {
                Button deleteButton = new() { Content = "Delete", Foreground = new SolidColorBrush(Color.FromArgb(255, 180, 35, 24)) };
                deleteButton.Click += async (_, _) =>
                {
                    // Viewing implies an Id was given and the hook was loaded, so hook is set
                    // here.
                    if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Hook", $"Delete the hook \"{hook!.DisplayName}\"?")) return;
                    try
                    {
                        await HooksApi.DeleteHookAsync(App.Api, hook.Id);
                        await Dialogs.DoneAsync(XamlRoot, "Hook Deleted", $"\"{hook.DisplayName}\" was deleted.");
                        Frame.GoBack();
                    }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
                };
                bar_.Children.Add(deleteButton);
            }
            bar.Children.Add(bar_);
        }
        body.Children.Add(bar);
        // Title: "Create Hook" with no hook, the bare name when viewing, otherwise "Edit Hook: "
        // plus the name.
        TextBlock title = new()
        {
            Text = hook is null ? "Create Hook" : Viewing ? hook.DisplayName : $"Edit Hook: {hook.DisplayName}",
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
        };
        AutomationProperties.SetAutomationId(title, "HookTitle");
        body.Children.Add(title);
        body.Children.Add(problem);

        template.IsEnabled = !Viewing;
        displayName.IsReadOnly = Viewing;
        active.IsEnabled = !Viewing;
        // Detaching first keeps repeated Build calls from attaching OnTemplate more than once.
        template.SelectionChanged -= OnTemplate;
        template.SelectionChanged += OnTemplate;
        body.Children.Add(template);
        body.Children.Add(displayName);
        body.Children.Add(active);
        body.Children.Add(config);
        ShowConfig();

        body.Children.Add(new TextBlock { Text = "Events", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        // Cards are built from chosen on each reload; in view mode the add and remove handlers are
        // null.
        events.Configure(() => Task.FromResult<IReadOnlyList<RecordCard>>(
            chosen.Select((ev, i) => new RecordCard(ev.Entity, new[] { ev.Action }, Array.Empty<KeyValuePair<string, string>>(), i, ""))
                .ToList()), "No events yet.",
            Viewing ? null : "Add Event",
            Viewing ? null : AddEvent,
            null,
            Viewing ? null : card => { chosen.RemoveAt((int)card.Id); return Task.FromResult(true); },
            "Edit",
            "Remove");
        AutomationProperties.SetAutomationId(events, "HookEvents");
        body.Children.Add(events);
        // The reload is started without awaiting it.
        _ = events.ReloadAsync();
        // View mode ends here, with no Cancel or Save buttons.
        if (Viewing) return;

        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        Button submit = FormLayout.Submit();
        submit.Click += async (_, _) => await Save();
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, submit } });
    }

    private void OnTemplate(object sender, SelectionChangedEventArgs e) => ShowConfig();

    /// <summary>Rebuilds the template-specific fields, prefilled when editing one and still on its template.</summary>
    private void ShowConfig()
    {
        config.Children.Clear();
        fields.Clear();
        // With no template selected, the config area stays empty and Save sees no field values.
        if (template.SelectedItem is not HookTemplate t) return;
        foreach (var (name, optional) in t.Fields)
        {
            TextBox box = new()
            {
                Header = optional ? name : name + " *",
                IsReadOnly = Viewing,
                Text = hook?.Name == t.Name ? hook!.Config.GetValueOrDefault(name, "") : "",
            };
            // Spaces are dropped from the automation id, so a field "Target Url" gets
            // "HookFieldTargetUrl".
            AutomationProperties.SetAutomationId(box, "HookField" + name.Replace(" ", ""));
            fields[name] = box;
            config.Children.Add(box);
        }
    }

    /// <summary>Adds the chosen entity action to the event list unless already present; false when cancelled or nothing was chosen.</summary>
    private async Task<bool> AddEvent()
    {
        ComboBox grouping = new() { Header = "Grouping", ItemsSource = groupings.Select(g => g.Name).ToList(), HorizontalAlignment = HorizontalAlignment.Stretch };
        ComboBox entity = new() { Header = "Entity", HorizontalAlignment = HorizontalAlignment.Stretch };
        ComboBox action = new() { Header = "Action", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Choosing a grouping lists its entity names and clears the actions left from the previous
        // entity.
        grouping.SelectionChanged += (_, _) =>
        {
            entity.ItemsSource = groupings.FirstOrDefault(g => g.Name == grouping.SelectedItem as string)
                ?.Entities.Select(x => x.Name).ToList();
            action.ItemsSource = null;
        };
        // Actions come from the first entity with the chosen name across all groupings.
        entity.SelectionChanged += (_, _) => action.ItemsSource = groupings
            .SelectMany(g => g.Entities)
            .FirstOrDefault(x => x.Name == entity.SelectedItem as string).Actions;
        if (await Dialogs.FormAsync(XamlRoot, "Add Event", grouping, entity, action)
            && entity.SelectedItem is string e && action.SelectedItem is string a)
        {
            // A pair already in chosen is not added again, yet the method still returns true.
            if (!chosen.Contains(new HookEvent(e, a))) chosen.Add(new(e, a));
            return true;
        }
        return false;
    }

    /// <summary>Validates, confirms, and saves the hook.</summary>
    private async Task Save()
    {
        // Assumes a template is selected.
        HookTemplate t = (HookTemplate)template.SelectedItem;
        // A snapshot of the field texts, used for both validation and the request body.
        Dictionary<string, string> values = fields.ToDictionary(f => f.Key, f => f.Value.Text);
        IReadOnlyList<string> problems = HooksApi.Validate(t, displayName.Text, values, chosen);
        // All problems are shown together in the error bar, and nothing is sent.
        if (problems.Count > 0) { FormLayout.Show(problem, string.Join(" ", problems)); return; }
        bool create = hook is null;
        if (!await Dialogs.ConfirmAsync(XamlRoot, create ? "Create Hook" : "Update Hook", $"{(create ? "Create" : "Save")} the hook \"{displayName.Text.Trim()}\"?")) return;
        try
        {
            // A null Id creates a hook; an unset Active checkbox counts as false.
            long id = await HooksApi.SaveHookAsync(App.Api, hook?.Id, HooksApi.Body(t.Name, displayName.Text, active.IsChecked == true, values, chosen));
            await Dialogs.DoneAsync(XamlRoot, create ? "Hook Created" : "Hook Updated", $"\"{displayName.Text.Trim()}\" was saved.");
            Frame.GoBack();
            // After going back, a newly created hook opens in view mode, but only when the
            // returned id is positive.
            if (create && id > 0) Frame.Navigate(typeof(HookPage), new HookRef(id, false));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }
}
