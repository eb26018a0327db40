/*
 * Runs the page for creating or editing one general ledger account, with the layout built in code
 * rather than markup. On navigation it reads a GlFormRef, loads a template of types, usages, and
 * per-type parent and tag lists, then either fills the fields from an existing account or presets
 * and locks the type. Choosing a type repopulates the parent and tag boxes from the shared
 * template, so nothing is scoped until the template has loaded. Submit gathers the selections into
 * a GlForm, validates it locally, then updates or creates the account, and reports any failure in
 * the shared InfoBar.
 */
using Landedex.Core;

using BeltaTor.Controls;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Automation;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Navigation;



namespace BeltaTor.Views;

/// <summary>Navigation parameter: edit an account, or pre-select a parent or account type.</summary>
public sealed record GlFormRef(long? EditId = null, long? ParentId = null, long? TypeId = null);

/// <summary>Create or edit a chart-of-accounts entry (Create GL Account / Edit GL Account form).</summary>
public sealed partial class GlAccountFormPage: Page
{
    /// <summary>
    /// Filled from template.Types; changing its selection repopulates the parent and tag boxes.
    /// </summary>
    private readonly ComboBox type = new()
    {
        Header = "Account Type", Width = 320, DisplayMemberPath = "Name",
    };

    private readonly TextBox name = new()
    {
        Header = "Account Name", Width = 320,
    };

    private readonly ComboBox usage = new()
    {
        Header = "Account Usage", Width = 320, DisplayMemberPath = "Name",
    };

    private readonly TextBox code = new()
    {
        Header = "GL Code", Width = 320,
    };

    /// <summary>
    /// Its ItemsSource is replaced on every type change, so it stays empty until a type is chosen.
    /// </summary>
    private readonly ComboBox parent = new()
    {
        Header = "Parent", Width = 320, DisplayMemberPath = "Name",
        PlaceholderText = "None",
    };

    private readonly ComboBox tag = new()
    {
        Header = "Tag", Width = 320, DisplayMemberPath = "Name", PlaceholderText = "None",
    };

    /// <summary>
    /// Starts checked for new accounts; editing overwrites it with the stored value.
    /// </summary>
    private readonly CheckBox manual = new()
    {
        Content = "Manual Entries Allowed", IsChecked = true,
    };

    private readonly TextBox description = new()
    {
        Header = "Description", Width = 660, AcceptsReturn = true, MinHeight = 70,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The only error display on the page; both Show overloads write to it and open it.
    /// </summary>
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error, IsClosable = true,
    };

    private readonly Button submit = new()
    {
        Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"],
    };

    /// <summary>
    /// Stays null until the template request succeeds, and TypeChanged ignores selections made
    /// before then.
    /// </summary>
    private GlTemplate? template;
    /// <summary>
    /// The default means create mode with nothing preselected, until OnNavigatedTo replaces it.
    /// </summary>
    private GlFormRef target = new();

