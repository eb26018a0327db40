/*
 * Lets the user pick a share product and manage its dividends through a RecordList placed in the
 * area below the picker. Share products are fetched when the page loads. Each new selection builds
 * a fresh list whose loader, declare, approve and delete actions are all bound to that product's
 * Id. Each action is offered only when the session holds the matching permission. Failed fetches
 * of the product list leave the picker empty with no message.
 */
using System;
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

public sealed partial class DividendsPage : Page
{
    private readonly ComboBox product = new() { Header = "Share Product", Width = 320, DisplayMemberPath = "Name" };
    private readonly ContentControl area = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    public DividendsPage()
    {
        this.InitializeComponent();
        AutomationProperties.SetAutomationId(product, "DividendProduct");
        // A new RecordList is built on every selection, so its callbacks keep the Id of the
        // product chosen at that moment rather than reading the picker later.
        product.SelectionChanged += async (_, _) =>
        {
            if (product.SelectedItem is not Option current) return;
            var list = new RecordList();
            // Passing null instead of a label or handler is how an action the session lacks
            // permission for is left out.
            list.Configure(() => ProductExtrasApi.DividendsAsync(App.Api, current.Id), "No dividends declared yet.",
                CanDividend("CREATE_DIVIDEND_SHAREPRODUCT") ? "Declare Dividend" : null, async () =>
                {
                    var from = new CalendarDatePicker { Header = "Period From" };
                    var to = new CalendarDatePicker { Header = "Period To" };
                    var amount = new AmountBox { Header = "Dividend Amount (UGX)" };
                    // Cancelling the form returns false, so nothing is sent to the server.
                    if (!await Dialogs.FormAsync(this.XamlRoot, "Declare Dividend", from, to, amount)) return false;
                    // The amount check rejects both a missing amount and any value of zero or
                    // below.
                    if (from.Date is null || to.Date is null || amount.Amount is not > 0)
                    {
                        await Dialogs.DoneAsync(this.XamlRoot, "Not Declared", "Enter the period and an amount.");
                        return false;
                    }
                    // Only the date part of each picker value is sent, so any time of day is
                    // dropped.
                    await ProductExtrasApi.DeclareDividendAsync(App.Api, current.Id, from.Date.Value.Date, to.Date.Value.Date, amount.Amount.Value);
                    return true;
                }, CanDividend("APPROVE_DIVIDEND_SHAREPRODUCT") ? async card =>
                {
                    if (!await Dialogs.ConfirmAsync(this.XamlRoot, "Approve Dividend", $"Approve and pay out the dividend for {card.Title}?")) return false;
                    await ProductExtrasApi.ApproveDividendAsync(App.Api, current.Id, card.Id);
                    return true;
                } : null, CanDividend("DELETE_DIVIDEND_SHAREPRODUCT") ? async card =>
                {
                    if (!await Dialogs.ConfirmAsync(this.XamlRoot, "Delete Dividend", $"Delete the dividend for {card.Title}?")) return false;
                    await ProductExtrasApi.DeleteDividendAsync(App.Api, current.Id, card.Id);
                    return true;
                } : null, "Approve", "Delete");
            // The list is placed in the page before it loads, so its own loading and empty states
            // are visible.
            this.area.Content = list;
            await list.ReloadAsync();
        };

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new(24),
                Children =
                {
                    new TextBlock { Text = "Dividends", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    product,
                    area,
                },
            },
        };
        Loaded += async (_, _) =>
        {
            try
            {
                product.ItemsSource = await SharesApi.ShareProductsAsync(App.Api);
            }
            catch (Exception failure) when (failure is ApiException or HttpRequestException or TaskCanceledException) { }
        };
    }

    /// <summary>
    /// Yields false when there is no session, so every dividend action stays hidden when nobody is
    /// signed in.
    /// </summary>
    private static bool CanDividend(string permission) => App.Api.Session?.Can(permission) == true;
}
