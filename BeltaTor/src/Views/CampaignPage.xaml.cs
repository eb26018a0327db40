/*
 * Drives one form for creating, viewing or editing either an email or an SMS campaign, chosen by
 * the CampaignRef passed in on navigation. OnNavigatedTo loads the rule list and, for an existing
 * campaign, the campaign itself, then Build lays the reused field controls out again in a fresh
 * panel. Choosing a rule refreshes the type choices and runs LoadParameters, which builds one
 * input per rule parameter into paramInputs; for SMS it also fills dependent combo boxes and runs
 * a sample report to offer column placeholders. Invalid, ParamValues and the campaign API calls
 * then feed Preview and Save, while view mode offers permission-gated status commands that rebuild
 * the page.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;

namespace BeltaTor.Views;

public sealed partial class CampaignPage : Page
{
    /// <summary>
    /// Shared by every instance: it colours the SMS estimate when the message is too long, and
    /// destructive action buttons.
    /// </summary>
    private static readonly SolidColorBrush Danger = new(ColorHelper.FromArgb(255, 180, 35, 24));

    /// <summary>
    /// A caption plus a wrapping grid of buttons, one per placeholder; the whole Panel is placed
    /// into the page body by Build.
    /// </summary>
    private sealed class PlaceholderButtons
    {
        private readonly VariableSizedWrapGrid grid = new() { Orientation = Orientation.Horizontal, ItemHeight = 40, ItemWidth = 176 };
        public readonly StackPanel Panel = new() { Spacing = 6 };

        public PlaceholderButtons()
        {
            Panel.Children.Add(new TextBlock { Text = "Placeholders", Opacity = 0.75, FontSize = 12 });
            Panel.Children.Add(grid);
            AutomationProperties.SetAutomationId(grid, "CampaignPlaceholders");
        }

        /// <summary>
        /// Each call throws away the previous buttons, so the grid only ever shows the latest list.
        /// An empty list collapses the whole panel, caption included, and readOnly disables the
        /// buttons without hiding them. Each click handler passes its own item to insert.
        /// </summary>
        public void Set(IReadOnlyList<string> items, Action<string> insert, bool readOnly = false)
        {
            grid.Children.Clear();
            Panel.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            foreach (var item in items)
            {
                var button = new Button { Content = item, FontSize = 12, IsEnabled = !readOnly };
                button.Click += (_, _) => insert(item);
                grid.Children.Add(button);
            }
        }
    }

    /// <summary>
    /// Root content inside the page's ScrollViewer; Build empties and refills it on every pass.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 14, Padding = new Thickness(24), MaxWidth = 880, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// The field controls below are created once per page and moved into new layout grids on each
    /// Build, so their values and event handlers survive a rebuild.
    /// </summary>
    private readonly ComboBox rule = new() { Header = "Business Rule", DisplayMemberPath = nameof(CampaignRule.Label) };
    private readonly TextBox name = new() { Header = "Campaign Name", MaxLength = 100 };
    private readonly ComboBox type = new() { Header = "Campaign Type", DisplayMemberPath = nameof(Option.Name) };
    private readonly TextBox subject = new() { Header = "Email Subject", MaxLength = 200 };
    private readonly TextBox message = new() { Header = "Message", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120 };
    private readonly TextBlock estimate = new() { Opacity = 0.75, FontSize = 12 };
    private readonly ComboBox recurrence = new() { Header = "Repeats" };
    private readonly CalendarDatePicker startDate = new() { Header = "Start Date" };
    private readonly TimePicker startTime = new() { Header = "Run At", ClockIdentifier = "24HourClock", MinuteIncrement = 5 };
    private readonly CheckBox passwordProtected = new() { Content = "Password-protect PDFs (last 4 digits of account number)" };
    private readonly StackPanel parameters = new() { Spacing = 12 };
    private readonly PlaceholderButtons placeholders = new();
    private readonly StackPanel schedule = new() { Spacing = 12 };
    private readonly TextBlock preview = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Keyed by parameter variable. Holds the parameter description with the control that edits it,
    /// and is read by ParamsComplete, ParamText callers and ParamValues.
    /// </summary>
    private readonly Dictionary<string, (ReportParam Param, FrameworkElement Input)> paramInputs = [];
    /// <summary>
    /// Generation counter for LoadParameters: each call takes the next number, and an older call
    /// that resumes after an await and sees a newer number stops, so its results never land in the
    /// current controls.
    /// </summary>
    private int paramLoad;
    /// <summary>
    /// Assigned first thing in OnNavigatedTo; every other member reads it.
    /// </summary>
    private CampaignRef target = null!;
    private Campaign? campaign;
    private IReadOnlyList<CampaignRule> rules = Array.Empty<CampaignRule>();

    public CampaignPage() => InitializeComponent();

    /// <summary>
    /// With no session, every permission check returns false and the matching action button is left
    /// out.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;
    /// <summary>
    /// For example, "UPDATE" gives "UPDATE_EMAIL_CAMPAIGN" for an email campaign and
    /// "UPDATE_SMSCAMPAIGN" for an SMS one.
    /// </summary>
    private string Perm(string action) => action + (target.Email ? "_EMAIL_CAMPAIGN" : "_SMSCAMPAIGN");
    private string Noun => target.Email ? "Email Campaign" : "SMS Campaign";
    /// <summary>
    /// True only for an existing campaign opened without the Edit flag; a new campaign is always
    /// edited.
    /// </summary>
    private bool Viewing => target.Id is not null && !target.Edit;

    /// <summary>
    /// Shows an indeterminate progress bar until Build or the error path empties the body. Load
    /// failures are logged and replace the whole form with the error bar.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        target = (CampaignRef)e.Parameter;
        AutomationProperties.SetAutomationId(name, "CampaignName");
        AutomationProperties.SetAutomationId(rule, "CampaignRule");
        AutomationProperties.SetAutomationId(message, "CampaignMessage");
        AutomationProperties.SetAutomationId(subject, "CampaignSubject");
        AutomationProperties.SetAutomationId(type, "CampaignType");
        AutomationProperties.SetAutomationId(preview, "CampaignPreview");
        // The combo box shows only labels, so its selected index is what links back to
        // CampaignsApi.Recurrences in Build and in the Recurrence property.
        recurrence.ItemsSource = CampaignsApi.Recurrences.Select(r => r.label).ToList();
        Content = new ScrollViewer { Content = body };
        body.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 320, HorizontalAlignment = HorizontalAlignment.Left });
        try
        {
            // The rule list and the campaign are requested at the same time; for a new campaign
            // loadCampaign finishes at once with null.
            var rulesTask = CampaignsApi.CampaignRulesAsync(App.Api, target.Email);
            async Task<Campaign?> loadCampaign() => target.Id is { } id ? await CampaignsApi.CampaignAsync(App.Api, target.Email, id) : null;
            var campaignTask = loadCampaign();
            // Both tasks have completed after this await, so reading Result below does not block.
            await Task.WhenAll(rulesTask, campaignTask);
            rules = rulesTask.Result;
            campaign = campaignTask.Result;
            // The rule list must be in place before Build, which selects the campaign's rule from
            // it.
            rule.ItemsSource = rules;
            Build();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            body.Children.Clear();
            body.Children.Add(problem);
            // API, network and cancellation errors show their own message; any other exception
            // gets a leading sentence so the user knows the page failed to show.
            FormLayout.Show(problem, ex is ApiException or HttpRequestException or TaskCanceledException ? ex.Message : "This campaign could not be shown: " + ex.Message);
        }
    }

    private void Build()
    {
        // Build runs again after a command. The field controls are reused and an element has one
        // parent only, so the previous build's grids let them go before the panel is emptied.
        foreach (var grid in body.Children.Concat(schedule.Children).OfType<Grid>()) grid.Children.Clear();
        // Everything after this point is rebuilt from the current target and campaign.
        body.Children.Clear();
        var top = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        top.Children.Add(back);
        // The action buttons appear only in view mode.
        if (Viewing) top.Children.Add(ViewActions());
        body.Children.Add(top);
        var title = new TextBlock
        {
            Text = campaign is null ? $"Create {Noun}" : Viewing ? campaign.Name : $"Edit {Noun}: {campaign.Name}",
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
        };
        AutomationProperties.SetAutomationId(title, "CampaignTitle");
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { title } };
        if (campaign is not null)
        {
            var status = new TextBlock { Text = campaign.StatusLabel, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.85 };
            AutomationProperties.SetAutomationId(status, "CampaignStatus");
            header.Children.Add(status);
        }
        body.Children.Add(header);
        body.Children.Add(problem);
        // The handlers are detached while the fields are filled from the campaign, so setting the
        // rule does not trigger OnRule, which would run LoadParameters early and could overwrite
        // fields with e-statement defaults. Detaching before the re-attach below also keeps
        // exactly one subscription per handler across repeated builds.
        rule.SelectionChanged -= OnRule;
        type.SelectionChanged -= OnType;
        message.TextChanged -= OnMessage;
        if (campaign is not null)
        {
            rule.SelectedItem = rules.FirstOrDefault(r => r.ReportId == campaign.RuleId);
            name.Text = campaign.Name;
            subject.Text = campaign.Subject;
            message.Text = campaign.Message;
            // A recurrence code with no match yields -1 from FindIndex, which Math.Max turns into
            // the first entry.
            recurrence.SelectedIndex = Math.Max(0, CampaignsApi.Recurrences.ToList().FindIndex(r => r.code == CampaignsApi.MatchRecurrence(campaign.Recurrence)));
            // A campaign with no start time defaults to today at 09:00.
            var at = campaign.Start ?? DateTime.Today.AddHours(9);
            startDate.Date = new DateTimeOffset(at.Date);
            // Minutes are rounded down to the picker's 5-minute step, so 09:47 becomes 09:45.
            startTime.Time = new TimeSpan(at.Hour, at.Minute / 5 * 5, 0);
            // The saved parameter is a string, so the box is ticked only when it reads exactly
            // "true".
            passwordProtected.IsChecked = campaign.Params.TryGetValue("passwordProtected", out var ppc) && ppc == "true";
        }
        else
        {
            recurrence.SelectedIndex = 0;
            startDate.Date = DateTimeOffset.Now;
            startTime.Time = new TimeSpan(9, 0, 0);
        }
        // A MaxLength of 0 leaves the email body unlimited; SMS text is capped at 480 characters.
        message.MaxLength = target.Email ? 0 : 480;
        rule.SelectionChanged += OnRule;
        type.SelectionChanged += OnType;
        message.TextChanged += OnMessage;
        // The type list depends on the selected rule, so it is refreshed first, and only then is
        // the campaign's own type chosen over the default.
        ShowTypes();
        if (campaign is not null)
            type.SelectedItem = (type.ItemsSource as IEnumerable<Option>)?.FirstOrDefault(o => o.Id == campaign.Type);
        // An active campaign opened for editing keeps name, subject and message editable but locks
        // type, schedule and PDF protection.
        var readOnly = Viewing || (campaign?.Active ?? false);
        // The rule can only be chosen when creating, because saved parameter values belong to one
        // rule.
        rule.IsEnabled = campaign is null;
        name.IsReadOnly = subject.IsReadOnly = message.IsReadOnly = Viewing;
        type.IsEnabled = recurrence.IsEnabled = startDate.IsEnabled = startTime.IsEnabled = passwordProtected.IsEnabled = !readOnly;
        schedule.Children.Clear();
        // The old schedule grid was cleared at the top of Build, so the recurrence and date
        // controls are free to move into this new one.
        schedule.Children.Add(Columns(recurrence, startDate, startTime));
        body.Children.Add(Columns(rule, type));
        body.Children.Add(name);
        body.Children.Add(parameters);
        body.Children.Add(schedule);
        if (target.Email) body.Children.Add(subject);
        body.Children.Add(placeholders.Panel);
        body.Children.Add(message);
        if (!target.Email) body.Children.Add(estimate);
        if (target.Email) body.Children.Add(passwordProtected);
        // Not awaited; LoadParameters reports its own API errors through the problem bar.
        _ = LoadParameters(readOnly);
        // Called by hand because the handlers were detached while the fields were set, so schedule
        // visibility and the SMS estimate must be synced now. Neither method reads its arguments.
        OnType(this, null!);
        OnMessage(this, null!);
        // View mode has no footer: no Preview, Cancel or Save.
        if (Viewing) return;
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // Preview exists only for SMS, and its result text is placed above the footer.
        if (!target.Email)
        {
            var previewButton = new Button { Content = "Preview" };
            AutomationProperties.SetAutomationId(previewButton, "CampaignPreviewButton");
            previewButton.Click += async (_, _) => await Preview();
            footer.Children.Add(previewButton);
            body.Children.Add(preview);
        }
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        var save = FormLayout.Submit();
        save.Click += async (_, _) => await Save();
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        body.Children.Add(footer);
    }

    /// <summary>
    /// One equal star column per item, with each item stretched to fill it; three items each take a
    /// third of the width, minus spacing.
    /// </summary>
    private static Grid Columns(params FrameworkElement[] items)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        for (var i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            items[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(items[i], i);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    /// <summary>
    /// Add skips any button the user lacks the permission for. API, network and cancellation errors
    /// from an action are shown in the problem bar; other exceptions are not caught here.
    /// </summary>
    private StackPanel ViewActions()
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        void Add(string label, string permission, Func<Task> run, bool danger = false, bool accent = false)
        {
            if (!Can(permission)) return;
            var button = new Button { Content = label };
            if (accent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            if (danger) button.Foreground = Danger;
            // Spaces are stripped from the label, so "Activate Again" becomes the automation id
            // "CampaignActivateAgain".
            AutomationProperties.SetAutomationId(button, "Campaign" + label.Replace(" ", ""));
            button.Click += async (_, _) =>
            {
                try { await run(); } catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, e); }
            };
            actions.Children.Add(button);
        }
        var c = campaign!;
        // Edit opens a new instance of this page with the same reference and the Edit flag set.
        Add("Edit", Perm("UPDATE"), () => { Frame.Navigate(typeof(CampaignPage), target with { Edit = true }); return Task.CompletedTask; }, accent: true);
        // The dispatches link is offered only for email campaigns whose saved reportName parameter
        // names e-statement recipients.
        if (target.Email && c.Params.TryGetValue("reportName", out var reportName) && reportName == "E-Statement Recipients")
            Add("Statement Dispatches", "READ_ESTATEMENTDISPATCH", () => { Frame.Navigate(typeof(StatementDispatchesPage)); return Task.CompletedTask; });
        var sends = target.Email
            ? "Sending starts at the next scheduled run."
            : "Messages are sent from now on.";
        // Which commands appear depends on state: pending offers Activate, active offers
        // Deactivate, and closed offers Activate Again and Delete.
        if (c.Status == "pending") Add("Activate", Perm("ACTIVATE"), () => Command("activate", "Activate", sends));
        if (c.Active) Add("Deactivate", Perm("CLOSE"), () => Command("close", "Deactivate", "No more messages are sent until it is activated again."), danger: true);
        if (c.Status == "closed")
        {
            Add("Activate Again", Perm("REACTIVATE"), () => Command("reactivate", "Activate", sends));
            // Nothing is sent if the user declines; after a delete the page goes back, since the
            // campaign no longer exists.
            Add("Delete", Perm("DELETE"), async () =>
            {
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete " + Noun, $"Delete the {Noun.ToLowerInvariant()} \"{c.Name}\"?")) return;
                await CampaignsApi.DeleteCampaignAsync(App.Api, target.Email, c.Id);
                await Dialogs.DoneAsync(XamlRoot, Noun + " Deleted", $"\"{c.Name}\" was deleted.");
                Frame.GoBack();
            }, danger: true);
        }
        return actions;
    }

    /// <summary>
    /// Confirms with the user, sends the command, acknowledges it, then reloads the campaign and
    /// rebuilds, so the status line and buttons reflect the server's new state. Failures propagate
    /// to the button handler in ViewActions.
    /// </summary>
    private async Task Command(string command, string action, string detail)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, action + " " + Noun, $"{action} \"{campaign!.Name}\"? {detail}")) return;
        await CampaignsApi.CampaignCommandAsync(App.Api, target.Email, campaign!.Id, command);
        await Dialogs.DoneAsync(XamlRoot, Noun + " Updated", $"\"{campaign.Name}\" has been updated.");
        campaign = await CampaignsApi.CampaignAsync(App.Api, target.Email, campaign.Id)!;
        Build();
    }

    private CampaignRule? Rule => rule.SelectedItem as CampaignRule;
    /// <summary>
    /// E-statement mode depends on the selected rule's report name, not on anything saved with the
    /// campaign.
    /// </summary>
    private bool EStatement => target.Email && Rule?.ReportName == "E-Statement Recipients";

    /// <summary>
    /// The current type is read before ItemsSource is replaced, so it can be kept if the new list
    /// still offers it. Otherwise triggered rules default to the triggered type and all other rules
    /// to scheduled; e-statements are only offered the scheduled type.
    /// </summary>
    private void ShowTypes()
    {
        var current = (type.SelectedItem as Option)?.Id;
        IReadOnlyList<Option> choices = EStatement
            ? CampaignsApi.Types.Where(t => t.Id == CampaignsApi.Scheduled).ToList()
            : CampaignsApi.TypesFor(Rule);
        type.ItemsSource = choices;
        type.SelectedItem = choices.FirstOrDefault(o => o.Id == current) ?? choices.FirstOrDefault(o => o.Id == (Rule?.Triggered == true ? CampaignsApi.TriggeredType : CampaignsApi.Scheduled));
    }

    private void OnRule(object sender, SelectionChangedEventArgs e)
    {
        ShowTypes();
        if (EStatement)
        {
            // E-statements are forced to the first recurrence entry at 06:00.
            recurrence.SelectedIndex = 0;
            startTime.Time = new TimeSpan(6, 0, 0);
            // Default text is filled only when creating and only into empty fields, so nothing the
            // user typed is overwritten.
            if (campaign is null)
            {
                if (name.Text.Length == 0) name.Text = "Monthly E-Statements";
                if (subject.Text.Length == 0) subject.Text = "Your {{productName}} statement for {{period}}";
                if (message.Text.Length == 0) message.Text =
                    "Dear {{firstName}},\n\nPlease find attached your {{productName}} statement for {{period}}.\n\nIf you notice any transaction you do not recognise, please contact us or visit your nearest branch.";
            }
        }
        // Rule changes happen only while creating, when the rule box is enabled, so the parameter
        // inputs start editable.
        _ = LoadParameters(false);
    }

    /// <summary>
    /// The schedule row is visible only while the scheduled type is selected.
    /// </summary>
    private void OnType(object sender, SelectionChangedEventArgs e) =>
        schedule.Visibility = (type.SelectedItem as Option)?.Id == CampaignsApi.Scheduled ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Email has no length estimate. For SMS the estimate is recomputed and any old preview is
    /// cleared, since it no longer matches the text.
    /// </summary>
    private void OnMessage(object sender, TextChangedEventArgs e)
    {
        if (target.Email) return;
        var sms = CampaignsApi.EstimateMessage(message.Text);
        estimate.Text = $"{sms.Encoding} · One SMS: {sms.Limit} units · {sms.Remaining} units remaining";
        estimate.Foreground = sms.Fits ? (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] : Danger;
        preview.Text = "";
    }

    private async Task LoadParameters(bool readOnly)
    {
        // The generation number is taken before the first await; every later check compares
        // against it.
        var load = ++paramLoad;
        parameters.Children.Clear();
        paramInputs.Clear();
        // Placeholders are cleared first so a failed or stale load never leaves another rule's
        // placeholders showing.
        placeholders.Set(Array.Empty<string>(), Insert);
        passwordProtected.Visibility = EStatement ? Visibility.Visible : Visibility.Collapsed;
        if (Rule is not { } r) return;
        // Saved values are used only when the selected rule is the campaign's own rule; any other
        // rule starts from empty values.
        var saved = campaign?.RuleId == r.ReportId ? campaign.Params : new Dictionary<string, string>();
        if (target.Email)
        {
            // Email placeholders come from the rule itself with no server call. E-statements get
            // no parameter inputs, only the password checkbox.
            placeholders.Set(CampaignsApi.PlaceholdersFor(r), Insert, Viewing);
            if (EStatement) return;
            foreach (var variable in r.Parameters)
            {
                var box = new TextBox { Header = DatatablesApi.Label(variable), Text = saved.GetValueOrDefault(variable, ""), IsReadOnly = readOnly };
                // Email parameters are plain text boxes, so a text ReportParam is built from the
                // variable name alone to fit the shared dictionary.
                paramInputs[variable] = (new ReportParam(variable, variable, variable, "text", "", false, ""), box);
                parameters.Children.Add(box);
            }
            return;
        }
        try
        {
            // Parameters whose display type is "none" get no input at all.
            foreach (var p in (await ReportsApi.ReportParamsAsync(App.Api, r.ReportName)).Where(p => p.DisplayType != "none"))
            {
                if (load != paramLoad) return;
                // "select" gets a combo box filled later, parent-first; "date" gets a picker set
                // from the saved value parsed with invariant culture, else now; anything else gets
                // a text box with the saved value or the parameter default.
                FrameworkElement input = p.DisplayType switch
                {
                    "select" => new ComboBox { Header = p.Label, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = !readOnly, DisplayMemberPath = nameof(Option.Name) },
                    "date" => new CalendarDatePicker
                    {
                        Header = p.Label,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        IsEnabled = !readOnly,
                        Date = DateTime.TryParse(saved.GetValueOrDefault(p.Variable, ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? new DateTimeOffset(when) : DateTimeOffset.Now,
                    },
                    _ => new TextBox { Header = p.Label, Text = saved.GetValueOrDefault(p.Variable, p.Default), IsReadOnly = readOnly },
                };
                paramInputs[p.Variable] = (p, input);
                parameters.Children.Add(input);
            }

            // Loaded parent-first because each node is filtered by the one above it.
            foreach (var (p, input) in paramInputs.Values.Where(x => x.Input is ComboBox && x.Param.Parent.Length == 0).ToList())
                await FillOptions(p, (ComboBox)input, saved.GetValueOrDefault(p.Variable));
            // For each combo box that has dependent combo boxes, a handler refills the children
            // with the parent's column and the chosen option id, and the children are filled at
            // once when the parent already has a selection.
            foreach (var (parent, input) in paramInputs.Values.Where(x => x.Input is ComboBox).ToList())
            {
                if (load != paramLoad) return;
                var children = paramInputs.Values.Where(c => c.Param.Parent == parent.Name && c.Input is ComboBox).ToList();
                if (children.Count == 0) continue;
                var box = (ComboBox)input;
                box.SelectionChanged += async (_, _) =>
                {
                    if (box.SelectedItem is not Option o) return;
                    try
                    {
                        foreach (var (child, childInput) in children)
                            await FillOptions(child, (ComboBox)childInput, saved.GetValueOrDefault(child.Variable), (parent.Input, o.Id.ToString()));
                    }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
                };
                if (box.SelectedItem is Option first)
                    foreach (var (child, childInput) in children)
                        await FillOptions(child, (ComboBox)childInput, saved.GetValueOrDefault(child.Variable), (parent.Input, first.Id.ToString()));
            }
            // Placeholders are fetched only after all combo boxes are filled, and afterwards every
            // combo box and date picker change reloads them.
            if (load != paramLoad) return;
            await LoadSmsPlaceholders(r);
            if (load != paramLoad) return;
            foreach (var (_, input) in paramInputs.Values)
            {
                if (input is ComboBox box) box.SelectionChanged += async (_, _) => await LoadSmsPlaceholders(r);
                if (input is CalendarDatePicker picker) picker.DateChanged += async (_, _) => await LoadSmsPlaceholders(r);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    /// <summary>
    /// Picks the saved id, or else the parameter default, or else the first option; ids are
    /// compared as strings. An empty option list leaves nothing selected.
    /// </summary>
    private static async Task FillOptions(ReportParam p, ComboBox box, string? saved, (string Column, string Value)? parent = null)
    {
        var options = await ReportsApi.ParamOptionsAsync(App.Api, p, parent);
        box.ItemsSource = options;
        box.SelectedItem = options.FirstOrDefault(o => o.Id.ToString() == (saved ?? p.Default)) ?? options.FirstOrDefault();
    }

    /// <summary>
    /// Runs only when every parameter has a value. The report's sample columns become "{{column}}"
    /// placeholders; any API or network failure simply clears them.
    /// </summary>
    private async Task LoadSmsPlaceholders(CampaignRule r)
    {
        if (!ParamsComplete()) return;
        try
        {
            var values = paramInputs.Values.ToDictionary(x => x.Param.Input, x => ParamText(x.Input));
            var sample = await ReportsApi.RunReportAsync(App.Api, r.ReportName, values);
            placeholders.Set(sample.Columns.Select(c => "{{" + c + "}}").ToList(), Insert, Viewing);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            placeholders.Set(Array.Empty<string>(), Insert);
        }
    }

    /// <summary>
    /// With no parameters at all this is true, since All over an empty set succeeds.
    /// </summary>
    private bool ParamsComplete() => paramInputs.Values.All(x => ParamText(x.Input).Length > 0);

    /// <summary>
    /// Reduces each control to the text the report API receives: the option id, the date as
    /// yyyy-MM-dd, or trimmed text. No selection, no date or an unknown control gives "", which
    /// counts as incomplete.
    /// </summary>
    private static string ParamText(FrameworkElement input) => input switch
    {
        ComboBox box => (box.SelectedItem as Option)?.Id.ToString() ?? "",
        CalendarDatePicker picker => picker.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
        TextBox text => text.Text.Trim(),
        _ => "",
    };

    /// <summary>
    /// Email e-statements send only passwordProtected, and only when ticked. Other email rules send
    /// each text box trimmed. SMS sends the report name plus each parameter: the option id as its
    /// own value, a date as "dd MMMM yyyy", or else the ParamText string.
    /// </summary>
    private Dictionary<string, object?> ParamValues()
    {
        var values = new Dictionary<string, object?>();
        if (target.Email)
        {
            if (EStatement)
            {
                if (passwordProtected.IsChecked == true) values["passwordProtected"] = true;
                return values;
            }
            foreach (var (name, (_, input)) in paramInputs)
                values[name] = ((TextBox)input).Text.Trim();
            return values;
        }
        // Callers run this only after Invalid has confirmed that a rule is selected.
        values["reportName"] = Rule!.ReportName;
        foreach (var (name, (p, input)) in paramInputs)
            values[name] = input switch
            {
                ComboBox box when box.SelectedItem is Option o => o.Id,
                CalendarDatePicker picker when picker.Date is { } d => d.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture),
                _ => ParamText(input),
            };
        return values;
    }

    private void Insert(string placeholder)
    {
        // A read-only message, as in view mode, is left alone.
        if (message.IsReadOnly) return;
        // Replacing the selection too, so an inserted placeholder never sits
        // doubled up against text the operator had highlighted.
        var start = message.SelectionStart;
        var text = message.Text.Remove(start, message.SelectionLength).Insert(start, placeholder);
        // An insertion that would pass the length cap is dropped whole. For example, at 478 SMS
        // characters with nothing selected, adding "{{name}}" gives 486, over 480, so the text
        // stays unchanged.
        if (message.MaxLength > 0 && text.Length > message.MaxLength) return;
        message.Text = text;
        // The caret is placed just after the inserted placeholder.
        message.SelectionStart = start + placeholder.Length;
        message.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Date part from the picker, or today when no date is chosen, plus the picker's time of day.
    /// </summary>
    private DateTime Start => (startDate.Date?.Date ?? DateTime.Today) + startTime.Time;
    /// <summary>
    /// With no selection the index is -1, so the first recurrence code is used.
    /// </summary>
    private string Recurrence => CampaignsApi.Recurrences[Math.Max(0, recurrence.SelectedIndex)].code;

    /// <summary>
    /// Returns the first failing check's message in this order, or null when everything passes;
    /// both Preview and Save depend on it.
    /// </summary>
    private string? Invalid()
    {
        if (Rule is null) return "Choose the business rule.";
        if (name.Text.Trim().Length == 0) return "Enter the campaign name.";
        if (type.SelectedItem is null) return "Choose the campaign type.";
        if (target.Email && subject.Text.Trim().Length == 0) return "Enter the email subject.";
        if (message.Text.Trim().Length == 0) return "Enter the message.";
        // An SMS must fit in a single message by the same estimate the page shows below the text.
        if (!target.Email && !CampaignsApi.EstimateMessage(message.Text).Fits) return "The message is longer than one SMS.";
        if (!ParamsComplete()) return "Fill in every business rule parameter.";
        return null;
    }

    /// <summary>
    /// Sends the message, parameter values and notification flag to the server. A substituted
    /// message is shown only when the reply counts more than zero messages; API errors show their
    /// own text and network failures a fixed hint.
    /// </summary>
    private async Task Preview()
    {
        var why = Invalid();
        if (why is not null) { preview.Text = why; return; }
        try
        {
            var document = await App.Api.PostAsync("smscampaigns/preview",
                new Dictionary<string, object?> { ["message"] = message.Text, ["paramValue"] = ParamValues(), ["isNotification"] = campaign?.Notification ?? false });
            // A missing or non-numeric count is treated as no recipients.
            preview.Text = document.TryGetProperty("totalNumberOfMessages", out var total) && total.ValueKind == System.Text.Json.JsonValueKind.Number && total.GetInt32() > 0
                ? "Preview: " + (document.TryGetProperty("campaignMessage", out var text) ? text.GetString() : "")
                : "No recipients available to preview substituted values.";
        }
        catch (ApiException ex) { preview.Text = ex.Message; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { preview.Text = "Landedex could not be reached. Check your connection and try again."; }
    }

    /// <summary>
    /// Validates, builds the request body, asks for confirmation, then saves and goes back. A new
    /// campaign with a positive id is then opened in view mode.
    /// </summary>
    private async Task Save()
    {
        if (Invalid() is { } problemText) { FormLayout.Show(problem, problemText); return; }
        var r = Rule!;
        var create = campaign is null;
        // This local body is the request payload and hides the page's body field for the rest of
        // the method.
        var body = target.Email
            ? CampaignsApi.EmailBody(create, name.Text, r.ReportId, r.ReportName, (int)((Option)type.SelectedItem!).Id,
                subject.Text, message.Text, ParamValues(), Recurrence, Start)
            : CampaignsApi.SmsBody(create, name.Text, r.ReportId, (int)((Option)type.SelectedItem!).Id,
                message.Text, ParamValues(), Recurrence, Start, campaign, DateTime.Today);
        if (!await Dialogs.ConfirmAsync(XamlRoot, create ? "Create " + Noun : "Update " + Noun,
            $"{(create ? "Create" : "Save")} the {Noun.ToLowerInvariant()} \"{name.Text.Trim()}\"?")) return;
        try
        {
            var id = await CampaignsApi.SaveCampaignAsync(App.Api, target.Email, campaign?.Id, body);
            await Dialogs.DoneAsync(XamlRoot, create ? Noun + " Created" : Noun + " Updated", $"\"{name.Text.Trim()}\" was saved. It sends nothing until it is activated.");
            Frame.GoBack();
            // Going back first and then navigating leaves the creation form out of the back stack,
            // so Back from the new view returns to the previous page.
            if (create && id > 0) Frame.Navigate(typeof(CampaignPage), new CampaignRef(target.Email, id));
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }
}
