/*
 * Builds the Notes and Documents record lists for an entity's tabs, each wired to EntityRecordsApi
 * calls under the given path. Each RecordList is handed a loader, an empty-state message and
 * optional add, edit and delete actions. Session permissions decide whether a button label or
 * action is passed or null. Actions return true after a change is sent to the API and false when
 * the user cancels.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;

namespace BeltaTor.Controls;

public static class EntityTabs
{
    /// <summary>
    /// With no session every check is false, so no permission-gated actions are offered.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    /// <summary>
    /// Permission names join the entity text in, e.g. entity "CLIENT" checks "CREATE_CLIENTNOTE",
    /// "UPDATE_CLIENTNOTE" and "DELETE_CLIENTNOTE".
    /// </summary>
    public static RecordList Notes(Func<XamlRoot?> root, string path, string entity)
    {
        var r = new RecordList();
        r.Configure(
            () => EntityRecordsApi.NotesOfAsync(App.Api, path),
            "No notes yet.",
            Can("CREATE_" + entity + "NOTE") ? "Add Note" : null,
            async () =>
            {
                var text = await Dialogs.AskTextAsync(root(), "Add Note", "Note", "");
                if (text == null) return false;
                await EntityRecordsApi.AddNoteOnAsync(App.Api, path, text);
                return true;
            },
            Can("UPDATE_" + entity + "NOTE")
                ? async card =>
                {
                    // The card's title carries the note text, so it prefills the dialog.
                    var text = await Dialogs.AskTextAsync(root(), "Edit Note", "Note", card.Title);
                    if (text == null) return false;
                    await EntityRecordsApi.EditNoteOnAsync(App.Api, path, card.Id, text);
                    return true;
                }
                : null,
            Can("DELETE_" + entity + "NOTE")
                ? async card =>
                {
                    if (!await Dialogs.ConfirmAsync(root(), "Delete Note", "Delete this note?")) return false;
                    await EntityRecordsApi.DeleteNoteOnAsync(App.Api, path, card.Id);
                    return true;
                }
                : null,
            editButton: "Edit",
            deleteButton: "Delete");
        return r;
    }

    /// <summary>
    /// The edit slot is reused for downloading and is passed without a permission check.
    /// </summary>
    public static RecordList Documents(Func<XamlRoot?> root, string path)
    {
        var r = new RecordList();
        r.Configure(
            () => EntityRecordsApi.DocumentsOfAsync(App.Api, path),
            "No documents added yet.",
            Can("CREATE_DOCUMENT") ? "Add Document" : null,
            async () =>
            {
                var name = await Dialogs.AskTextAsync(root(), "Add Document", "Document Name", "");
                if (name == null) return false;
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                // A desktop WinUI picker must be bound to the window handle before it is shown.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window!));
                picker.FileTypeFilter.Add("*");
                var file = await picker.PickSingleFileAsync();
                if (file == null) return false;
                // The whole file is read into memory and uploaded under the user-entered name plus
                // the file's own name.
                var bytes = await File.ReadAllBytesAsync(file.Path);
                await EntityRecordsApi.UploadDocumentOnAsync(App.Api, path, name, bytes, file.Name);
                return true;
            },
            async card =>
            {
                var picker = new Windows.Storage.Pickers.FileSavePicker();
                // The saved name comes from the card's "File" field, falling back to its title.
                picker.SuggestedFileName = card.Fields.FirstOrDefault(f => f.Key == "File").Value ?? card.Title;
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window!));
                // The extension comes from that name, e.g. "report.docx" gives ".docx"; a name
                // with none falls back to ".pdf".
                picker.FileTypeChoices.Add("File", [Path.GetExtension(picker.SuggestedFileName) is { Length: > 0 } e ? e : ".pdf"]);
                var dest = await picker.PickSaveFileAsync();
                if (dest == null) return false;
                var bytes = await EntityRecordsApi.DownloadDocumentOfAsync(App.Api, path, card.Id);
                await File.WriteAllBytesAsync(dest.Path, bytes);
                // Returns false even after saving, as a download changes no records.
                return false;
            },
            Can("DELETE_DOCUMENT")
                ? async card =>
                {
                    if (!await Dialogs.ConfirmAsync(root(), "Delete Document", "Delete " + card.Title + "?")) return false;
                    await EntityRecordsApi.DeleteDocumentOnAsync(App.Api, path, card.Id);
                    return true;
                }
                : null,
            editButton: "Download",
            deleteButton: "Delete");
        return r;
    }
}
