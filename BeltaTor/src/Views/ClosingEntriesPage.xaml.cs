/*
 * Shows closing entries in a RecordList with add, edit and delete actions gated by
 * SetupLayout.Can. Cards are built straight from the closure records. The edit path changes only
 * the comments, prefilled from the card's own Comments field, while Add collects office, date and
 * comments in a form and checks them before calling CreateClosureAsync. Each callback returns
 * false when cancelled or rejected and true after its API call completes.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Closing entries that freeze an office's books up to their date (create, edit, delete).</summary>
public sealed partial class ClosingEntriesPage : Page
{
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true
    };

    public ClosingEntriesPage()
    {
        InitializeComponent();

        var list = new RecordList();
        list.Configure(
            async () => (await AccountingSetupApi.ClosuresAsync(App.Api)).Select(c => new RecordCard(
                c.Office,
                Array.Empty<string>(),
                SetupLayout.Fields(("Closing Date", c.ClosingDate), ("Comments", c.Comments), ("Created By", c.CreatedBy)),
                c.Id)).ToList(),
            "No closing entries yet.",
            SetupLayout.Can("CREATE_GLCLOSURE") ? "Add Closure" : null,
            Add,
            SetupLayout.Can("CREATE_GLCLOSURE") ? async card =>
            {
                // A card without a Comments field yields a default pair whose Value is null, so
                // the prompt starts empty, and a null reply is taken as cancel.
                var comments = await Dialogs.AskTextAsync(
                    XamlRoot, "Edit Closure", "Comments", card.Fields.FirstOrDefault(f => f.Key == "Comments").Value ?? "");
                if (comments is null) return false;
                await AccountingSetupApi.UpdateClosureAsync(App.Api, card.Id, comments);
                return true;
            } : null,
            SetupLayout.Can("DELETE_GLCLOSURE") ? async card =>
            {
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Closure",
                        $"Delete the closure for {card.Title}? Entries before its date can be posted again."))
                    return false;
                await AccountingSetupApi.DeleteClosureAsync(App.Api, card.Id);
                return true;
            } : null,
            "Edit", "Delete");

        Content = SetupLayout.Wrap("Closing Entries", problem, list);

        Loaded += async (_, _) => await list.ReloadAsync();
    }

    private async Task<bool> Add()
    {
        // Offices are fetched each time the form opens, before it is shown.
        var office = new ComboBox { Header = "Office", DisplayMemberPath = nameof(Option.Name), ItemsSource = await ClientsApi.OfficesAsync(App.Api) };
        var date = new CalendarDatePicker { Header = "Closing Date", Date = DateTimeOffset.Now };
        var comments = new TextBox { Header = "Comments", AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(office, "ClosureOffice");
        if (!await Dialogs.FormAsync(XamlRoot, "Create Closure", office, date, comments))
            return false;
        if (office.SelectedItem is not Option o)
        {
            await Dialogs.DoneAsync(XamlRoot, "Office Required", "Choose the office to close.");
            return false;
        }
        // A cleared date picker counts as today and so passes this check, while a date after today
        // is rejected.
        if ((date.Date?.Date ?? DateTime.Today) > DateTime.Today)
        {
            await Dialogs.DoneAsync(XamlRoot, "Date in the Future", "The closing date cannot be in the future.");
            return false;
        }
        // Uses the same today fallback as the check above, so the date sent is the one that was
        // validated.
        await AccountingSetupApi.CreateClosureAsync(App.Api, o.Id, (date.Date?.Date ?? DateTime.Today), comments.Text);
        return true;
    }
}
