/*
 * Builds and drives a panel of cards, one per form template offered for a step, a scope prefix or
 * a set of entity types, each with links to render the form and to manage signed copies of it.
 * LoadAsync fetches and filters the templates, then LoadCopiesAsync fetches the stored copies and
 * Build lays out the cards. Every user action on a card runs through Guard, which routes failures
 * to the shared InfoBar, and attaching or deleting reloads the copies and rebuilds. For a record
 * not yet saved, chosen files are kept in the waiting map instead of being uploaded, and
 * StoreWaitingAsync or StoreWaitingAndReportAsync must later be called with the saved record to
 * send them.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Landedex.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.Storage.Streams;
using Graphics = Windows.Graphics.Imaging;

namespace BeltaTor.Controls;

// The panel of form cards: the forms offered for a step or a record, each as a card with its
// actions.
public sealed partial class FormCards
{
    /// <summary>
    /// Static, so every card of every panel shares this brush; it colours destructive links such as
    /// Delete.
    /// </summary>
    private static readonly SolidColorBrush Danger = new(
        Windows.UI.Color.FromArgb(255, 180, 35, 24));
    // The signed-copy tints.
    private static readonly SolidColorBrush SignedTint = new(
        Windows.UI.Color.FromArgb(255, 220, 245, 228));
    private static readonly SolidColorBrush SignedText = new(
        Windows.UI.Color.FromArgb(255, 31, 122, 69));
    // A signed copy held for a record not yet saved, not yet stored.
    private static readonly SolidColorBrush WaitingTint = new(
        Windows.UI.Color.FromArgb(255, 219, 234, 254));
    private static readonly SolidColorBrush WaitingText = new(
        Windows.UI.Color.FromArgb(255, 29, 78, 216));

    /// <summary>
    /// Invoked at each dialog or preview, so the root is taken at the moment of the action rather
    /// than at construction.
    /// </summary>
    private readonly Func<XamlRoot> root;
    /// <summary>
    /// When set, it decides the offered forms in LoadAsync, ahead of scope and entityTypes.
    /// </summary>
    private readonly string step;
    private readonly IReadOnlyList<string> entityTypes;
    /// <summary>
    /// Used only when step is null: a form matches if any of its steps starts with this value
    /// followed by a dot.
    /// </summary>
    private readonly string? scope;
    /// <summary>
    /// The record that forms are prefilled from, and that signed copies are listed, attached and
    /// deleted against.
    /// </summary>
    private FormRecord record;
    private readonly string recordName;
    /// <summary>
    /// True for a record not yet saved: stored copies are not fetched, and a chosen file goes into
    /// waiting instead of being uploaded.
    /// </summary>
    private readonly bool pending;

    /// <summary>
    /// The root returned by View, holding in order the error bar, the grid of cards and the
    /// single-card border.
    /// </summary>
    private readonly StackPanel panel = new() { Spacing = 12 };
    private readonly WrapPanel grid = new() { Spacing = 12 };
    private readonly Border single = new();
    /// <summary>
    /// Show opens this bar and Guard closes it at the start of each action, so IsOpen after Guard
    /// tells whether that action failed; OfferAfterAsync relies on this.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };

    /// <summary>
    /// Empty until LoadAsync replaces it, so a Build before loading shows the no-forms text.
    /// </summary>
    private IReadOnlyList<FormTemplate> forms = [];
    /// <summary>
    /// Stored signed copies keyed by form type; they stay empty for a pending record or one with no
    /// signed target, and are reset to empty on an ApiException.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<SignedFormCopy>> copies =
        new Dictionary<string, IReadOnlyList<SignedFormCopy>>();

    // Per form type, signed copies held while the record is not yet saved, the file name kept with
    // each one. They are stored once the record is saved.
    private readonly Dictionary<string, List<(byte[] Bytes, string Name)>> waiting = [];

    /// <summary>
    /// Only stores its arguments and assembles the panel; nothing is fetched until LoadAsync is
    /// awaited.
    /// </summary>
    public FormCards(Func<XamlRoot> root, string? step,
        IReadOnlyList<string> entityTypes, FormRecord record, string recordName,
        bool pending = false, string? scope = null)
    {
        this.scope = scope;
        this.root = root;
        this.step = step;
        this.entityTypes = entityTypes;
        this.record = record;
        this.recordName = recordName;
        this.pending = pending;
        // Gives UI automation a fixed id for the card grid.
        AutomationProperties.SetAutomationId(grid, "FormCards");
        panel.Children.Add(problem);
        panel.Children.Add(grid);
        panel.Children.Add(single);
    }

    // True when the session holds READ_FORMTEMPLATE; a caller hides the panel entirely when
    // false.
    public static bool CanOpen => App.Api.Session?.Can("READ_FORMTEMPLATE")
        ?? false;

    /// <summary>
    /// The same element is returned across rebuilds, so callers add it to their page once.
    /// </summary>
    public FrameworkElement View => panel;

    // The signed copies held without a record.
    public int WaitingCount => waiting.Values.Sum(c => c.Count);

    // True when the record names a client, loan, savings or share account, so the printed form is
    // filled with its details.
    private bool CanPrefill => record is not null && (record.ClientId != null || record.LoanId != null
        || record.SavingsId != null || record.ShareId != null);

    /// <summary>
    /// With no session every permission is treated as missing, so the gated links and buttons are
    /// not added.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    // Fetch the form types and keep those offered for the step, the scope or the entity types.
    public async Task LoadAsync()
    {
        try
        {
            var all = await FormTemplatesApi.FormTemplatesAsync(App.Api);
            // Step wins over scope, and scope over entity types. Example: scope "loan" keeps an
            // active form with step "loan.disburse" but not one listing only "loanproduct.edit",
            // because the dot is part of the prefix; a form with null Steps is dropped.
            forms = step != null
                ? FormTemplatesApi.ForStep(all, step)
                : scope != null
                    ? all.Where(f => f.Active && (f.Steps?.Any(s => s.StartsWith(scope + ".",
                        StringComparison.Ordinal)) ?? false)).ToList()
                    : FormTemplatesApi.Offered(all, entityTypes);
            // Copies are requested for the forms just chosen, so this must follow the assignment
            // above.
            await LoadCopiesAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Reached only for API, HTTP and cancellation failures; other exceptions pass to the
            // caller. Build is skipped, so the grid keeps what it showed before.
            Show(ex);
        }
    }

    // Fetch the signed copies of each offered form that is signable for this record.
    private async Task LoadCopiesAsync()
    {
        // Copies are fetched only for a saved record with a signed target; otherwise copies keeps
        // its current value.
        if (!pending && FormTemplatesApi.SignedTarget(record) != null)
            try
            {
                copies = await FormTemplatesApi.SignedCopiesAsync(App.Api, record, forms);
            }
            catch (ApiException)
            {
                // An API error here is not shown: the cards are still built, just without stored
                // copies. HTTP and cancellation failures pass to the caller.
                copies = new Dictionary<string, IReadOnlyList<SignedFormCopy>>();
            }

        // Build runs on every path through this method, so a reload after a save, replace or
        // delete also redraws the cards.
        Build();
    }

    private void Show(Exception ex)
    {
        // An ApiException carries a message fit for the user; any other failure gets the generic
        // connection text.
        problem.Message = ex is ApiException ? ex.Message
            : "Landedex could not be reached. Check your connection and try again.";
        problem.IsOpen = true;
    }

    private void Build()
    {
        // Cleared first so repeated calls do not stack cards.
        grid.Children.Clear();
        if (forms.Count == 0)
        {
            grid.Children.Add(new TextBlock { Text = "No Forms Here", Opacity = 0.7 });
            return;
        }

        // The local single shadows the field, hence this.single below; the grid is taken out of
        // the panel and the card goes into the border instead.
        if (forms.Count == 1)
        {
            // One form: the card stretched across the panel in place of the grid.
            var single = Card(forms[0]);
            single.HorizontalAlignment = HorizontalAlignment.Stretch;
            panel.Children.Remove(grid);
            this.single.Child = single;
            return;
        }

        // Two or more forms: each card goes into the wrapping grid, in the order forms holds them.
        foreach (var form in forms)
            grid.Children.Add(Card(form));
    }

    // One form's card: its name and purpose, Print / View / Download of the form, and its signed
    // copies (stored or held) with what the officer's permissions allow on them.
    private FrameworkElement Card(FormTemplate form)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = form.Name, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.WrapWholeWords });
        if (form.Description.Length > 0)
            stack.Children.Add(new TextBlock { Text = form.Description, FontSize = 12, Opacity = 0.7,
                TextWrapping = TextWrapping.WrapWholeWords });
        // Label example: with a loan on the record and an empty recordName the row reads "Filled
        // for this record"; with no client, loan, savings or share id it reads "Blank form".
        var print = Row(CanPrefill ? "Filled for " + (recordName.Length > 0 ? recordName : "this record") : "Blank form");
        // The three links differ only in Render's flags: print true opens a preview ready to
        // print, download true saves the file instead of previewing.
        Link(print, "Print", () => Render(form, true, false));
        Link(print, "View", () => Render(form, false, false));
        Link(print, "Download", () => Render(form, false, true));
        stack.Children.Add(print);

        // Signed copies apply only where there is somewhere to keep them: a held record, or a
        // record with a signed target.
        if (pending || FormTemplatesApi.SignedTarget(record) != null)
        {
            // A form type missing from either map yields an empty list, so no badge or rows appear
            // for it.
            var held = waiting.GetValueOrDefault(form.FormType) ?? [];
            var stored = copies.GetValueOrDefault(form.FormType) ?? [];
            // A held file wins over stored copies for the badge, so a form with a held file shows
            // Waiting.
            if (held.Count > 0)
                stack.Children.Add(Badge("Signed Copy Waiting", WaitingTint, WaitingText));
            else if (stored.Count > 0)
                stack.Children.Add(Badge("Signed", SignedTint, SignedText));
            // Held files get no links: they exist only in memory until StoreWaitingAsync sends
            // them.
            foreach (var file in held)
                stack.Children.Add(Row(file.Name));
            foreach (var copy in stored)
            {
                var row = Row(copy.Label);
                // copy is a fresh variable on each iteration, so each link acts on its own row's
                // copy.
                Link(row, "View", () => ViewAsync(form, copy));
                if (Can("UPDATE_DOCUMENT"))
                    Link(row, "Replace", () => AttachAsync(form, copy));
                if (Can("DELETE_DOCUMENT"))
                    Link(row, "Delete", () => DeleteAsync(form, copy), danger: true);
                stack.Children.Add(row);
            }
            if (Can("CREATE_DOCUMENT"))
            {
                // Gated on CREATE_DOCUMENT; for a pending record the same button only holds the
                // chosen file.
                var attach = new Button { Content = "Attach Signed Copy" };
                // Wrapped in Guard like the links, so a failure shows in the panel's bar.
                attach.Click += async (_, _) => await Guard(() => AttachAsync(form, null));
                stack.Children.Add(attach);
            }
        }
        // MinWidth keeps each card at least 300 wide in the wrapping grid; stroke and background
        // come from the app's resources.
        return new Border
        {
            Child = stack,
            MinWidth = 300,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
        };
    }

    /// <summary>
    /// Left aligned so the pill keeps its text width instead of stretching across the card.
    /// </summary>
    private static Border Badge(string text, Brush background, Brush foreground) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 12, Foreground = foreground },
        Background = background,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(10, 3, 10, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// Column 0 takes the remaining width, with the label trimmed by an ellipsis; Link appends Auto
    /// columns to its right.
    /// </summary>
    private static Grid Row(string label)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    private void Link(Grid row, string label, Func<Task> run, bool danger = false)
    {
        var link = new HyperlinkButton { Content = label, FontSize = 12, Padding = new Thickness(6, 2, 6, 2) };
        if (danger)
            link.Foreground = Danger;
        link.Click += async (_, _) => await Guard(run);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Each link adds an Auto column and takes its index, so a row given View, Replace and
        // Delete places them in columns 1, 2 and 3.
        Grid.SetColumn(link, row.ColumnDefinitions.Count - 1);
        row.Children.Add(link);
    }

    // Run an action, report a server check, and show a connection failure instead.
    private async Task Guard(Func<Task> run)
    {
        // Closing the bar first means IsOpen afterwards reflects only this run.
        problem.IsOpen = false;
        try
        {
            await run();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
            or TaskCanceledException or IOException)
        {
            // IOException is included for file reads while attaching; any other exception passes
            // to the caller.
            Show(ex);
        }
    }

    private async Task Render(FormTemplate form, bool print, bool download)
    {
        // Prefill is decided at render time; when false no record is passed, only the template id.
        var filled = CanPrefill;
        var bytes = await FormTemplatesApi.RenderFormAsync(App.Api, form.Id, filled,
            filled ? record : null);
        // Title example: form "Loan Agreement" for record name "A-101" gives "Loan Agreement -
        // A-101"; without prefill it is the form name alone.
        var title = filled && recordName.Length > 0 ? form.Name + " - " + recordName : form.Name;
        if (download)
            await FilePreview.SaveAsAsync(title, true, bytes);
        else
            await FilePreview.ShowAsync(root(), title, true, bytes, print);
    }

    // View a signed copy: a PDF in the file preview, an image in a dialog.
    private async Task ViewAsync(FormTemplate form, SignedFormCopy copy)
    {
        var bytes = await FormTemplatesApi.DownloadSignedFormAsync(App.Api, record, copy.Id);
        // The kind is judged from the downloaded bytes, not from the label.
        if (FormTemplatesApi.SignedKind(bytes) == "pdf")
            await FilePreview.ShowAsync(root(), copy.Label.Replace(".pdf", "",
                StringComparison.OrdinalIgnoreCase), true, bytes, false);
        else
        {
            // Any non-PDF bytes are tried as an image; a null bitmap leads to the message text
            // instead of a picture.
            var preview = await ImageAsync(bytes);
            var xamlRoot = root();
            FrameworkElement image;
            if (preview != null)
            {
                image = new ScrollViewer { Content = new Image { Source = preview, Stretch = Stretch.Uniform } };
                // Sizing example: a 1000 by 700 root gives height max(320, 380) = 380 and width
                // max(480, min(980, 760)) = 760.
                image.Height = Math.Max(320, xamlRoot.Size.Height - 320);
                image.Width = Math.Max(480, Math.Min(980,
                    xamlRoot.Size.Width - 240));
            }
            else
                image = new TextBlock { Text = "This file cannot be previewed. Download it from Documents to open it.", TextWrapping = TextWrapping.Wrap };
            // The dialog's maximum width is raised to 1100 so a preview up to 980 wide fits.
            await new ContentDialog { XamlRoot = xamlRoot, Title = form.Name + " (Signed)",
                Content = image, CloseButtonText = "Close", Resources = { ["ContentDialogMaxWidth"] = 1100.0 } }.ShowAsync();
        }
    }

    private async Task DeleteAsync(FormTemplate form, SignedFormCopy copy)
    {
        // Declining returns before anything is sent.
        if (!await Dialogs.ConfirmAsync(root(), "Delete Signed Form",
                $"Delete the signed copy \"{copy.Label}\" of the {form.Name}? The form itself stays."))
            return;
        // Deleted, confirmed to the user, then the copies are reloaded so the row disappears.
        await FormTemplatesApi.DeleteSignedFormAsync(App.Api, record, copy.Id);
        await Dialogs.DoneAsync(root(), "Signed Form Deleted", "The signed copy was deleted.");
        await LoadCopiesAsync();
    }

    // Attach a signed copy, or replace one, choosing a file and asking for confirmation first.
    private async Task AttachAsync(FormTemplate form, SignedFormCopy? replace)
    {
        var xamlRoot = root();
        var pendingNote = FormTemplatesApi.SignedTarget(record);
        // Names of stored copies across all form types, handed to the checks; empty when replacing
        // or for a pending record.
        var existing = replace != null || pending ? [] : copies.Values.SelectMany(list => list)
            .Select(c => c.Name).ToList();
        // Loops only when the user chooses another file; every other path returns.
        while (true)
        {
            var path = await PickAsync();
            // A cancelled pick ends the attach without a message.
            if (path == null)
                return;
            var file = new FileInfo(path);
            // A read failure throws IOException, which Guard catches and shows.
            var bytes = await File.ReadAllBytesAsync(path);
            var kind = FormTemplatesApi.SignedKind(bytes);
            // Only JPEG and PNG are decoded, both for the preview and to give the checks a pixel
            // size; an undecodable image passes a null size.
            var bitmap = kind is "jpeg" or "png" ? await ImageAsync(bytes) : null;
            // The file is checked here, with the pixel size for an image, before anything is sent.
            var checks = FormTemplatesApi.SignedChecks(bytes, form, [..existing],
                bitmap != null ? (bitmap.PixelWidth, bitmap.PixelHeight) : ((int, int)?)null);
            var content = new StackPanel { Spacing = 4 };
            // Only failing checks are shown, as errors when they block and as warnings otherwise.
            foreach (var check in checks.Where(c => !c.Ok))
                content.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Message = check.Message,
                    Severity = check.Ok ? InfoBarSeverity.Success
                        : check.Blocks ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
                });
            var preview = new StackPanel { Spacing = 12 };
            preview.Children.Add(new TextBlock { Text = file.Name, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis });
            preview.Children.Add(content);
            // Size example: a 1200 by 900 root gives width max(640, min(980, 1000)) = 980 and
            // height max(260, 380) = 380; the preview border is 48 narrower than width.
            var width = Math.Max(640, Math.Min(980, xamlRoot.Size.Width - 200));
            var height = Math.Max(260, xamlRoot.Size.Height - 520);
            // A PDF goes into the file preview's viewer, a decoded image into a scrolling view;
            // anything else shows only the name and checks.
            if (kind == "pdf" && bytes.Length > 0)
            {
                var viewer = await FilePreview.PdfViewerAsync(
                    FormTemplatesApi.SignedName(form), bytes);
                preview.Children.Add(new Border { Child = viewer, Width = width - 48,
                    Height = height, CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"] });
            }
            else if (bitmap != null)
                preview.Children.Add(new Border { Child = new ScrollViewer
                    { Content = new Image { Source = bitmap, Stretch = Stretch.Uniform } },
                    Width = width - 48, Height = height, CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"] });

            // For a record not yet saved the file is only held; otherwise it is saved or replaces
            // the earlier copy.
            var action = pending ? "Use This File"
                : replace == null ? "Save Signed Copy" : "Replace Signed Copy";
            // The primary button is enabled only when CanSave accepts the checks, so a blocking
            // check stops saving while Choose Another File and Cancel still work.
            var decision = await new ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = (replace == null ? "Attach" : "Replace") + " Signed Copy: " + form.Name,
                Content = preview,
                PrimaryButtonText = action,
                SecondaryButtonText = "Choose Another File",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                IsPrimaryButtonEnabled = FormTemplatesApi.CanSave(checks),
                PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"],
                Resources = { ["ContentDialogMaxWidth"] = width + 48,
                    ["ContentDialogMaxHeight"] = height + 520 },
            }.ShowAsync();
            // Back to the picker, with existing unchanged.
            if (decision == ContentDialogResult.Secondary)
                continue;
            // Cancel or dismissing the dialog ends without saving.
            if (decision != ContentDialogResult.Primary)
                return;
            if (pending)
            {
                // Held against the new record: sent right after it is saved.
                waiting[form.FormType] = [(bytes, file.Name)];
                // Rebuilt so the card shows the Waiting badge and the held file name.
                Build();
                return;
            }
            var target = recordName.Length > 0 ? recordName : "this record";
            if (replace != null)
            {
                var confirmed = await Dialogs.ConfirmAsync(xamlRoot, "Replace Signed Form",
                    $"Replace the signed {form.Name} for {target} with this file? The earlier file is removed.");
                if (!confirmed)
                    return;
                // The earlier copy's id is sent with the new bytes and file name.
                await FormTemplatesApi.ReplaceSignedFormAsync(App.Api, form, record,
                    replace.Id, bytes, file.Name);
                await Dialogs.DoneAsync(xamlRoot, "Signed Form Replaced", "The signed copy was replaced.");
            }
            else
            {
                var confirmed = await Dialogs.ConfirmAsync(xamlRoot, "Save Signed Form",
                    $"Save this file as the signed {form.Name} for {target}?");
                if (!confirmed)
                    return;
                await FormTemplatesApi.AttachSignedFormAsync(App.Api, form, record, bytes, file.Name);
                await Dialogs.DoneAsync(xamlRoot, "Signed Form Saved",
                    $"The signed copy was saved under {pendingNote?.Item2}.");
            }
            // Reached only after a successful save or replace; an exception above skips this
            // reload.
            await LoadCopiesAsync();
            return;
        }
    }

    // The offer after a form is printed: attach the signed copy now, or later from the record.
    public static async Task OfferAfterAsync(Func<XamlRoot> root, string step,
        FormRecord record, string recordName)
    {
        // Returns quietly unless the session can both read templates and create documents.
        if (!CanOpen || App.Api.Session?.Can("CREATE_DOCUMENT") != true)
            return;
        // A panel that is never shown, used for loading the step's forms and for its Guard, Render
        // and AttachAsync.
        var cards = new FormCards(root, step, [], record, recordName);
        // An API or connection failure here opens the hidden bar instead of throwing and leaves
        // forms empty, so the offer ends below.
        await cards.LoadAsync();
        if (cards.forms.Count == 0)
            return;
        // Only the first form offered for the step is used.
        var form = cards.forms[0];
        var dialog = new ContentDialog
        {
            XamlRoot = root(),
            Title = form.Name,
            Content = new TextBlock { Text = "Attach the signed form now? You can also do it later from Forms.",
                TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Attach Signed Copy",
            SecondaryButtonText = "View Form",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Secondary)
        {
            // View Form opens the preview without printing, then the same dialog is shown again so
            // the user can still attach or leave.
            await cards.Guard(() => cards.Render(form, false, false));
            // The panel is not on screen, so a failure in its bar is repeated in a dialog.
            if (cards.problem.IsOpen)
                await Dialogs.DoneAsync(root(), "Could Not Complete", cards.problem.Message);
            // A second View press ends the offer, since only Primary is acted on below.
            result = await dialog.ShowAsync();
        }
        if (result == ContentDialogResult.Primary)
        {
            await cards.Guard(() => cards.AttachAsync(form, null));
            if (cards.problem.IsOpen)
                await Dialogs.DoneAsync(root(), "Could Not Complete", cards.problem.Message);
        }
    }

    // The signed copies held for a record just saved, sent now to the saved record. A copy that
    // fails stays held for the next save; the count stored and the count that failed are returned.
    public async Task<(int Stored, int Failed)> StoreWaitingAsync(FormRecord saved)
    {
        // Counts are per file, across all form types.
        var stored = 0;
        var failed = 0;
        // Only form types present in forms are visited, matched by FormType.
        foreach (var form in forms)
            foreach (var file in (waiting.GetValueOrDefault(form.FormType) ?? []).ToList())
                try
                {
                    await FormTemplatesApi.AttachSignedFormAsync(App.Api, form, saved,
                        file.Bytes, file.Name);
                    // Only a file that was sent is removed; a failed one stays in waiting for a
                    // later call.
                    waiting[form.FormType].Remove(file);
                    stored++;
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException
                    or TaskCanceledException or InvalidOperationException)
                {
                    // InvalidOperationException also counts as a failure here, beside the API,
                    // HTTP and cancellation errors.
                    failed++;
                }
        return (stored, failed);
    }

    public async Task StoreWaitingAndReportAsync(FormRecord saved)
    {
        // Nothing held: no calls and no dialog.
        if (WaitingCount == 0)
            return;
        var (_, failed) = await StoreWaitingAsync(saved);
        // Example: two held files with one failing gives "1 signed copy was not stored.";
        // successes are not reported.
        if (failed > 0)
            await Dialogs.DoneAsync(root(), "Signed Forms Not Stored",
                $"{failed} signed {(failed == 1 ? "copy was" : "copies were")} not stored. " +
                "The record was saved. Attach the signed copy again from Forms on the record.");
    }

    // Choose one PDF or image file, from a native file picker; null when cancelled.
    private static async Task<string?> PickAsync()
    {
        // The UI test's own seam: the file picker of the platform cannot be driven by the tests,
        // so a test sets the files here, in order separated by ';', and each pick takes the next
        // one.
        if (Environment.GetEnvironmentVariable("LANDEDEX_UI_TEST") == "1")
        {
            var files = Environment.GetEnvironmentVariable("LANDEDEX_UI_SIGNED_FILE");
            if (files is { Length: > 0 })
            {
                // Split with a count of 2 keeps the rest intact: "a.pdf;b.png;c.jpg" returns a.pdf
                // and leaves "b.png;c.jpg" for the next pick, and the last pick clears the
                // variable.
                var parts = files.Split(';', 2);
                Environment.SetEnvironmentVariable("LANDEDEX_UI_SIGNED_FILE",
                    parts.Length > 1 ? parts[1] : null);
                return parts[0];
            }
        }
        var picker = new FileOpenPicker();
        // A desktop WinUI picker must be tied to the window handle before it can open.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Window));
        // The filter limits the choice to PDF, JPEG and PNG; the kind is still judged from the
        // bytes after reading.
        foreach (var extension in new[] { ".pdf", ".jpg", ".jpeg", ".png" })
            picker.FileTypeFilter.Add(extension);
        var picked = await picker.PickSingleFileAsync();
        return picked?.Path;
    }

    // A bitmap for a file preview, or null for a file the image decoder cannot read.
    private static async Task<BitmapImage?> ImageAsync(byte[] bytes)
    {
        try
        {
            // The bytes are copied into an in-memory stream that the decoder and the bitmap each
            // read from the start, hence the two seeks.
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            // The decoder serves only to reject unreadable data and zero-width images before a
            // bitmap is built.
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            if (decoder.PixelWidth == 0)
                return null;
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            return image;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
        {
            // Decode failures mean no preview rather than an error.
            return null;
        }
    }
}
