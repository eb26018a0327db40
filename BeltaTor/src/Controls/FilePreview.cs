/*
 * Shows a PDF or Excel file, given as bytes, in a dialog and optionally saves it or opens it in
 * another app. ShowAsync first writes the bytes to a timestamped copy in a temp folder through
 * TempAsync. It then builds the body: Pdf points a WebView2 at that copy, while Sheet lays out
 * rows parsed by XlsxPreview.Read as a fixed header over a recycling ListView. Closing with
 * Download runs SaveAsAsync, and closing with Open in Excel launches the temp copy. The temp
 * folder is shared state, emptied by CleanUp, and PdfViewerAsync returns the PDF element alone for
 * use outside the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Windows.Storage.Pickers;

namespace BeltaTor.Controls;

/// <summary>
/// Shows an Excel or PDF file inside the app. PDF uses WebView2's built-in viewer.
/// Excel is parsed in-process and drawn as a grid, because a WebView2 cannot render .xlsx.
/// Both carry a download button and close with Escape.
/// </summary>
public static class FilePreview
{
    /// <summary>
    /// The item template is only an empty Grid, so ContainerContentChanging can find it as
    /// ContentTemplateRoot and fill in the cells itself.
    /// </summary>
    private const string RowTemplate = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid /></DataTemplate>";

    /// <summary>
    /// Recomputed on each access; TempAsync writes into this folder and CleanUp empties it.
    /// </summary>
    private static string Folder => Path.Combine(Path.GetTempPath(), "BeltaTor");

    /// <summary>Removes preview copies from earlier runs.</summary>
    public static void CleanUp()
    {
        try
        {
            if (Directory.Exists(Folder))
            {
                foreach (var file in Directory.GetFiles(Folder))
                {
                    // Each delete has its own catch, so a file that cannot be removed, such as one
                    // still open in another app, is skipped and the remaining files are still
                    // tried.
                    try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch (IOException) { }
    }

    /// <summary>Opens the preview and returns once it has been closed.</summary>
    /// <param name="print">Open the print dialog as soon as the PDF has loaded.</param>
    public static async Task ShowAsync(XamlRoot root, string name, bool pdf, byte[] bytes, bool print = false)
    {
        // The copy on disk is needed for both kinds: the WebView2 navigates to it, and Open in
        // Excel launches it, even though the grid itself is parsed from the bytes.
        var path = await TempAsync(name, pdf ? ".pdf" : ".xlsx", bytes);
        const double minHeight = 420, minWidth = 640, maxWidth = 1280;
        // With a 760×1440 root this gives height 520 and width min(1280, 1280) = 1280; with a
        // 500×700 root it gives height 420 and width max(640, 540) = 640.
        var height = Math.Max(minHeight, root.Size.Height - 240);
        var width = Math.Max(minWidth, Math.Min(maxWidth, root.Size.Width - 160));

        string kind = pdf ? "PDF" : "Excel";
        FrameworkElement body;
        if (pdf)
        {
            body = Pdf(path, print);
        }
        else
        {
            SheetPreview sheet;
            // A workbook that fails as bad zip data or bad XML falls back to an empty sheet, so
            // the dialog still opens with its download button.
            try { sheet = XlsxPreview.Read(bytes, 2000); }
            catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
            {
                sheet = new SheetPreview("", Array.Empty<IReadOnlyList<string>>(), 0, false);
            }
            // For example, 1234 rows with Truncated set gives "Excel, 1,234 rows shown" under an
            // en-US culture.
            kind = sheet.Rows.Count == 0 ? "Excel, no rows" : $"Excel, {sheet.Rows.Count:N0} rows{(sheet.Truncated ? " shown" : "")}";
            body = Sheet(sheet);
        }

        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(new TextBlock { Text = name, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
        panel.Children.Add(new TextBlock { Text = kind, Foreground = (Brush)Application.Current.Resources["MutedTextBrush"] });

        // The frame is 48 narrower than width and the dialog is allowed 48 wider, which leaves
        // room for the dialog's own padding around the preview.
        var frame = new Border
        {
            Child = body,
            Width = width - 48,
            Height = height,
            CornerRadius = new CornerRadius(8),
            BorderBrush = (Brush)Application.Current.Resources["CardLineBrush"],
            BorderThickness = new Thickness(1),
            Background = (Brush)Application.Current.Resources["CardBrush"],
        };

        var body_root = new StackPanel { Children = { panel, frame } };
        // The automation ID tells UI automation which of the two previews is showing.
        AutomationProperties.SetAutomationId(body_root, pdf ? "PdfPreview" : "ExcelPreview");

        // An empty SecondaryButtonText hides that button, so PDFs show only Download and Close.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = body_root,
            PrimaryButtonText = pdf ? "Download PDF" : "Download Excel",
            SecondaryButtonText = pdf ? "" : "Open in Excel",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"],
            Resources = { ["ContentDialogMaxWidth"] = width + 48, ["ContentDialogMaxHeight"] = height + 260 },
        };

        // Awaiting the dialog is what makes ShowAsync return only once the preview has closed.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            await SaveAsAsync(name, pdf, bytes);
        }
        else if (result == ContentDialogResult.Secondary)
        {
            // Opens the temp copy with whatever app is registered for .xlsx.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            await Windows.System.Launcher.LaunchFileAsync(file);
        }
    }

    private static async Task<string> TempAsync(string name, string extension, byte[] bytes)
    {
        Directory.CreateDirectory(Folder);
        // Each character that is not allowed in a file name becomes '-', so "Q1/Q2" becomes
        // "Q1-Q2".
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        // The name is followed by a space, the local time as yyyyMMdd-HHmmss, then the extension.
        var temp = Path.Combine(Folder, $"{safe} {DateTime.Now:yyyyMMdd-HHmmss}{extension}");
        await File.WriteAllBytesAsync(temp, bytes);
        return temp;
    }

    /// <summary>Copies the generated document, or a stored file under its own
    /// <paramref name="extension"/>, to a place the person chose.</summary>
    public static async Task<bool> SaveAsAsync(string name, bool pdf, byte[] bytes, string? extension = null)
    {
        var picker = new FileSavePicker { SuggestedFileName = name };
        // A desktop WinUI picker must be tied to a window handle before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
        // A length above 1 means a dot plus at least one character, so ".csv" adds the choice
        // "CSV" for ".csv"; null, empty or "." fall back to the PDF or Excel choice.
        if (extension is { Length: > 1 })
            picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant(), new List<string> { extension });
        else
            picker.FileTypeChoices.Add(pdf ? "PDF" : "Excel Workbook", new List<string> { pdf ? ".pdf" : ".xlsx" });
        var file = await picker.PickSaveFileAsync();
        // Null means the person cancelled, reported as false so callers can tell nothing was
        // saved.
        if (file == null) return false;
        await File.WriteAllBytesAsync(file.Path, bytes);
        return true;
    }

    /// <summary>
    /// Same viewer as the dialog but without printing; its temp copy stays until CleanUp runs.
    /// </summary>
    public static async Task<FrameworkElement> PdfViewerAsync(string name, byte[] bytes)
        => Pdf(await TempAsync(name, ".pdf", bytes));

    private static FrameworkElement Pdf(string path, bool print = false)
    {
        var web = new Microsoft.UI.Xaml.Controls.WebView2();
        var failed = new TextBlock
        {
            Text = "The PDF viewer could not start. Use Download PDF to save the file and open it.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(24),
            Visibility = Visibility.Collapsed,
        };
        // CoreWebView2 only exists after EnsureCoreWebView2Async, which is awaited once the
        // control has been loaded.
        web.Loaded += async (_, _) =>
        {
            try
            {
                await web.EnsureCoreWebView2Async();
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                if (print)
                {
                    // Opening the dialog before the PDF has loaded leaves it printing a blank
                    // page, so wait for navigation to complete first.
                    web.CoreWebView2.NavigationCompleted += (view, done) =>
                    {
                        if (done.IsSuccess) view.ShowPrintUI(Microsoft.Web.WebView2.Core.CoreWebView2PrintDialogKind.Browser);
                    };
                }
                // A Uri built from the absolute temp path gives a file URI, which WebView2 opens
                // in its built-in PDF viewer.
                web.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException or FileNotFoundException)
            {
                // On failure the WebView2 is hidden and the message takes its place in the same
                // grid cell.
                web.Visibility = Visibility.Collapsed;
                failed.Visibility = Visibility.Visible;
            }
        };
        // Both children share one cell and only one of them is visible at a time.
        return new Grid { Children = { web, failed } };
    }

    private static FrameworkElement Sheet(SheetPreview sheet)
    {
        // This guard also keeps body[0] below from reading an empty list.
        if (sheet.Rows.Count == 0)
            return new TextBlock { Text = "This Excel file has no rows.", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // Exports often start with a title and a few empty rows. Step past those so the real
        // headings sit above the columns; leaving them at index 0 would make the title's text
        // cross every column below it.
        var headerAt = Enumerable.Range(0, Math.Min(15, sheet.Rows.Count)).ToList()
            .FindIndex(i => sheet.Rows[i].Count(c => c.Length > 0) >= Math.Max(2, sheet.ColumnCount * 0.6));
        // The header is the first of the first 15 rows with at least max(2, 0.6 × ColumnCount)
        // non-empty cells. With 10 columns that is 6, so a one-cell title, an empty row and then
        // an 8-cell row give headerAt 2. When no row qualifies, FindIndex gives -1, and 0 means no
        // titles are taken.
        if (headerAt < 0) headerAt = 0;

        // Each title row is joined onto one line.
        var titles = sheet.Rows.Take(headerAt)
            .Select(r => string.Join("  ", r.Where(c => c.Length > 0)))
            .Where(t => t.Length > 0).ToList();
        // body is never empty here, because headerAt is below Rows.Count; its first row is the
        // column header.
        var body = sheet.Rows.Skip(headerAt).ToList();
        var firstRow = body[0];

        // One width per column, taken from the longest value in that column, so every row lines
        // up. A fixed width would either waste space or cut headings off.
        var widths = Enumerable.Range(0, sheet.ColumnCount)
            .Select(i => Math.Clamp(body.Take(300).Max(r => i < r.Count ? r[i].Length : 0) * 7.6 + 28, 72, 360))
            .ToArray();
        // A column whose longest value among the first 300 body rows is 20 characters gets 20 ×
        // 7.6 + 28 = 180. One character gives 35.6, raised to 72, and 60 characters give 484, cut
        // to 360. The sum sizes both the list and the content so header and rows line up.
        var width = widths.Sum();

        // The header sits outside the ListView, so it stays in place while the rows scroll beneath
        // it.
        var header = new Border
        {
            Child = RowGrid(firstRow, true),
            Background = (Brush)Application.Current.Resources["BrandTintBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardLineBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
        };

        // Virtualising rows keeps a 50000-row workbook from building 50000 panels at once.
        var list = new ListView
        {
            ItemsSource = body.Skip(1).ToList(),
            SelectionMode = ListViewSelectionMode.None,
            Width = width,
            ItemTemplate = (DataTemplate)XamlReader.Load(RowTemplate),
            Padding = new Thickness(0),
            IsTabStop = false,
            ItemContainerStyle = new Style(typeof(ListViewItem))
            {
                Setters =
                {
                    new Setter(Control.PaddingProperty, new Thickness(0)),
                    new Setter(FrameworkElement.MinHeightProperty, 34d),
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(UIElement.IsTabStopProperty, false),
                    new Setter(UIElement.UseSystemFocusVisualsProperty, false),
                },
            },
        };
        // This fires whenever a container is given an item, including a recycled one, so the row
        // is rebuilt here rather than in the template.
        list.ContainerContentChanging += (_, e) =>
        {
            if (e.ItemContainer.ContentTemplateRoot is Grid g)
                FillRow(g, (IReadOnlyList<string>)e.Item, false);
            // Alternating row shading is applied here, after recycling, so rows do not keep
            // whatever shade the container last had.
            e.ItemContainer.Background = e.ItemIndex % 2 == 1
                ? (Brush)Application.Current.Resources["CanvasBrush"]
                : null;
        };

        // Both local functions read the captured widths, so the header and every list row use the
        // same columns.
        Grid RowGrid(IReadOnlyList<string> cells, bool head)
        {
            var g = new Grid { Height = head ? 40 : 34 };
            FillRow(g, cells, head);
            return g;
        }

        void FillRow(Grid g, IReadOnlyList<string> cells, bool head)
        {
            // Clearing first stops a recycled grid from piling up columns and cells from its
            // earlier rows.
            g.ColumnDefinitions.Clear();
            g.Children.Clear();
            for (var i = 0; i < widths.Length; i++)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[i]) });
                var text = i < cells.Count ? cells[i] : "";
                // Only body cells made of digits, commas, hyphens and dots count as numbers and
                // are right-aligned: "1,234.50" counts, "12%" does not, and a lone "-" also
                // counts.
                var numeric = !head && text.Length > 0 && text.All(ch => char.IsDigit(ch) || ch is ',' or '-' or '.');
                var cell = new TextBlock
                {
                    Text = text,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Padding = new Thickness(14, 0, 14, 0),
                    FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
                    HorizontalAlignment = numeric ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                };
                if (head) cell.Foreground = (Brush)Application.Current.Resources["BrandDeepBrush"];
                // Longer text may be cut off by the ellipsis, so the full value is offered as a
                // tooltip.
                if (text.Length > 24) ToolTipService.SetToolTip(cell, text);
                Grid.SetColumn(cell, i);
                g.Children.Add(cell);
            }
        }

        // Row 0 holds the title lines, row 1 the header and row 2 the list, which takes the
        // remaining height.
        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        if (titles.Count > 0)
        {
            // Every title becomes a real header line above the columns, so headings drawn into
            // column A cannot smear across the table below.
            var heading = new StackPanel { Padding = new Thickness(14, 12, 14, 10), Spacing = 2 };
            for (var t = 0; t < titles.Count; t++)
            {
                var line = new TextBlock
                {
                    Text = titles[t],
                    FontWeight = t == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                };
                if (t > 0) line.Foreground = (Brush)Application.Current.Resources["MutedTextBrush"];
                heading.Children.Add(line);
            }
            // The heading is given no row, so it falls into row 0.
            content.Children.Add(heading);
        }
        Grid.SetRow(header, 1);
        content.Children.Add(header);
        Grid.SetRow(list, 2);
        content.Children.Add(list);

        // Vertical scrolling is off here, so the ListView gets a bounded height and scrolls, and
        // virtualises, its own rows; the outer viewer only scrolls sideways.
        var scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            // Touch-pad and wheel sideways movement.
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        // A fixed width equal to the column sum keeps the header and list aligned and sets how far
        // the table can scroll sideways.
        content.Width = width;
        return scroll;
    }
}
