/*
 * Builds, in code, a page for creating or editing a tax group: a name plus a list of tax component
 * lines, each with a start date. Navigation supplies an optional id, and Load builds the layout,
 * fills the component choices and, when editing, loads the existing group into the shared lines
 * list. Render redraws the rows from that list after every change. Submit validates the name and
 * lines, then sends a create or an update request. API, HTTP and cancellation errors are shown in
 * the InfoBar instead of being thrown.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class TaxGroupFormPage : Page
{
    private readonly TextBox name;
    private readonly ComboBox component;
    private readonly CalendarDatePicker start;
    private readonly StackPanel rows;
    private readonly InfoBar problem;
    private readonly Button submit;
    /// <summary>
    /// The only source for both the rows on screen and what Submit sends, so every change to it
    /// must be followed by Render.
    /// </summary>
    private readonly List<TaxGroupLine> lines = new();
    /// <summary>
    /// Null means create mode; a value means editing the group with that id.
    /// </summary>
    private long? editId;

    public TaxGroupFormPage()
    {
        name = new TextBox { Header = "Name", Width = 320 };

        component = new ComboBox { Header = "Tax Component", Width = 320, DisplayMemberPath = "Name" };

        start = new CalendarDatePicker { Header = "Start Date", Width = 200, Date = DateTimeOffset.Now };

        rows = new StackPanel { Spacing = 8 };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        submit = FormLayout.Submit();
        submit.Click += async (_, _) => await Submit();

        InitializeComponent();

        AutomationProperties.SetAutomationId(name, "TaxGroupName");
        AutomationProperties.SetAutomationId(component, "TaxGroupComponent");
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await Load(e);
    }

    private async Task Load(NavigationEventArgs e)
    {
        // A missing parameter, or one that is not a long, gives null, so the page opens in create
        // mode.
        editId = e.Parameter as long?;

        var add = new Button { Content = "Add", VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(add, "TaxGroupAdd");
        add.Click += (_, _) =>
        {
            // A line needs a selected Option; choosing the same component again adds a second
            // line, and a cleared start picker gives a null StartDate.
            if (component.SelectedItem is not Option group)
            {
                FormLayout.Show(problem, "Choose a tax component to add.");
                return;
            }

            lines.Add(new TaxGroupLine
            {
                ComponentId = group.Id,
                ComponentName = group.Name,
                StartDate = start.Date?.Date,
            });
            Render();
        };

        var adding = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { component, start, add } };

        // The title depends on the mode.
        Content = FormLayout.Build(
            editId is null ? "Create Tax Group" : "Edit Tax Group",
            problem,
            submit,
            Frame.GoBack,
            name,
            new TextBlock { Text = "Tax Components", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
            adding,
            rows);

        try
        {
            // If loading the choices fails, the edit data is not loaded and the error is shown
            // instead.
            component.ItemsSource = await TaxesApi.TaxComponentChoicesAsync(App.Api);
            if (editId is long id)
            {
                var (group, taxes) = await TaxesApi.TaxGroupForEditAsync(App.Api, id);
                // The first element of the returned tuple fills the name box, and the second
                // supplies the existing lines.
                name.Text = group;
                lines.AddRange(taxes);
                Render();
            }
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
    }

    private void Render()
    {
        // Every row is rebuilt from scratch, and each handler captures its own row object, so
        // Remove and DateChanged act on the right line.
        rows.Children.Clear();
        foreach (var row in lines)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            panel.Children.Add(new TextBlock { Text = row.ComponentName, Width = 320, VerticalAlignment = VerticalAlignment.Center });
            // The date uses the format d MMM yyyy, with no leading zero on the day; a null
            // StartDate shows an empty cell.
            panel.Children.Add(new TextBlock { Text = row.StartDate is null ? "" : $"From {row.StartDate:d MMM yyyy}", Width = 150, VerticalAlignment = VerticalAlignment.Center });
            // Lines without an AssociationId were added on this page and can be removed. Lines
            // that have one came from the edit load and can only get an end date, which is written
            // straight back into the line.
            if (row.AssociationId is null)
            {
                var remove = new Button { Content = "Remove" };
                remove.Click += (_, _) => { lines.Remove(row); Render(); };
                panel.Children.Add(remove);
            }
            else
            {
                var end = new CalendarDatePicker { PlaceholderText = "End Date", Width = 200 };
                if (row.EndDate is { } date)
                {
                    end.Date = new DateTimeOffset(date);
                }
                end.DateChanged += (_, e) => row.EndDate = e.NewDate?.Date;
                panel.Children.Add(end);
            }

            rows.Children.Add(panel);
        }
    }

    private async Task Submit()
    {
        // ValidateGroup returns messages; any message blocks sending, and all of them are joined
        // with spaces.
        var input = TaxesApi.ValidateGroup(name.Text, lines);
        if (input.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", input));
            return;
        }

        // The button stays disabled while the request runs so a second click cannot send it twice;
        // finally re-enables it whether the request succeeds or fails.
        submit.IsEnabled = false;
        try
        {
            // Editing returns to the previous page, while creating opens the new group through the
            // id the server returned.
            if (editId is long id)
            {
                await TaxesApi.UpdateTaxGroupAsync(App.Api, id, name.Text, lines);
                await Dialogs.DoneAsync(XamlRoot, "Tax Group Updated", name.Text.Trim() + " was saved.");
                Frame.GoBack();
                return;
            }

            var newId = await TaxesApi.CreateTaxGroupAsync(App.Api, name.Text, lines);
            await Dialogs.DoneAsync(XamlRoot, "Tax Group Created", name.Text.Trim() + " was created.");
            FormLayout.OpenCreated(Frame, ProductCatalog.TaxGroups, newId);
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }
}
