/*
 * Two WinUI controls built entirely in code. PhoneField pairs a country picker with a box for the
 * national digits. Countries splits an incoming number into those two parts, and Value joins them
 * back; Changed fires on any edit. RecordList stores its loader and actions through Configure. On
 * EnsureLoadedAsync or ReloadAsync it shows a progress bar, awaits the loader, then rebuilds the
 * add button, toolbar, empty message and cards. Every button action goes through Run, which
 * reloads the whole list only when the action returns true, and shows API, HTTP or cancellation
 * failures as a closable error bar.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;

namespace BeltaTor.Controls;

public sealed class PhoneField : UserControl
{
    /// <summary>
    /// Preselects the first entry of Countries.All, so Value has a country to join with before Set
    /// is ever called.
    /// </summary>
    private readonly ComboBox country = new() { ItemsSource = Countries.All, DisplayMemberPath = "Label", SelectedIndex = 0, MinWidth = 200, IsEditable = false };
    private readonly TextBox national = new() { Width = 220, PlaceholderText = "772123456" };
    private readonly TextBlock label = new() { Margin = new Thickness(0, 0, 0, 8) };

    public PhoneField()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(country);
        row.Children.Add(national);
        Content = new StackPanel { Children = { label, row } };

        // National digits and the country change the stored number; together they
        // are Value.
        national.TextChanged += (_, _) => Changed?.Invoke();
        country.SelectionChanged += (_, _) => Changed?.Invoke();
    }

    /// <summary>
    /// Raised whenever the national number or the country changes.
    /// </summary>
    public event Action Changed;

    public string Header { set => label.Text = value; get => label.Text; }

    /// <summary>
    /// Write-only; the automation id goes on the inner national-number box, not on the whole
    /// control.
    /// </summary>
    public string NumberAutomationId
    {
        set => AutomationProperties.SetAutomationId(this.national, value);
    }

    /// <summary>
    /// An empty number leaves the current country and digits untouched. Otherwise Countries.Split
    /// supplies the country item to select and the national digits, and both assignments can raise
    /// Changed.
    /// </summary>
    public void Set(string number)
    {
        if (number.Length == 0) return;
        var (c, nat) = Countries.Split(number);
        country.SelectedItem = c;
        national.Text = nat;
    }

    /// <summary>The full E.164 number, dialling code first.</summary>
    public string Value => Countries.Join(country.SelectedItem as Country, national.Text);
}

/// <summary>
/// A record list backed by one HTTP call.
/// Shows a spinner until the call returns, then the cards; an optional add button
/// leads the list and each card can carry edit and delete actions.
/// </summary>
public sealed class RecordList : UserControl
{
    private readonly StackPanel panel = new() { Spacing = 12, Padding = new Thickness(0, 12, 0, 12) };
    /// <summary>
    /// Stays null until Configure runs, and ReloadAsync does nothing while it is null.
    /// </summary>
    private Func<Task<IReadOnlyList<RecordCard>>> load;
    /// <summary>
    /// A null addLabel hides the add button even when an add action is supplied.
    /// </summary>
    private string addLabel, empty = "";
    private Func<Task<bool>> add;
    private Func<RecordCard, Task<bool>> edit;
    private Func<RecordCard, Task<bool>> delete;
    private string editLabel = "Edit", deleteLabel = "Delete";
    /// <summary>
    /// Called again on every reload, so the buttons can differ between loads; each tuple is label,
    /// action and destructive flag.
    /// </summary>
    private Func<IReadOnlyList<(string, Func<Task<bool>>, bool)>> toolbar;

    /// <summary>Buttons shown above the cards; a destructive button is drawn in the error colour.</summary>
    public void UseToolbar(Func<IReadOnlyList<(string, Func<Task<bool>>, bool)>> buttons) => toolbar = buttons;

    public RecordList() => Content = new ScrollViewer { Content = panel };

    /// <summary>
    /// Only stores the callbacks and labels; nothing is fetched until EnsureLoadedAsync or
    /// ReloadAsync is called.
    /// </summary>
    public void Configure(Func<Task<IReadOnlyList<RecordCard>>> source, string emptyMessage,
        string addButton = null, Func<Task<bool>> onAdd = null,
        Func<RecordCard, Task<bool>> onEdit = null, Func<RecordCard, Task<bool>> onDelete = null,
        string editButton = "Edit", string deleteButton = "Delete")
    {
        editLabel = editButton;
        deleteLabel = deleteButton;
        load = source; empty = emptyMessage; addLabel = addButton; add = onAdd; edit = onEdit; delete = onDelete;
    }

    /// <summary>
    /// Set before the loader is awaited, so an EnsureLoadedAsync arriving mid-load does not start a
    /// second fetch.
    /// </summary>
    private bool loaded;

    /// <summary>
    /// Fetches only when nothing has been loaded yet; later visits keep the
    /// cards already on screen.
    /// </summary>
    public async Task EnsureLoadedAsync()
    {
        if (!loaded) await ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        if (load == null) return;
        loaded = true;
        panel.Children.Clear();
        // While the loader runs, the progress bar is the panel's only child.
        panel.Children.Add(new ProgressBar { IsIndeterminate = true });
        try
        {
            var cards = await load();
            // Removes the progress bar, then rebuilds in a fixed order: add button, toolbar, then
            // either the empty message or one card per record.
            panel.Children.Clear();
            // A null label is how callers withhold the add action from staff without its permission.
            if (add != null && addLabel != null)
            {
                var addButton = new Button
                {
                    Content = addLabel,
                    Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                addButton.Click += async (_, _) => await Run(add);
                panel.Children.Add(addButton);
            }
            if (toolbar != null)
            {
                var bar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                foreach (var (text, run, destructive) in toolbar())
                {
                    var button = new Button { Content = text };
                    if (destructive)
                    {
                        // The same red the card delete button uses.
                        var error = new SolidColorBrush(Windows.UI.Color.FromArgb(0xff, 0xb4, 0x23, 0x18));
                        button.Foreground = error;
                        button.BorderBrush = error;
                    }
                    button.Click += async (_, _) => await Run(run);
                    bar.Children.Add(button);
                }
                panel.Children.Add(bar);
            }
            // With no records, the empty message still appears below any add button and toolbar.
            if (cards.Count == 0)
                panel.Children.Add(new TextBlock { Text = empty, Margin = new Thickness(0, 24, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
            foreach (var card in cards) panel.Children.Add(Card(card));
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A failed load lets the next EnsureLoadedAsync retry.
            loaded = false;
            // Drops the progress bar, so the error bar becomes the only content.
            panel.Children.Clear();
            ShowError(e);
        }
    }

    /// <summary>
    /// A true result means the records changed and triggers a full reload; false leaves the cards
    /// as they are. ReloadAsync handles its own load failures, so this catch covers failures of the
    /// action itself.
    /// </summary>
    private async Task Run(Func<Task<bool>> action)
    {
        try
        {
            if (await action()) await ReloadAsync();
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            ShowError(e);
        }
    }

    /// <summary>
    /// Inserted at index 0, so the error sits above any cards still shown; repeated failures stack
    /// one bar each. ApiException messages are shown verbatim, while network and timeout errors get
    /// a fixed connection message.
    /// </summary>
    private void ShowError(Exception ex) => panel.Children.Insert(0, new InfoBar
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true,
        IsOpen = true,
        Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again."
    });

    /// <summary>
    /// Builds one card: the title and badges in a row, a wrap grid of field name and value pairs,
    /// then edit and delete buttons when those actions exist.
    /// </summary>
    private Border Card(RecordCard card)
    {
        var stack = new StackPanel { Spacing = 12 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new TextBlock { Text = card.Title, FontWeight = FontWeights.SemiBold, FontSize = 16, TextWrapping = TextWrapping.WrapWholeWords });
        foreach (var badge in card.Badges)
            head.Children.Add(new Border
            {
                Background = (Brush)Application.Current.Resources["BrandBrush"],
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 2, 10, 2),
                Child = new TextBlock { Text = badge, FontSize = 12, Foreground = new SolidColorBrush(Colors.White) }
            });
        stack.Children.Add(head);
        if (card.Fields.Count > 0)
        {
            // Each field gets a fixed 220 by 52 cell, and long values are cut with an ellipsis
            // rather than growing the cell.
            var grid = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 220, ItemHeight = 52 };
            foreach (var field in card.Fields)
                grid.Children.Add(new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = field.Key, FontSize = 12, Opacity = 0.7 },
                        new TextBlock { Text = field.Value, TextTrimming = TextTrimming.CharacterEllipsis }
                    }
                });
            stack.Children.Add(grid);
        }
        if (edit != null || delete != null)
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            if (edit != null)
            {
                var button = new Button { Content = editLabel };
                // Reads the edit field when clicked, so a later Configure call changes what
                // existing cards do.
                button.Click += async (_, _) => await Run(() => edit(card));
                buttons.Children.Add(button);
            }
            if (delete != null)
            {
                var destroy = new SolidColorBrush(Windows.UI.Color.FromArgb(0xff, 0xb4, 0x23, 0x18));
                var button = new Button { Content = deleteLabel, Foreground = destroy, BorderBrush = destroy };
                button.Click += async (_, _) => await Run(() => delete(card));
                buttons.Children.Add(button);
            }
            stack.Children.Add(buttons);
        }
        var border = new Border
        {
            Child = stack,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"]
        };

        // Only when the edit button is labelled exactly "Open" does the whole card respond to taps
        // and highlight its border on hover.
        if (edit != null && editLabel == "Open")
        {
            border.Tapped += async (_, e) =>
            {
                // Tapped bubbles up from the edit and delete buttons inside the card; a tap whose
                // source is inside a Button is left to that button's Click, so one action does not run
                // twice.
                if (InsideButton(e.OriginalSource as DependencyObject, border)) return;
                await Run(() => edit(card));
            };
            border.PointerEntered += (_, _) => border.BorderBrush = (Brush)Application.Current.Resources["BrandBrush"];
            border.PointerExited += (_, _) => border.BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"];
        }
        return border;
    }

    /// <summary>
    /// Walks up the visual tree from the tapped element until it reaches the card border. For
    /// example, a tap on the text inside the Delete button climbs through its content presenter to
    /// the Button and returns true. A null source skips the loop and returns false, so the card's
    /// own action runs.
    /// </summary>
    private static bool InsideButton(DependencyObject? node, DependencyObject stop)
    {
        for (; node != null && node != stop; node = VisualTreeHelper.GetParent(node))
            if (node is Button) return true;
        return false;
    }
}
