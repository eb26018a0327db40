/*
 * Builds the whole AML page in code when it is navigated to: a CTR date-range download shown only
 * with the EXPORT_SACCOAML permission, a list of suspicious activity reports and a list of
 * exported files, then loads both lists at once. Both downloads go through Save, which fetches the
 * bytes before showing a save picker and routes API, HTTP and cancellation errors to the error bar
 * and success to the done bar. The public static ReportAsync collects a report in a dialog,
 * validates it, asks for confirmation and posts it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BeltaTor.Controls;
using Landedex.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace BeltaTor.Views;

/// <summary>
/// AML reporting (Organization, behind `EXPORT_SACCOAML`): exportable cash transaction
/// reports (CTR) and suspicious activity reports (STR).
/// </summary>
public sealed partial class AmlPage : Page
{
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly InfoBar done = new() { Severity = InfoBarSeverity.Success, IsClosable = true };
    /// <summary>
    /// MaxDate is taken once, when the page is constructed, so future dates cannot be picked.
    /// </summary>
    private readonly CalendarDatePicker from = new() { Header = "From Date", MaxDate = DateTimeOffset.Now };
    private readonly CalendarDatePicker to = new() { Header = "To Date", MaxDate = DateTimeOffset.Now };
    private readonly RecordList reports = new();
    private readonly RecordList exports = new();
    /// <summary>
    /// Holds the last result of the reports loader; it is empty until the first reload finishes.
    /// </summary>
    private IReadOnlyList<SuspiciousReport> loaded = [];

    public AmlPage() => InitializeComponent();

    /// <summary>
    /// With no session this returns false, so permission-gated controls stay hidden and inactive.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The pickers start on the range AmlApi.LastMonth returns for today.
        var (start, end) = AmlApi.LastMonth(DateTime.Today);
        from.Date = new DateTimeOffset(start);
        to.Date = new DateTimeOffset(end);
        AutomationProperties.SetAutomationId(reports, "AmlReports");
        AutomationProperties.SetAutomationId(exports, "AmlExports");
        var download = new Button { Content = "Download CTR (goAML XML)", Style = (Style)Application.Current.Resources["AccentButtonStyle"], VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(download, "AmlCtr");
        download.Click += async (_, _) =>
        {
            // Catches cleared pickers (null) as well as a reversed range, so From the 10th with To
            // the 5th shows the message and fetches nothing.
            if (from.Date is not { } start || to.Date is not { } end || start > end)
            {
                FormLayout.Show(problem, "Choose a From Date on or before the To Date.");
                return;
            }
            // The dates are converted to their DateTime part before the call, and the same dates
            // name the suggested file.
            await Save($"CTR {start:yyyy-MM-dd} to {end:yyyy-MM-dd}.xml", () => AmlApi.CtrAsync(App.Api, start.Date, end.Date));
        };

        // Each report becomes a card keyed by its Id, which the STR download uses; empty fields
        // are dropped, so a report with no Reason shows only Date and Reported By.
        reports.Configure(async () =>
            {
                loaded = await AmlApi.SuspiciousReportsAsync(App.Api);
                return loaded.Select(r => new RecordCard(
                    r.ClientName, [r.Exported ? "Exported" : "Not Exported"],
                    [.. new KeyValuePair<string, string>[] { KeyValuePair.Create("Date", r.ReportedOn), KeyValuePair.Create("Reason", r.Reason), KeyValuePair.Create("Reported By", r.ReportedBy) }.Where(x => x.Value.Length > 0)],
                    r.Id, "")).ToList();
            },
            "None recorded. Use Report Suspicious Activity in a member's More Actions menu.",
            null,
            null,
            Can("EXPORT_SACCOAML") ? async (RecordCard card) => { await Save($"STR {card.Id}.xml", () => AmlApi.StrAsync(App.Api, card.Id)); return false; } : null,
            null,
            "Download STR", "Delete");

        // Exports have no id here, so each card is keyed by its list index, and an empty Reference
        // falls back to the export date as the title.
        exports.Configure(async () =>
            (await AmlApi.AmlExportsAsync(App.Api)).Select((x, i) => new RecordCard(
                x.Reference.Length > 0 ? x.Reference : x.ExportedOn, [],
                [.. new KeyValuePair<string, string>[] { KeyValuePair.Create("Date", x.ExportedOn), KeyValuePair.Create("Transactions", x.Transactions.ToString("N0")), KeyValuePair.Create("Amount (UGX)", x.Amount), KeyValuePair.Create("Exported By", x.ExportedBy) }.Where(v => v.Value.Length > 0)],
                i, "")).ToList(),
            "No files exported yet.", null, null, null, null, "Edit", "Delete");

        var page = new StackPanel { Spacing = 14, Padding = new Thickness(24) };
        page.Children.Add(new TextBlock { Text = "AML Reporting", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        page.Children.Add(problem);
        page.Children.Add(done);
        // Without the permission the date pickers and download button are built but never added.
        if (Can("EXPORT_SACCOAML"))
        {
            page.Children.Add(new TextBlock { Text = "Cash Transaction Report (CTR)", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            page.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { from, to, download } });
        }
        page.Children.Add(new TextBlock { Text = "Suspicious Activity Reports (STR)", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        page.Children.Add(reports);
        page.Children.Add(new TextBlock { Text = "Files Exported", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        page.Children.Add(exports);
        Content = new ScrollViewer { Content = page };
        try
        {
            // Both lists load concurrently; only the listed exception types are shown, and any
            // other type escapes this async void handler.
            await Task.WhenAll([reports.ReloadAsync(), exports.ReloadAsync()]);
        }
        catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    /// <summary>Fetches a goAML XML file and writes it where the member picks.</summary>
    private async Task Save(string name, Func<Task<byte[]>> fetch)
    {
        try
        {
            // Fetching first means a failed request shows an error without opening a dialog, while
            // cancelling the picker discards the fetched bytes.
            var bytes = await fetch();
            var save = new FileSavePicker();
            save.FileTypeChoices.Add("goAML XML", [".xml"]);
            save.SuggestedFileName = name;
            // A desktop WinUI picker must be tied to the app window handle before it can open.
            InitializeWithWindow.Initialize(save, WindowNative.GetWindowHandle(App.Window!));
            // A null result means the user cancelled, so nothing is written and no message
            // appears.
            if (await save.PickSaveFileAsync() is not { } file) return;
            await FileIO.WriteBytesAsync(file, bytes);
            FormLayout.Show(done, $"Saved {file.Name}.");
        }
        catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    /// <summary>Records suspicious activity on a member for the AML reports.</summary>
    public static async Task<bool> ReportAsync(XamlRoot root, long clientId, string clientName)
    {
        // This call is outside any try block, so its failures reach the caller.
        var transactions = await AmlApi.AmlTransactionsAsync(App.Api, clientId);
        // A placeholder with an empty Source is listed first and selected by default, so no
        // transaction has to be picked.
        var none = new AmlTransaction("", 0, "No Single Transaction");
        var transaction = new ComboBox { Header = "Transaction", ItemsSource = (new[] { none }).Concat(transactions).ToList(), DisplayMemberPath = nameof(AmlTransaction.Label), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var reason = new TextBox { Header = "Why the Activity Is Suspicious", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, MaxLength = 4000 };
        var action = new TextBox { Header = "Action Taken", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxLength = 1000 };
        AutomationProperties.SetAutomationId(reason, "AmlReason");
        if (!await Dialogs.FormAsync(root, $"Report Suspicious Activity: {clientName}", [transaction, reason, action])) return false;
        // Validation runs after the form closes, so on failure the problems are shown, the typed
        // text is lost and false is returned.
        var problems = AmlApi.ValidateReport(reason.Text, action.Text);
        if (problems.Count > 0) { await Dialogs.DoneAsync(root, "Not Recorded", string.Join(" ", problems)); return false; }
        if (!await Dialogs.ConfirmAsync(root, "Record Suspicious Activity", $"Record suspicious activity on {clientName}? Compliance staff then send the STR. Do not tell the member.")) return false;
        var selected = transaction.SelectedItem as AmlTransaction;
        // The placeholder, or no selection at all, fails the Source length test and is sent as
        // null rather than as a transaction.
        await AmlApi.ReportSuspiciousAsync(App.Api, AmlApi.ReportBody(clientId, selected?.Source.Length > 0 ? selected : null, reason.Text, action.Text));
        await Dialogs.DoneAsync(root, "Suspicious Activity Recorded", "It is listed under Organization > AML Reporting.");
        // True is returned only after the report is posted and the confirmation dialog has been
        // shown.
        return true;
    }
}
