/*
 * Lists the institution's documents through a RecordList that fetches them from SubscriptionApi.
 * Each card has a Download action. A Delete action appears only with the update permission, and an
 * Upload button only with the create permission. Upload and Delete return true once their server
 * call completes and false when the user backs out, while Download always returns false. Errors
 * from the first load are shown in the error bar.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>The institution's own documents, upload and download by type.</summary>
public sealed partial class SubscriptionDocumentsPage : Page
{
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true,
    };

    private readonly RecordList list = new();

    public SubscriptionDocumentsPage() => InitializeComponent();

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(list, "InstitutionDocuments");
        list.Configure(
            () => SubscriptionApi.InstitutionDocumentsAsync(App.Api),
            emptyMessage: "No documents uploaded yet.",
            addButton: ServicesLayout.Can("CREATE_SUBSCRIPTION") ? "Upload Document" : null,
            onAdd: Upload,
            onEdit: async card =>
            {
                // A stored file name, when present, names the download and gives its extension;
                // otherwise the card title is used and the file is saved as a PDF.
                var kept = card.Fields.FirstOrDefault(f => f.Key == "File").Value;
                // For example, a stored name of "permit.jpg" saves as "permit" with ".jpg", while
                // with no stored name the title is used and GetExtension receives null.
                await ReportFiles.SaveAsync(kept is { Length: > 0 } ? Path.GetFileNameWithoutExtension(kept) : card.Title,
                    true, () => SubscriptionApi.DownloadInstitutionDocumentAsync(App.Api, card.Id), Path.GetExtension(kept));
                // A download does not alter the list, so it reports false.
                return false;
            },
            onDelete: !ServicesLayout.Can("UPDATE_SUBSCRIPTION") ? null : async card =>
            {
                // Declining the confirmation returns false before any request is made.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Document", $"Delete the {card.Title}?")) return false;
                await SubscriptionApi.DeleteInstitutionDocumentAsync(App.Api, card.Id);
                return true;
            },
            editButton: "Download",
            deleteButton: "Delete");

        Content = ServicesLayout.Wrap("Documents", problem, list);
        // Only errors from this first load are caught here.
        try { await list.ReloadAsync(); }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, error);
        }
    }

    private async Task<bool> Upload()
    {
        // The labels follow the order of DocumentTypes, so the selected index also picks the type
        // value, and index 0 preselects the first type.
        var type = new ComboBox
        {
            Header = "Document Type",
            ItemsSource = SubscriptionApi.DocumentTypes.Select(t => t.Label).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var replace = new CheckBox { Content = "Replace the current file of this type" };
        // Cancelling this dialog stops before the file picker opens.
        if (!await Dialogs.FormAsync(XamlRoot, "Upload Document", type, replace)) return false;

        var file = await ServicesLayout.PickFileAsync(".pdf", ".jpg", ".jpeg", ".png");
        // A cancelled picker gives null, which fails the positional pattern and returns false, and
        // otherwise the tuple is split into bytes and name.
        if (file is not var (bytes, name)) return false;

        // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, so the first type is
        // used. IsChecked is a nullable bool, so only a checked box requests replacement.
        await SubscriptionApi.UploadInstitutionDocumentAsync(App.Api,
            SubscriptionApi.DocumentTypes[Math.Max(0, type.SelectedIndex)].Value,
            bytes, name, replace.IsChecked == true);
        // The confirmation names the uploaded file by its picked name.
        await Dialogs.DoneAsync(XamlRoot, "Document Uploaded", $"{name} was uploaded.");
        return true;
    }
}