    public GlAccountFormPage()
    {
        InitializeComponent();
        // Test-automation ids for the form's controls
        AutomationProperties.SetAutomationId(name, "GlFormName");
        AutomationProperties.SetAutomationId(code, "GlFormCode");
        AutomationProperties.SetAutomationId(type, "GlFormType");
        AutomationProperties.SetAutomationId(usage, "GlFormUsage");
        AutomationProperties.SetAutomationId(submit, "GlFormSubmit");
        // Choosing a type re-scopes the candidate list of parent accounts and the
        // tags available to it.
        type.SelectionChanged += (_, _) =>
            TypeChanged(null, null);
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // A missing or differently typed parameter falls back to create mode with no presets.
        target = e.Parameter as GlFormRef ?? new GlFormRef();
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        // Assigning Content here replaces whatever the page held with the code-built layout.
        Content = new ScrollViewer { Content = new StackPanel
        {
            Spacing = 14, Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new TextBlock
                {
                    Text = target.EditId is null
                        ? "Create GL Account" : "Edit GL Account",
                    Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
                },
                problem,
                new VariableSizedWrapGrid
                {
                    Orientation = Orientation.Horizontal,
                    ItemWidth = 340, ItemHeight = 72, MaximumRowsOrColumns = 2,
                    Children = { type, name, usage, code, parent, tag },
                },
                manual,
                description,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, submit } },
            },
        } };
        try
        {
            // The template must be stored before any Select on the type box, because that
            // selection triggers TypeChanged, which reads it.
            template = await GlAccountsApi.GlTemplateAsync(App.Api);
            type.ItemsSource = template.Types;
            usage.ItemsSource = template.Usages;
            if (target.EditId is { } id)
            {
                var account = await GlAccountsApi.GlAccountAsync(App.Api, id);
                // This selection fires SelectionChanged, which calls TypeChanged(null, null) and
                // clears parent and tag. The explicit call on the next line then reselects the
                // account's own parent and tag, so the order of these two lines matters.
                Select(type, account.TypeId);
                TypeChanged(account.ParentId, account.TagId);
                name.Text = account.Name;
                code.Text = account.Code;
                Select(usage, account.UsageId);
                manual.IsChecked = account.ManualEntries;
                description.Text = account.Description;
            }
            else if (target.TypeId is { } typeId)
            {
                // A preset ParentId is applied only when a TypeId is also given. The type is then
                // locked so the preset parent stays valid.
                Select(type, typeId);
                TypeChanged(target.ParentId, null);
                type.IsEnabled = false;
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
    }

    /// <summary>After a type change, narrows parents and tags to the chosen type's lists.</summary>
    private void TypeChanged(long? parentId, long? tagId)
    {
        // Returns when the template has not loaded or no type is selected, leaving the parent and
        // tag lists as they were.
        if (template is not { } columns
            || type.SelectedItem is not Option selectedType)
        {
            return;
        }

        // A type with no entry in the template's lookup gets an empty list instead of failing.
        parent.ItemsSource = columns.Parents.GetValueOrDefault(selectedType.Id, []);
        tag.ItemsSource = columns.Tags.GetValueOrDefault(selectedType.Id, []);
        // Runs after the new lists are assigned, so the ids are looked up among the new type's
        // options. A null or unmatched id clears the selection.
        Select(parent, parentId);
        Select(tag, tagId);
    }

    /// <summary>
    /// Both a null id and an id absent from the items produce no selection. For example, id 7 among
    /// options 3 and 5 sets SelectedItem to null.
    /// </summary>
    private static void Select(ComboBox box, long? id) => box.SelectedItem = id is null
        ? null : (box.ItemsSource as IEnumerable<Option>)?.FirstOrDefault(option => option.Id == id);

    private async Task Submit()
    {
        // Empty combo boxes give null ids, and an indeterminate checkbox counts as false.
        var form = new GlForm
        {
            TypeId = (type.SelectedItem as Option)?.Id,
            Name = name.Text,
            UsageId = (usage.SelectedItem as Option)?.Id,
            GlCode = code.Text,
            ParentId = (parent.SelectedItem as Option)?.Id,
            TagId = (tag.SelectedItem as Option)?.Id,
            ManualEntries = manual.IsChecked ?? false,
            Description = description.Text,
        };
        // Validation happens before any network call; all problems are joined into one
        // space-separated message.
        var problems = GlAccountsApi.Validate(form);
        if (problems.Count > 0)
        {
            Show(string.Join(" ", problems));
            return;
        }

        // Disabled while the request is pending so repeated clicks cannot send it twice. The
        // finally block re-enables it whether the request succeeds or fails.
        submit.IsEnabled = false;
        try
        {
            if (target.EditId is { } id)
            {
                // Editing returns to the previous page
                await GlAccountsApi.UpdateGlAccountAsync(App.Api, id, form);
                await Dialogs.DoneAsync(
                    XamlRoot, "GL Account Updated", $"{form.Name.Trim()} was saved.");
                Frame.GoBack();
            }
            else
            {
                var createdId = await GlAccountsApi.CreateGlAccountAsync(App.Api, form);
                await Dialogs.DoneAsync(
                    XamlRoot, "GL Account Created", $"{form.Name.Trim()} was created.");
                // Create replaces itself with the new account's page
                Frame.Navigate(typeof(GlAccountPage), createdId);
                // After Navigate, the last back-stack entry is this form. With a stack of [list,
                // form], removing it leaves [list], so Back from the new account skips the form.
                if (Frame.BackStack.Count > 0)
                {
                    Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
                }
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }

    /// <summary>
    /// The server's message is shown as-is for API errors. Connection failures and timeouts get a
    /// fixed message instead.
    /// </summary>
    private void Show(Exception ex) => Show(
        ex is ApiException ? ex.Message
            : "Landedex could not be reached. Check your connection and try again.");

    private void Show(string message)
    {
        problem.Message = message;
        problem.IsOpen = true;
    }
}
