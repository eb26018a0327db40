/*
 * Builds a bulk import screen entirely in code. The user picks an import type, an office and,
 * depending on the type, a staff member and a customer type. From there they can download a blank
 * template, upload a filled one, or list past runs and download each run's results. Navigation
 * builds the controls, wires the handlers and loads offices; selecting an import type then drives
 * field visibility, staff loading and the run list. Template and result downloads both go through
 * SaveAs, and API, network and cancellation failures go to the error bar instead of propagating.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;

namespace BeltaTor.Views;

public sealed partial class BulkImportPage : Page
{
    /// <summary>
    /// Shared error bar; every catch block on the page routes its exception here through
    /// FormLayout.Show.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Success bar, shown after an upload or a save finishes.
    /// </summary>
    private readonly InfoBar done = new() { Severity = InfoBarSeverity.Success, IsClosable = true };
    private readonly ComboBox kind = new() { Header = "Import", DisplayMemberPath = "Name", Width = 320 };
    private readonly ComboBox office = new() { Header = "Office", DisplayMemberPath = "Name", Width = 260 };
    private readonly ComboBox staff = new()
    {
        Header = "Staff",
        DisplayMemberPath = "Name",
        Width = 260,
        PlaceholderText = "Optional",
    };
    /// <summary>
    /// Visible only for three-field imports; its text selection is mapped through
    /// BulkImportsApi.LegalForm when a template is requested.
    /// </summary>
    private readonly ComboBox legalForm = new()
    {
        Header = "Customer Type",
        ItemsSource = new[] { "Person", "Entity" },
        SelectedIndex = 0,
        Width = 180,
    };
    /// <summary>
    /// Rows are display-only grids built by Line, each with its own Download button, so selection
    /// is turned off.
    /// </summary>
    private readonly ListView runs = new() { SelectionMode = ListViewSelectionMode.None };
    private readonly TextBlock count = new() { Opacity = 0.75 };

    public BulkImportPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null while no import type is selected, and each action returns early in that case.
    /// </summary>
    private BulkImport? Chosen => kind.SelectedItem as BulkImport;

    /// <summary>
    /// async void because it overrides a navigation hook; only the three caught exception types are
    /// kept from escaping.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Stable automation ids let UI automation find these controls regardless of their text.
        AutomationProperties.SetAutomationId(kind, "ImportKind");
        AutomationProperties.SetAutomationId(runs, "ImportRuns");
        AutomationProperties.SetAutomationId(count, "ImportCount");

        kind.ItemsSource = BulkImportsApi.All;
        var download = new Button { Content = "Download Template" };
        AutomationProperties.SetAutomationId(download, "ImportDownload");
        download.Click += async (_, _) => await Download();

        var upload = new Button
        {
            Content = "Upload Template",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
        };
        AutomationProperties.SetAutomationId(upload, "ImportUpload");
        upload.Click += async (_, _) => await Upload();

        var refresh = new Button { Content = "Refresh" };
        refresh.Click += async (_, _) => await LoadRuns();
        // Changing the import type first sets field visibility, then reloads staff for the current
        // office, then lists that type's runs.
        kind.SelectionChanged += async (_, _) =>
        {
            Fields();
            await Staff();
            await LoadRuns();
        };
        office.SelectionChanged += async (_, _) => await Staff();
        // Local function shared by the kind and office handlers.
        async Task Staff()
        {
            staff.ItemsSource = null;
            // Staff are fetched, for the chosen office and import type, only for imports with at
            // least two form fields; the list is cleared first so an office change never leaves
            // the previous office's staff selectable.
            if (office.SelectedItem is Option o && Chosen?.FormFields >= 2)
            {
                try
                {
                    staff.ItemsSource = await BulkImportsApi.OfficeStaffAsync(App.Api, o.Id);
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    FormLayout.Show(problem, ex);
                }
            }
        }

        var scroll = new ScrollViewer();
        scroll.Content = new StackPanel
        {
            Spacing = 14,
            Padding = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "Bulk Import", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                problem,
                done,
                kind,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { office, staff, legalForm } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { download, upload, refresh } },

                new TextBlock { Text = "Imports", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] },
                count,
                Line(new object?[] { "Name", "Started", "Ended", "Completed", "Total", "Succeeded", "Failed", "" }, true),
                runs,
            }
        };
        Content = scroll;

        try
        {
            // Offices load before the import type is selected, so the kind selection handler that
            // refreshes staff, runs and fields finds an office already set.
            office.ItemsSource = await ClientsApi.OfficesAsync(App.Api);
            // Selecting the office fires the staff handler while no type is chosen, so it only
            // clears staff; selecting the type next does the full load.
            office.SelectedIndex = 0;
            kind.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>
    /// FormFields 1 shows neither extra field, 2 shows staff, 3 shows staff and customer type; with
    /// no type selected it counts as 1.
    /// </summary>
    private void Fields()
    {
        var form = Chosen?.FormFields ?? 1;
        staff.Visibility = form >= 2 ? Visibility.Visible : Visibility.Collapsed;
        legalForm.Visibility = form == 3 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Header and data rows share the same star widths so their columns line up. Cells that are
    /// already elements are placed as they are, and other values become trimmed text. Columns 4 to
    /// 6 (Total, Succeeded, Failed) are right-aligned.
    /// </summary>
    private static Grid Line(IReadOnlyList<object?> cells, bool bold)
    {
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 4, 12, 4) };
        // Stars total 8.9, so the name column gets 2.4 / 8.9, about 27% of the row width.
        double[] widths = [2.4, 1.2, 1.2, 0.9, 0.7, 0.8, 0.7, 1.0];
        for (var c = 0; c < cells.Count; c++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(widths[c], GridUnitType.Star) });
            FrameworkElement cell = cells[c] as FrameworkElement ?? new TextBlock
            {
                Text = cells[c]?.ToString() ?? "",
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                HorizontalAlignment = c is >= 4 and <= 6 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Grid.SetColumn(cell, c);
            row.Children.Add(cell);
        }

        return row;
    }

    /// <summary>
    /// Replaces the run list and its count for the chosen type; if the call fails, the previous
    /// list stays on screen.
    /// </summary>
    private async Task LoadRuns()
    {
        if (Chosen is not { } b)
        {
            return;
        }

        try
        {
            var loaded = await BulkImportsApi.ImportsAsync(App.Api, b);
            runs.ItemsSource = loaded.Select(r =>
            {
                var download = new Button { Content = "Download", FontSize = 12 };
                // Each row's button captures its own run; an empty run name falls back to the type
                // name, so a type named Clients suggests "Clients Import.xls".
                download.Click += async (_, _) => await SaveAs(
                    r.Name.Length > 0 ? r.Name : b.Name + " Import.xls",
                    () => BulkImportsApi.DownloadResultAsync(App.Api, r.ImportId));
                return Line(new object?[]
                {
                    r.Name, r.Started, r.Ended, r.Completed ? "Yes" : "No",
                    r.Total.ToString("N0"), r.Succeeded.ToString("N0"), r.Failed.ToString("N0"), download,
                }, false);
            }).ToList();
            // Zero runs of type Clients reads "No clients imports yet."; one reads "1 import";
            // three read "3 imports".
            count.Text = loaded.Count == 0
                ? "No " + b.Name.ToLowerInvariant() + " imports yet."
                : $"{loaded.Count} {(loaded.Count == 1 ? "import" : "imports")}";
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    private async Task Download()
    {
        if (Chosen is not { } bulk)
        {
            return;
        }

        // Customer type applies only to three-field imports; otherwise it is empty, which also
        // keeps it out of the suggested file name.
        var legal = bulk.FormFields == 3 ? BulkImportsApi.LegalForm(legalForm.SelectedItem as string) : "";
        // For type Clients with Entity selected and a non-empty mapped value, this suggests
        // "Clients Entity Template.xls".
        await SaveAs(bulk.Name + (legal.Length > 0 ? " " + legalForm.SelectedItem : "") + " Template.xls",
            () => BulkImportsApi.DownloadTemplateAsync(App.Api, bulk,
                (office.SelectedItem as Option)?.Id,
                bulk.FormFields >= 2 ? (staff.SelectedItem as Option)?.Id : null, legal));
    }

    /// <summary>Posts a filled template for the chosen import, then lists the runs again.</summary>
    private async Task Upload()
    {
        if (Chosen is not { } bulk)
        {
            return;
        }

        try
        {
            // A cancelled picker uploads nothing.
            if (await ServicesLayout.PickFileAsync(".xls", ".xlsx") is not var (bytes, name))
            {
                return;
            }

            // Both the picked file's bytes and its name are sent with the chosen import type.
            await BulkImportsApi.UploadImportAsync(App.Api, bulk, bytes, name);
            FormLayout.Show(done, $"Uploaded {name}.");
            // Reloads the runs so the list reflects the server state after the upload.
            await LoadRuns();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>Fetches a workbook and saves it under a name the user chooses.</summary>
    private async Task SaveAs(string name, Func<Task<byte[]>> fetch)
    {
        try
        {
            // The file is fetched before the picker opens, so a failed download shows no save
            // dialog.
            var bytes = await fetch();
            var save = new FileSavePicker { SuggestedFileName = name };
            save.FileTypeChoices.Add("Excel Workbook", [".xls"]);
            // A desktop WinUI picker must be tied to the app window's handle before it can show.
            InitializeWithWindow.Initialize(save, WindowNative.GetWindowHandle(App.Window));
            // A cancelled picker writes nothing.
            if (await save.PickSaveFileAsync() is not { } file)
            {
                return;
            }

            // Overwrites the chosen file with the fetched bytes.
            await Windows.Storage.FileIO.WriteBytesAsync(file, bytes);
            FormLayout.Show(done, $"Saved {file.Name}.");
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }
}
