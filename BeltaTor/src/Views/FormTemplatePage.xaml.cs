/*
 * Shows one form template on a page, read-only or editable depending on the Edit flag of the
 * navigation parameter. OnNavigatedTo fetches the template, and the insertable fields only when
 * editing, then Build lays out the controls from the loaded form and starts LoadEditor. LoadEditor
 * hosts the wording as HTML in a WebView2, which the page drives through Run. The editorReady flag
 * gates every script call, and Save compares the current wording with loadedWording. Save
 * validates the input, skips the server when nothing changed, asks for confirmation, then updates
 * and goes back.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml.Media;

namespace BeltaTor.Views;

/// <summary>
/// A form template, its details and wording, on one page, for viewing
/// or for editing.
/// </summary>
public sealed partial class FormTemplatePage : Page
{
    /// <summary>
    /// Set from the navigation parameter; its Edit flag decides between viewing and editing and is
    /// reused by the Edit button to open the same form for editing.
    /// </summary>
    private FormTemplateRef target;
    /// <summary>
    /// Null until the first fetch succeeds; Build and the handlers it wires up dereference it with
    /// the null-forgiving operator, so they run only after a successful load.
    /// </summary>
    private FormTemplate? form;

    /// <summary>Whether the wording editor is loaded and ready.</summary>
    private bool editorReady;
    /// <summary>
    /// These controls are created once per page and are placed again on each Build, so Build must
    /// first detach them from their old parents.
    /// </summary>
    private readonly StackPanel body = new()
    {
        Spacing = 14,
        Padding = new Thickness(24),
        MaxWidth = 980,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    /// <summary>
    /// Shared error banner for load, action and save failures; Build adds it under the title so
    /// messages appear near the top.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly TextBox name = new() { Header = "Form Name", MaxLength = 120 };
    private readonly TextBox category = new() { Header = "Category", IsReadOnly = true };
    private readonly TextBox usedFor = new() { Header = "Used For", IsReadOnly = true };
    private readonly ToggleSwitch inUse = new()
    {
        Header = "In Use",
        OnContent = "In Use",
        OffContent = "Not In Use",
    };

    /// <summary>The wording editor, a live page for display and editing.</summary>
    private readonly WebView2 editor = new() { Height = 520 };
    /// <summary>
    /// Each field button gets a fixed 196 by 40 cell, so long labels wrap to the next row rather
    /// than stretching the grid.
    /// </summary>
    private readonly VariableSizedWrapGrid fieldButtons = new()
    {
        Orientation = Orientation.Horizontal,
        ItemHeight = 40,
        ItemWidth = 196,
    };

    /// <summary>The wording as the editor gave it, for spotting changes.</summary>
    private string loadedWording = "";
    public FormTemplatePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A missing session yields null, which the comparison turns into false, so no permission is
    /// granted without a session.
    /// </summary>
    private static bool Can(string permission) =>
        App.Api.Session?.Can(permission) == true;
    private bool Viewing => !target.Edit;

    /// <summary>Loads the form, then shows it.</summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The cast throws if the page is navigated to with any other parameter type.
        target = (FormTemplateRef)e.Parameter;
        AutomationProperties.SetAutomationId(name, "FormName");
        AutomationProperties.SetAutomationId(inUse, "FormInUse");
        AutomationProperties.SetAutomationId(editor, "FormWording");
        AutomationProperties.SetAutomationId(fieldButtons, "FormFields");
        // Replaces the page content with the scrolling body, so everything below is built in code
        // rather than in markup.
        Content = new ScrollViewer { Content = body };
        body.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 320,
            HorizontalAlignment = HorizontalAlignment.Left });
        try
        {
            Task<FormTemplate> formTask = FormTemplatesApi.FormTemplateAsync(App.Api, target.Id);
            // Fields are only needed for the insert buttons, so viewing skips that request and
            // uses an empty list in its place.
            Task<IReadOnlyList<KeyValuePair<string, string>>> fieldsTask = Viewing
                ? Task.FromResult<IReadOnlyList<KeyValuePair<string, string>>>(Array.Empty<KeyValuePair<string, string>>())
                : FormTemplatesApi.FormFieldsAsync(App.Api);
            // Both requests run at once; awaiting WhenAll means either failure surfaces here and
            // is caught below.
            await Task.WhenAll(formTask, fieldsTask);
            form = formTask.Result;
            // Build clears the progress bar along with the rest of the body before laying out the
            // page.
            Build(FormTemplatesApi.FieldsFor(form, fieldsTask.Result));
        }
        catch (Exception error) when (
            error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Drops the progress bar so only the error banner remains when loading fails.
            body.Children.Clear();
            body.Children.Add(problem);
            FormLayout.Show(problem, error);
        }
    }

    /// <summary>The page, whether for viewing or for editing.</summary>
    private void Build(IReadOnlyList<KeyValuePair<string, string>> fields)
    {
        // A XAML element can have only one parent, so the editor is unhooked from the Border of a
        // previous Build before a new Border takes it.
        if (editor.Parent is Border holder) holder.Child = null;
        // The previous Columns grid holds category, usedFor and inUse; clearing it frees all three
        // to be placed in the new grid.
        if (inUse.Parent is Panel row) row.Children.Clear();
        body.Children.Clear();
        var toolbar = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        toolbar.Children.Add(back);
        // The action buttons exist only in view mode; editing uses Cancel and Save at the bottom
        // instead.
        if (Viewing) toolbar.Children.Add(ViewActions());
        body.Children.Add(toolbar);
        var titleText = new TextBlock
        {
            Text = Viewing ? form!.Name : "Edit Form: " + form!.Name,
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetAutomationId(titleText, "FormTitle");
        var title = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { titleText },
        };
        var kind = new TextBlock
        {
            Text = form.Wording,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.85,
        };
        AutomationProperties.SetAutomationId(kind, "FormWordingKind");
        title.Children.Add(kind);
        body.Children.Add(title);
        // An empty description adds no line at all, rather than an empty block.
        if (form.Description.Length > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = form.Description,
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // The banner is added again because body was cleared above; its open state and message
        // carry over between builds.
        body.Children.Add(problem);

        name.Text = form.Name;
        name.IsReadOnly = Viewing;
        category.Text = form.Category;
        usedFor.Text = form.UsedFor;
        inUse.IsOn = form.Active;
        inUse.IsEnabled = !Viewing;

        body.Children.Add(name);
        // Three items give three star columns, each taking a third of the width after the 16-pixel
        // spacing.
        body.Children.Add(Columns(category, usedFor, inUse));
        body.Children.Add(new TextBlock
        {
            Text = "Wording", Opacity = 0.75, FontSize = 12,
        });
        // The formatting toolbar only makes sense when the editor is content-editable, so it
        // appears only when editing.
        if (!Viewing) body.Children.Add(Toolbar());
        body.Children.Add(new Border
        {
            Child = editor,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
        });
        // Fire-and-forget: layout finishes at once, and LoadEditor reports its own failures
        // through the banner.
        _ = LoadEditor();

        // View mode ends here, without field buttons or Save.
        if (Viewing) return;
        if (fields.Count > 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Insert a Field", Opacity = 0.75, FontSize = 12,
            });
            // The grid is reused across builds, so old buttons are removed before the current
            // field list is added.
            fieldButtons.Children.Clear();
            foreach (var field in fields)
            {
                var button = new Button { Content = field.Value, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
                // The tooltip shows the placeholder text a click inserts, the field key wrapped in
                // double braces.
                ToolTipService.SetToolTip(button, "{{" + field.Key + "}}");
                // Serializing makes a JavaScript string literal with quotes escaped; for a key
                // Owner the script becomes insertField("{{Owner}}").
                button.Click += async (_, _) =>
                    await Run("insertField(" + JsonSerializer.Serialize("{{" + field.Key + "}}") + ")");
                fieldButtons.Children.Add(button);
            }
            body.Children.Add(fieldButtons);
        }

        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        var save = FormLayout.Submit();
        save.Click += async (_, _) => await Save();
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, save },
        });
    }

    /// <summary>Side by side inputs, dividing the width between them.</summary>
    private static Grid Columns(params FrameworkElement[] items)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        // Each item gets its own equal star column at the same index, in the order passed in.
        for (var i = 0; i < items.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            items[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(items[i], i);
            grid.Children.Add(items[i]);
        }
        return grid;
    }

    /// <summary>Formatting buttons that drive the editor.</summary>
    private StackPanel Toolbar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        void Add(string label, string script)
        {
            var button = new Button { Content = label };
            // Spaces are removed from the label, so Section Heading gets the id
            // FormToolSectionHeading.
            AutomationProperties.SetAutomationId(button, "FormTool" + label.Replace(" ", ""));
            button.Click += async (_, _) => await Run(script);
            bar.Children.Add(button);
        }
        // Each script calls one of the functions defined in the page that EditorPage builds.
        Add("Paragraph", "block('p')");
        Add("Section Heading", "block('h3')");
        Add("Bold", "cmd('bold')");
        Add("Italic", "cmd('italic')");
        Add("Underline", "cmd('underline')");
        Add("Bulleted List", "cmd('insertUnorderedList')");
        Add("Numbered List", "cmd('insertOrderedList')");
        Add("Undo", "cmd('undo')");
        Add("Redo", "cmd('redo')");
        return bar;
    }

    /// <summary>Buttons shown when viewing a form.</summary>
    private StackPanel ViewActions()
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Failures in any action are caught per click and shown in the banner, so one failed
        // action leaves the page usable.
        void Add(string label, Func<Task> run, bool accent = false)
        {
            var button = new Button { Content = label };
            if (accent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            AutomationProperties.SetAutomationId(button, "Form" + label.Replace(" ", ""));
            button.Click += async (_, _) =>
            {
                try { await run(); }
                catch (Exception error) when (
                    error is ApiException or HttpRequestException or TaskCanceledException)
                {
                    FormLayout.Show(problem, error);
                }
            };
            actions.Children.Add(button);
        }
        Add("Preview Form", async () =>
        {
            await FilePreview.ShowAsync(XamlRoot!, form!.Name, true,
                await FormTemplatesApi.RenderFormAsync(App.Api, form.Id, false, null));
        });
        // Reset is offered only for a customised form and only when the session holds the reset
        // permission.
        if (form!.Customised && Can("RESET_FORMTEMPLATE"))
        {
            Add("Reset to Starter", async () =>
            {
                if (!await Dialogs.ConfirmAsync(XamlRoot!, "Reset to Starter",
                    "Put Landedex's starter wording back on \""
                    + form.Name + "\"? Your changes to the wording are lost."))
                    return;
                await FormTemplatesApi.ResetFormTemplateAsync(App.Api, form.Id);
                await Dialogs.DoneAsync(XamlRoot!, "Form Reset",
                    "\"" + form.Name + "\" has Landedex's starter wording again.");
                // The form is fetched again so the rebuilt page shows the wording the server now
                // holds.
                form = await FormTemplatesApi.FormTemplateAsync(App.Api, form.Id);
                // An empty field list is enough because this path runs in view mode, where fields
                // are never shown.
                Build([]);
            });
        }
        if (Can("UPDATE_FORMTEMPLATE"))
            Add("Edit", () =>
            {
                // A copy of the reference with Edit set opens a new page instance in edit mode,
                // leaving this view page on the back stack.
                Frame.Navigate(typeof(FormTemplatePage), target with { Edit = true });
                return Task.CompletedTask;
            }, true);
        return actions;
    }

    /// <summary>
    /// Loads the wording into the editor. The page supplies its own style
    /// sheet, not the one producing the printed wording, so guidance text,
    /// tables and captions are all there to edit.
    /// </summary>
    private async Task LoadEditor()
    {
        // Cleared first so that Run returns nothing and navigation is not blocked while the new
        // page loads.
        editorReady = false;
        try
        {
            await editor.EnsureCoreWebView2Async();
            editor.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The browser context menu is kept only while editing, where it offers clipboard
            // actions.
            editor.CoreWebView2.Settings.AreDefaultContextMenusEnabled = !Viewing;
            // The first navigation, the wording itself, happens while editorReady is false and
            // passes; any later navigation, such as a clicked link, is cancelled.
            editor.CoreWebView2.NavigationStarting += (_, args) =>
            {
                // A link dropped by the wording moves nowhere in the app.
                if (editorReady) args.Cancel = true;
            };
            // Marking the request handled stops links from opening new windows.
            editor.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
            // NavigateToString returns before the page is built, and a script run
            // then lands on a page with no method on it.
            var done = new TaskCompletionSource();
            // The handler is added before NavigateToString so the completion cannot be missed.
            editor.NavigationCompleted += Done;
            void Done(WebView2 _, CoreWebView2NavigationCompletedEventArgs __) => done.TrySetResult();
            editor.NavigateToString(EditorPage(
                FormTemplatesApi.SafeBody(form!.Body), !Viewing));
            await done.Task;
            // Removed once done so later navigations do not touch this completion source.
            editor.NavigationCompleted -= Done;
            editorReady = true;
            // The HTML is read back from the editor rather than taken from form.Body, so later
            // comparisons use the same browser-normalised form.
            string json = await Run("wording()");
            // ExecuteScriptAsync returns a JSON-encoded value; a null result maps to an empty
            // string.
            loadedWording = JsonSerializer.Deserialize<string>(json) ?? "";
        }
        catch (Exception error) when (
            error is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            FormLayout.Show(problem, "The wording could not be shown on this computer. "
                + "Use Preview Form to read it.");
        }
    }

    /// <summary>
    /// Wording is placed into the div as raw HTML; contenteditable is true only when editable is
    /// set.
    /// </summary>
    private static string EditorPage(string wording, bool editable)
    {
        // In this raw string, double braces interpolate and single braces stay literal, which
        // keeps the CSS and script intact.
        return $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><style>
            html,body{margin:0;height:100%;background:#fff}
            #e{box-sizing:border-box;min-height:100%;padding:18px 22px;outline:none;font:14px/1.55 'Segoe UI',Arial,sans-serif;color:#1f2937}
            h3,h4{font-size:14px;margin:16px 0 8px;padding:6px 10px;background:#eef3ef;border-left:4px solid #6b9e78}
            table{border-collapse:collapse;width:100%;margin:6px 0 10px}
            th,td{border:1px solid #cbd0d7;padding:6px 8px;text-align:left;vertical-align:top;min-height:22px;height:22px}
            th{background:#f6f7f9;font-size:12.5px;color:#4b5563;width:25%}
            p{margin:0 0 8px} ul,ol{margin:0 0 8px 22px;padding:0}
            </style></head><body><div id="e" contenteditable="{{(editable ? "true" : "false")}}">{{wording}}</div><script>
            const e=document.getElementById('e');
            function cmd(name){e.focus();document.execCommand(name,false,null)}
            function block(tag){e.focus();document.execCommand('formatBlock',false,tag)}
            function insertField(text){e.focus();document.execCommand('insertText',false,text)}
            function wording(){return e.innerHTML}
            </script></body></html>
            """;
    }

    /// <summary>Runs a script in the editor and gives the JSON back.</summary>
    private async Task<string> Run(string script)
    {
        // Before the editor is ready, scripts are skipped and an empty string comes back.
        if (!editorReady) return "";
        return await editor.CoreWebView2.ExecuteScriptAsync(script);
    }

    /// <summary>Saves the name, flag and wording.</summary>
    private async Task Save()
    {
        // Clears any earlier message so only this attempt's outcome is shown.
        problem.IsOpen = false;
        if (name.Text.Trim().Length == 0)
        {
            FormLayout.Show(problem, "Form Name is required.");
            return;
        }
        // Without the editor no wording can be read, so saving waits rather than sending an empty
        // body.
        if (!editorReady)
        {
            FormLayout.Show(problem, "The wording is still loading. Try again in a moment.");
            return;
        }
        string json = await Run("wording()");
        string wording = JsonSerializer.Deserialize<string>(json) ?? "";
        if (wording.Trim().Length == 0)
        {
            FormLayout.Show(problem, "Wording is required.");
            return;
        }
        // If the editor's HTML matches what it gave on load, the stored body is sent instead, so
        // wording the browser merely reformatted does not count as a change.
        if (wording == loadedWording)
            wording = form!.Body;

        // When the name, flag and wording all match the form, nothing is sent and the page just
        // closes.
        if (FormTemplatesApi.Changes(form!, name.Text, inUse.IsOn, wording).Count == 0)
        {
            Frame.GoBack();
            return;
        }
        if (!await Dialogs.ConfirmAsync(XamlRoot!, "Update Form",
            "Save the changes to \"" + form.Name + "\"?")) return;

        try
        {
            // On success the page returns; on failure it stays open with the edits in place and
            // the error shown.
            await FormTemplatesApi.UpdateFormTemplateAsync(App.Api, form,
                name.Text, inUse.IsOn, wording);
            await Dialogs.DoneAsync(XamlRoot!, "Form Updated",
                "\"" + name.Text.Trim() + "\" has been updated.");
            // Returns to the page that opened the editor, which may still show the older details.
            Frame.GoBack();
        }
        catch (Exception error) when (
            error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
    }
}
