/*
 * Collects a new customer's details on one page, checks them, shows a preview for confirmation and
 * creates the customer through CreateClientApi. Option lists come from a template fetched on
 * navigation. One administrative unit box is built per level on load, and each selection refills
 * the next level and clears the deeper ones. Kin members are gathered through a dialog into a list
 * shown as removable rows. After a successful create, any pending opening forms are stored against
 * the new id and the page moves to the client view, while API, HTTP and cancellation failures go
 * to the Problem bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class CreateClientPage : Page
{
    /// <summary>
    /// Generated once per page instance and sent with every create attempt, so a retry after a
    /// failure carries the same value.
    /// </summary>
    private readonly string externalId = Guid.NewGuid().ToString();
    /// <summary>
    /// One box per administrative level, in the order the levels arrive, so a box's index here is
    /// its depth in the cascade.
    /// </summary>
    private readonly List<ComboBox> unitBoxes = new();
    private readonly List<NewKin> kin = new();
    private ClientTemplate? template;
    /// <summary>
    /// Stays null when FormCards.CanOpen is false, and OnSubmit then skips storing forms.
    /// </summary>
    private FormCards? forms;

    public CreateClientPage()
    {
        InitializeComponent();
        SubmittedOn.Date = DateTimeOffset.Now;
        // Ids matter here: IsPerson treats only id 2 as an entity.
        LegalForm.ItemsSource = new[] { new Option(1, "Person"), new Option(2, "Entity") };
        LegalForm.SelectedIndex = 0;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// The template fills every option list, as Edit Client loads its own; until it has loaded,
    /// Add Kin does nothing.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The opening forms come up blank and wait for the new customer, as on the other
        // application pages; they are stored once the customer has an id.
        if (FormCards.CanOpen)
        {
            forms = new FormCards(() => XamlRoot, "client.open", [], new FormRecord(), "", pending: true);
            FormsPanel.Children.Add(forms.View);
            // The load is not awaited, so the template fetch below starts without waiting for the
            // forms.
            _ = forms.LoadAsync();
        }
        try
        {
            template = await CreateClientApi.ClientTemplateAsync(App.Api);
            Office.ItemsSource = template.Offices;
            Staff.ItemsSource = template.Staff;
            Gender.ItemsSource = template.Genders;
            Income.ItemsSource = template.SourcesOfIncome;
            Marital.ItemsSource = template.MaritalStatuses;
            DocumentType.ItemsSource = template.DocumentTypes;
            BusinessLine.ItemsSource = template.BusinessLines;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(Message(ex));
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadAdministrativeUnits();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(Message(ex));
        }
    }

    private async Task LoadAdministrativeUnits()
    {
        var levels = await CreateClientApi.AdministrativeLevelsAsync(App.Api);
        foreach (var level in levels)
        {
            // Only the first box starts enabled, because unitBoxes is empty only while the first
            // level is processed.
            var box = new ComboBox { Header = level.Label, DisplayMemberPath = "Name", MinWidth = 320, IsEnabled = unitBoxes.Count == 0 };
            box.SelectionChanged += OnUnitChanged;
            unitBoxes.Add(box);
            AdminUnits.Children.Add(box);
        }
        if (levels.Count > 0)
        {
            // The top level is fetched by level number with no parent. Deeper levels are filled
            // only when a parent is chosen.
            unitBoxes[0].ItemsSource = await CreateClientApi.AdministrativeUnitsAsync(App.Api, null, levels[0].Level);
        }
    }

    private async void OnUnitChanged(object sender, SelectionChangedEventArgs e)
    {
        var index = unitBoxes.IndexOf((ComboBox)sender);
        // Example: with four levels and a change in box 1, boxes 2 and 3 are emptied and disabled,
        // then box 2 is refilled with children of the chosen unit.
        for (var i = index + 1; i < unitBoxes.Count; i++)
        {
            unitBoxes[i].ItemsSource = null;
            unitBoxes[i].IsEnabled = false;
        }
        // Nothing more to load after the last level, or when the selection was cleared rather than
        // made.
        if (index + 1 >= unitBoxes.Count || unitBoxes[index].SelectedItem is not Option chosen)
        {
            return;
        }
        try
        {
            // Children are fetched by parent id, with 0 passed as the level.
            unitBoxes[index + 1].ItemsSource = await CreateClientApi.AdministrativeUnitsAsync(App.Api, chosen.Id, 0);
            unitBoxes[index + 1].IsEnabled = true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(Message(ex));
        }
    }

    /// <summary>
    /// No selection also counts as a person, since a null id is not 2.
    /// </summary>
    private bool IsPerson => (LegalForm.SelectedItem as Option)?.Id != 2;

    private void OnLegalForm(object sender, SelectionChangedEventArgs e)
    {
        PersonNames.Visibility = IsPerson ? Visibility.Visible : Visibility.Collapsed;
        EntityFields.Visibility = IsPerson ? Visibility.Collapsed : Visibility.Visible;
        Gender.Visibility = PersonNames.Visibility;
        Marital.Visibility = PersonNames.Visibility;
        // Re-running the Other checks hides MaritalOther when switching to Entity, even though
        // Marital's own selection did not change.
        OnOtherChanged(sender, e);
    }

    /// <summary>
    /// Matches on the display name, so only an option named exactly "Other" shows its free-text
    /// box.
    /// </summary>
    private static bool IsOther(ComboBox box) => (box.SelectedItem as Option)?.Name == "Other";

    private void OnOtherChanged(object sender, SelectionChangedEventArgs e)
    {
        IncomeOther.Visibility = IsOther(Income) ? Visibility.Visible : Visibility.Collapsed;
        MaritalOther.Visibility = IsPerson && IsOther(Marital) ? Visibility.Visible : Visibility.Collapsed;
        BusinessOther.Visibility = IsOther(BusinessLine) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnAddKin(object sender, RoutedEventArgs e)
    {
        if (template is null)
        {
            return;
        }
        var member = await KinDialog.AskAsync(XamlRoot, template);
        // A null result means the dialog was dismissed without a member.
        if (member is null)
        {
            return;
        }
        kin.Add(member);
        ShowKin();
    }

    private void ShowKin()
    {
        // The panel is rebuilt in full from the list each time, and each Remove handler captures
        // its own member and rebuilds again afterwards.
        KinPanel.Children.Clear();
        foreach (var member in kin)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new TextBlock { Text = (member.FirstName + " " + member.LastName).Trim(), VerticalAlignment = VerticalAlignment.Center });
            var remove = new Button { Content = "Remove" };
            remove.Click += (_, _) => { kin.Remove(member); ShowKin(); };
            row.Children.Add(remove);
            KinPanel.Children.Add(row);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Frame.GoBack();

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        // The unit sent is the deepest box with a selection, or null if none: with region and
        // district chosen but town empty, the district id goes. Selections are always contiguous
        // from the top because a change clears every deeper box.
        var client = new NewClient(
            Id(Office), Surname.Text, GivenName.Text, OtherNames.Text,
            Date(DateOfBirth), Id(Gender), Id(Staff),
            Mobile.Value, Email.Text.Trim(), Id(Income), Id(Marital),
            Address.Text, Date(SubmittedOn), Id(DocumentType), DocumentKey.Text,
            IsPerson ? 1 : 2, FullName.Text, Incorp.Text,
            Id(BusinessLine), BusinessOther.Text, IsOther(BusinessLine),
            IsOther(Income), IncomeOther.Text, IsOther(Marital), MaritalOther.Text,
            unitBoxes.Select(Id).LastOrDefault(id => id is not null), kin.ToList());

        // Checks run before the confirmation dialog; all problems are joined into one message.
        var problems = CreateClientApi.Validate(client);
        if (problems.Count > 0)
        {
            Show(string.Join("; ", problems.Values));
            return;
        }
        var name = IsPerson ? GivenName.Text.Trim() + " " + Surname.Text.Trim() : FullName.Text.Trim();
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Create Customer", Preview(client, name)))
        {
            return;
        }
        // Earlier errors are hidden, and Submit stays disabled during the call so it cannot be
        // pressed twice. The finally block re-enables it on both success and failure.
        Problem.IsOpen = false;
        Submit.IsEnabled = false;
        try
        {
            var id = await CreateClientApi.CreateClientAsync(App.Api, client, externalId);
            if (forms is not null)
            {
                // Forms wait until the server has returned the new customer's id, because they are
                // stored against it.
                await forms.StoreWaitingAndReportAsync(new FormRecord(id, null, null, null));
            }
            await Dialogs.DoneAsync(XamlRoot, "Customer Created", name + " has been created.");
            Frame.Navigate(typeof(ClientViewPage), id);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(Message(ex));
        }
        finally
        {
            Submit.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the display names from the combo boxes rather than the ids held in c.
    /// </summary>
    private string Preview(NewClient c, string name)
    {
        var lines = new List<string>
        {
            "Create the customer " + name + "?", "",
            "Office: " + (Office.SelectedItem as Option)?.Name,
            "Legal Form: " + (LegalForm.SelectedItem as Option)?.Name,
            "Date of Birth: " + Display.Date(c.DateOfBirth),
            "Mobile Number: " + Display.Phone(c.MobileNo),
            "Source of Income: " + (Income.SelectedItem as Option)?.Name,
            "Address Line: " + c.Address.Trim(),
            (DocumentType.SelectedItem as Option)?.Name + ": " + c.DocumentKey.Trim(),
            "Submitted On: " + Display.Date(c.SubmittedOn),
            "Next of Kin: " + (kin.Count == 0 ? "None" : string.Join(", ", kin.Select(k => k.FirstName + " " + k.LastName)))
        };
        return string.Join("\n", lines);
    }

    private static long? Id(ComboBox box) => (box.SelectedItem as Option)?.Id;

    /// <summary>
    /// Unpicked dates become an empty string; picked ones use an invariant year-month-day format.
    /// </summary>
    private static string Date(CalendarDatePicker picker) => picker.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Server errors show their own message; network failures and cancellations get a generic
    /// connection hint.
    /// </summary>
    private static string Message(Exception ex) => ex is ApiException ? ex.Message
        : "Landedex could not be reached. Check your connection and try again.";

    private void Show(string message)
    {
        Problem.Message = message;
        Problem.IsOpen = true;
    }
}
