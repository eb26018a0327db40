using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Net.Http;

namespace BeltaTor.Controls;

/// <summary>Export-as-file downloads for reports (transactions, receipt).</summary>
public static class ReportFiles
{
    /// <summary>Downloads a report, or a stored file with its own extension, and saves it under a
    /// name the user chooses.</summary>
    public static async Task<bool> SaveAsync(string name, bool pdf, Func<Task<byte[]>> fetch, string? extension = null) =>
        await FilePreview.SaveAsAsync(name, pdf, await fetch.Invoke(), extension);

    /// <summary>Downloads a report and opens it in a preview window.</summary>
    public static async Task PreviewAsync(XamlRoot root, string name, bool pdf, Func<Task<byte[]>> fetch) =>
        await FilePreview.ShowAsync(root, name, pdf, await fetch.Invoke());

    /// <summary>Filter dialog for transaction exports: the range to include, plus
    /// the account's accrual and reversed rows.</summary>
    public static async Task ExportTransactionsAsync(XamlRoot root, string report, string idParam,
        long accountId, string accountNo)
    {
        // The default range runs from one month before now to now, in local time.
        var from = new CalendarDatePicker { Header = "From Date", Date = DateTimeOffset.Now.AddMonths(-1), HorizontalAlignment = HorizontalAlignment.Stretch };
        var to = new CalendarDatePicker { Header = "To Date", Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        var format = new ComboBox { Header = "Format", ItemsSource = new[] { "PDF", "Excel" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var accruals = new CheckBox { Content = "Show Accruals" };
        var reversed = new CheckBox { Content = "Show Reversed" };
        // A cancelled dialog exports nothing and shows no message.
        if (!await Dialogs.FormAsync(root, "Export Transactions", from, to, format, accruals, reversed))
        {
            return;
        }
        // A cleared picker has no Date, so a missing date is rejected along with a reversed range;
        // equal dates pass and export a single day.
        if (from.Date is not { } f || to.Date is not { } t || f > t)
        {
            await Dialogs.DoneAsync(root, "Not Exported", "Choose a From Date on or before the To Date.");
            return;
        }
        // Dates go out as yyyy-MM-dd with the offset dropped, and the checkboxes as lowercase
        // "true"/"false"; an indeterminate checkbox counts as false.
        var values = new Dictionary<string, string>
        {
            [idParam] = accountId.ToString(),
            ["R_startDate"] = f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["R_endDate"] = t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["R_showAccruals"] = accruals.IsChecked == true ? "true" : "false",
            ["R_showReversed"] = reversed.IsChecked == true ? "true" : "false",
        };
        // Index 0 is "PDF"; any other selection, including none, requests the spreadsheet.
        var pdf = format.SelectedIndex == 0;
        await PreviewAsync(root, $"{accountNo} Transactions {f:yyyy-MM-dd} to {t:yyyy-MM-dd}", pdf,
            () => ReportsApi.ExportReportAsync(App.Api, report, values, pdf));
    }

    /// <summary>Offer a receipt for a completed transfer.</summary>
    public static Button ReceiptButton(string report, long transactionId)
    {
        var button = new Button
        {
            Content = "Download Receipt",
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Automation tools find the button by this id.
        AutomationProperties.SetAutomationId(button, "TransactionReceipt");
        // The handler catches only API, HTTP, cancellation and IO failures; any other exception
        // escapes the async void handler. The transaction's dialog is closed by then, so a
        // failure is shown in a dialog of its own.
        button.Click += async (_, _) =>
        {
            var root = button.XamlRoot;
            try
            {
                // WinUI opens one ContentDialog at a time, so the transaction's own dialog closes
                // before the preview opens.
                foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
                {
                    if (popup.Child is not ContentDialog open) continue;
                    var closed = new TaskCompletionSource();
                    open.Closed += (_, _) => closed.TrySetResult();
                    open.Hide();
                    await closed.Task;
                }
                await PreviewAsync(root, $"Receipt {transactionId}", pdf: true,
                    () => ReportsApi.ExportReportAsync(App.Api, report,
                        new Dictionary<string, string> { ["R_transactionId"] = transactionId.ToString() },
                        pdf: true));
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or IOException)
            {
                await Dialogs.ErrorAsync(root, "Receipt could not be created", ex);
            }
        };
        return button;
    }
}
