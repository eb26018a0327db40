/*
 * Edits which loan products a customer may not hold together with the chosen loan product. Loan
 * products are fetched from the catalog when the page loads. Selecting one calls Load, which fills
 * the multi-select list and ticks the products already restricted. Save sends the ticked Ids,
 * together with the existed flag taken from the last Load, and then reloads. Errors appear in the
 * InfoBar.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinRT.Interop;
using Windows.Graphics;

namespace BeltaTor.Views;

public sealed partial class ProductMixPage : Page
{
    private readonly ComboBox product = new() { Header = "Loan Product", Width = 320, DisplayMemberPath = "Name" };
    private readonly ListView restricted = new()
    {
        Header = "Not Allowed Together",
        SelectionMode = ListViewSelectionMode.Multiple,
        DisplayMemberPath = "Name",
        MaxHeight = 360,
        Width = 420,
    };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Set by Load to whether the selected product had any restrictions, and passed to the save
    /// call.
    /// </summary>
    private bool existed;

    public ProductMixPage()
    {
        this.InitializeComponent();
        AutomationProperties.SetAutomationId(product, "MixProduct");
        product.SelectionChanged += async (_, _) => await this.Load();

        var save = FormLayout.Submit();
        save.Content = "Save";
        // Enabled if the session may either update or create a mix. With no session it stays
        // disabled.
        save.IsEnabled = App.Api.Session?.Can("UPDATE_PRODUCTMIX") == true || App.Api.Session?.Can("CREATE_PRODUCTMIX") == true;
        save.Click += async (_, _) =>
        {
            if (product.SelectedItem is not Option current) return;
            // An empty list is still sent; the message below then says the product may be held
            // with any product.
            var ids = restricted.SelectedItems.OfType<Option>().Select(o => o.Id).ToList();
            try
            {
                await ProductExtrasApi.SaveProductMixAsync(App.Api, current.Id, ids, this.existed);
                await Dialogs.DoneAsync(this.XamlRoot, "Products Mix Saved", ids.Count == 0 ? $"{current.Name} can be held with any product." : $"{current.Name} now excludes {ids.Count} product(s).");
                await this.Load();
            }
            catch (Exception failure) when (failure is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, failure);
            }
        };

        Content = FormLayout.Build("Products Mix", problem, save, () => { if (Frame.CanGoBack) Frame.GoBack(); },
            new TextBlock { Text = "Choose the loan products a customer may not hold at the same time as this one.", Opacity = .8, TextWrapping = TextWrapping.Wrap },
            product, restricted);
        Loaded += async (_, _) =>
        {
            try
            {
                // The first catalog cell of each row becomes the name shown in the picker.
                product.ItemsSource = (await ProductCatalog.CatalogAsync(App.Api, ProductCatalog.LoanProducts)).Select(r => new Option(r.Id, r.Cells[0])).ToList();
            }
            catch (Exception failure) when (failure is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, failure);
            }
        };
    }

    private async Task Load()
    {
        if (product.SelectedItem is not Option current) return;
        try
        {
            var (currentRestrictions, choices) = await ProductExtrasApi.ProductMixAsync(App.Api, current.Id);
            this.existed = currentRestrictions.Count > 0;
            // The product itself is left out, and duplicate Ids keep their first entry, so a
            // restricted entry wins over the same product in choices. For example, with current A,
            // restrictions [B] and choices [A, B, C], the rows are B and C, sorted by name.
            var rows = currentRestrictions.Concat(choices).Where(o => o.Id != current.Id).GroupBy(o => o.Id).Select(g => g.First()).OrderBy(o => o.Name).ToList();
            restricted.ItemsSource = rows;
            // Selection is applied after ItemsSource is set, so only entries that are in the rows
            // just assigned are ticked.
            foreach (var row in rows.Where(o => currentRestrictions.Any(n => n.Id == o.Id)))
                restricted.SelectedItems.Add(row);
        }
        catch (Exception failure) when (failure is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, failure);
        }
    }
}
