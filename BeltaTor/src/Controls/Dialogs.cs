using System.Globalization;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>
/// One async, awaitable place for every dialog the app asks.
/// </summary>
public static class Dialogs
{
    /// <summary>Shows <paramref name="dialog"/>; confirming it begins an action.</summary>
    public static async Task<bool> ShowConfirmedAsync(ContentDialog dialog)
    {
        // BeginAction runs only when the primary button was pressed, never when the dialog was
        // closed or cancelled.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary) App.Api.BeginAction();
        return result == ContentDialogResult.Primary;
    }

    public static async Task<bool> ConfirmAsync(XamlRoot root, string heading, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = message,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Returns true only for Confirm, and in that case BeginAction has already been called.
        return await ShowConfirmedAsync(dialog);
    }

    /// <summary>A dialog that only informs — one button, no Cancel.</summary>
    public static async Task DoneAsync(XamlRoot root, string heading, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = message,
            CloseButtonText = "Got it",
            DefaultButton = ContentDialogButton.Close,
        };
        // The result is ignored because there is only one way to close this dialog.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// A failure told in a one-button dialog: the ledger's own message for an API error, a
    /// connection message for anything else.
    /// </summary>
    public static Task ErrorAsync(XamlRoot root, string heading, Exception ex) => DoneAsync(root, heading,
        ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.");

    /// <summary>
    /// Asks for a piece of text. When <paramref name="required"/> is true (the default), Confirm
    /// stays disabled until something other than white space is typed. Returns null when cancelled.
    /// </summary>
    public static async Task<string?> AskTextAsync(XamlRoot root, string heading, string label,
        string value = "", bool required = true)
    {
        var box = new TextBox { Header = label, Text = value, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 90, Width = 400 };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = box,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Both the handler and the initial call apply the same rule. The initial value was set
        // before subscribing, so without line 225 a pre-filled box would keep the button's default
        // state until the first edit.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = !required || box.Text.Trim().Length > 0;
        dialog.IsPrimaryButtonEnabled = !required || box.Text.Trim().Length > 0;
        // The text is returned as typed, untrimmed. Trimming is used only to decide whether
        // Confirm is enabled.
        return await ShowConfirmedAsync(dialog) ? box.Text : null;
    }

    /// <summary>The given fields laid out top to bottom and confirmed as-is — the caller checks
    /// whatever it needs.</summary>
    public static async Task<bool> FormAsync(XamlRoot root, string heading, params FrameworkElement[] fields)
    {
        var panel = new StackPanel { Spacing = 12, Width = 400 };
        foreach (var field in fields)
        {
            // This changes the caller's own field objects, which are parented to this panel until
            // the dialog closes.
            field.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Add(field);
        }
        var confirmed = await ShowConfirmedAsync(new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        });
        // The fields are let go, so the caller can show the same form again.
        panel.Children.Clear();
        return confirmed;
    }

    /// <summary>
    /// A generic dialog for a date plus an optional lookup. Returns null when cancelled. The second
    /// value is the chosen option's id, or null when none was offered.
    /// </summary>
    public static async Task<(string Date, long? OptionId)?> AskDateAsync(XamlRoot root, string heading,
        string dateLabel, IReadOnlyList<Option>? options = null, string optionLabel = "")
    {
        // The date defaults to today. The user can clear it, which disables Confirm.
        var date = new CalendarDatePicker { Header = dateLabel, Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        panel.Children.Add(date);
        ComboBox? choice = null;
        // An empty but non-null list still shows the box. Since nothing can be selected, Confirm
        // stays disabled.
        if (options is not null)
        {
            choice = new ComboBox { Header = optionLabel, ItemsSource = options, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
            panel.Children.Add(choice);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // This rule guarantees a date, and an option when options were offered, whenever Confirm
        // is pressed. That is what makes the null-forgiving read below hold.
        void Refresh() => dialog.IsPrimaryButtonEnabled = date.Date.HasValue && (choice is null || choice.SelectedItem is not null);
        date.DateChanged += (_, _) => Refresh();
        if (choice is not null) choice.SelectionChanged += (_, _) => Refresh();
        Refresh();
        if (!await ShowConfirmedAsync(dialog)) return null;
        // The date is formatted as "yyyy-MM-dd", e.g. "2024-03-05". The id is null only when no
        // option list was given.
        return (date.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (choice?.SelectedItem as Option)?.Id);
    }

    /// <summary>
    /// A picker over a known set of options — e.g. a target bank account. Returns null when
    /// cancelled.
    /// </summary>
    public static async Task<long?> AskChoiceAsync(XamlRoot root, string heading,
        IReadOnlyList<Option> options, string label)
    {
        var choice = new ComboBox
        {
            Header = label,
            ItemsSource = options,
            DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Width = 360,
        };
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = choice,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        choice.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = choice.SelectedItem is not null;
        // The cast holds because Confirm is enabled only while an item is selected.
        return await ShowConfirmedAsync(dialog) ? ((Option)choice.SelectedItem!).Id : null;
    }

    /// <summary>
    /// A picker paired with a text box, both required — for actions that pass a reason or note
    /// alongside a selection. Returns null when cancelled.
    /// </summary>
    public static async Task<(long Selection, string Text)?> AskChoiceAndTextAsync(XamlRoot root, string heading,
        IReadOnlyList<Option> options, string optionLabel, string textLabel)
    {
        var choice = new ComboBox
        {
            Header = optionLabel,
            ItemsSource = options,
            DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var text = new TextBox { Header = textLabel };
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        panel.Children.Add(choice);
        panel.Children.Add(text);
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = heading,
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Both the selection and text other than white space are required. Text is returned
        // untrimmed.
        void Refresh() => dialog.IsPrimaryButtonEnabled = choice.SelectedItem is not null && text.Text.Trim().Length > 0;
        choice.SelectionChanged += (_, _) => Refresh();
        text.TextChanged += (_, _) => Refresh();
        return await ShowConfirmedAsync(dialog) ? (((Option)choice.SelectedItem!).Id, text.Text) : null;
    }
}
