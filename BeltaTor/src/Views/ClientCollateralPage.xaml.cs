/*
 * Lists one client's collateral and lets the user create, edit or delete entries, offering each
 * action only when the session holds the matching permission. On navigation the page takes a
 * CollateralRef parameter, wires the list's loader and action callbacks, builds its layout in
 * code, then loads the list. If the parameter asks for creation, it opens the add form straight
 * away. Add and Edit each show a dialog, check the entered values with
 * ClientCollateralApi.Validate, call the API, and return true only when a change was saved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Every piece of collateral one customer has pledged.</summary>
public sealed partial class ClientCollateralPage : Page {
    private readonly RecordList list = new();
    /// <summary>
    /// Closable error bar that is placed in the layout and shows failures from loading the list or
    /// fetching collateral types.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Assigned from the navigation parameter in OnNavigatedTo before any callback can read it.
    /// </summary>
    private CollateralRef target = null!;

    public ClientCollateralPage() => InitializeComponent();

    /// <summary>
    /// A missing session gives null, which fails the == true check, so every action is withheld.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    protected override async void OnNavigatedTo(NavigationEventArgs e) {
        // The cast throws unless the navigation parameter is a CollateralRef.
        target = (CollateralRef)e.Parameter;
        AutomationProperties.SetAutomationId(list, "ClientCollateralList");
        // Each permission check passes null instead of a label or callback when the permission is
        // missing.
        list.Configure(
            () => ClientCollateralApi.ClientCollateralAsync(App.Api, target.ClientId),
            "No collateral recorded.",
            Can("CREATE_CLIENT_COLLATERAL_PRODUCT") ? "Create Collateral" : null, Add,
            Can("UPDATE_CLIENT_COLLATERAL_PRODUCT") ? Edit : null,
            Can("DELETE_CLIENT_COLLATERAL_PRODUCT") ? async card => {
                // Returns false if the user cancels and true only after the delete call and the
                // confirmation message finish.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Collateral", $"Delete the collateral {card.Title} of {target.ClientName}?")) {
                    return false;
                }
                await ClientCollateralApi.DeleteClientCollateralAsync(App.Api, target.ClientId, card.Id);
                await Dialogs.DoneAsync(XamlRoot, "Collateral Deleted", card.Title + " was deleted.");
                return true;
            } : null,
            "Edit", "Delete");

        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        Content = new ScrollViewer {
            Content = new StackPanel {
                Spacing = 14,
                Padding = new Thickness(24),
                Children = {
                    back,
                    new TextBlock { Text = target.ClientName + ": Collateral", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                    problem,
                    list,
                }
            }
        };
        // The first load and the automatic create share this try, so API, HTTP or cancellation
        // failures from either go to the error bar instead of escaping the async void handler.
        try {
            await list.ReloadAsync();
            // The list is reloaded only when Add reports a saved record; a cancelled or rejected
            // form leaves the first load as it is.
            if (target.Create && await Add()) {
                await list.ReloadAsync();
            }
        } catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) {
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>The quantity, unit price, and adjusted total all follow the selection and the quantity as typed.</summary>
    private async Task<bool> Add() {
        IReadOnlyList<CollateralType> types;
        try {
            types = await ClientCollateralApi.CollateralTypesAsync(App.Api);
        } catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) {
            FormLayout.Show(problem, ex);
            return false;
        }
        // With no types there is nothing to choose, so the form is never shown.
        if (types.Count == 0) {
            await Dialogs.DoneAsync(XamlRoot, "No Collateral Types", "Add a collateral type under Products before recording a customer's collateral.");
            return false;
        }
        var type = (ComboBox)FormLayout.Field("Collateral", new ComboBox { ItemsSource = types, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch });
        var quantity = new NumberBox {
            Header = "Quantity", Minimum = 0,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        var values = new TextBlock { Opacity = 0.8, TextWrapping = TextWrapping.WrapWholeWords };
        AutomationProperties.SetAutomationId(type, "CollateralType");
        AutomationProperties.SetAutomationId(quantity, "CollateralQuantity");
        void Refresh() {
            if (type.SelectedItem is not CollateralType chosen) {
                values.Text = "";
                return;
            }
            // NaN is what an empty NumberBox holds. It counts as zero here only for the preview
            // text.
            var count = double.IsNaN(quantity.Value) ? 0m : (decimal)quantity.Value;
            var (value, collateralValue) = chosen.Values(count);
            values.Text = $"{chosen.Quality} {chosen.UnitType}, UGX {chosen.BasePrice:N0} each, {chosen.PctToBase:0.##}% counted. Total Value UGX {value:N0}, Total Collateral Value UGX {collateralValue:N0}.".Trim();
        }
        // Both events rerun Refresh, so the preview follows the selected type and the quantity as
        // it is typed.
        type.SelectionChanged += (_, _) => Refresh();
        quantity.ValueChanged += (_, _) => Refresh();

        if (!await Dialogs.FormAsync(XamlRoot, "Create Collateral: " + target.ClientName, type, quantity, values)) {
            return false;
        }
        // An empty box becomes null here rather than zero, as in the preview, and Validate then
        // judges it.
        decimal? qty = double.IsNaN(quantity.Value) ? null : (decimal)quantity.Value;
        var problems = ClientCollateralApi.Validate((type.SelectedItem as CollateralType)?.Id, qty, true);
        if (problems.Count > 0) {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", problems));
            return false;
        }
        // Validate returned no problems, so the selection and quantity are treated as present.
        var chosenType = (CollateralType)type.SelectedItem!;
        await ClientCollateralApi.AddClientCollateralAsync(App.Api, target.ClientId, chosenType.Id, qty!.Value);
        await Dialogs.DoneAsync(XamlRoot, "Collateral Created", $"{chosenType.Name} was recorded for {target.ClientName}.");
        return true;
    }

    /// <summary>Only the quantity is corrected; the name is shown read-only.</summary>
    private async Task<bool> Edit(RecordCard card) {
        // The quantity text is parsed with the invariant culture and any number style, so
        // "1,250.5" gives 1250.5. Text that doesn't parse leaves the box empty (NaN).
        var q = card.Fields.FirstOrDefault(f => f.Key == "Quantity").Value;
        var quantity = new NumberBox {
            Header = "Quantity", Minimum = 0,
            Value = double.TryParse(q, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : double.NaN,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        AutomationProperties.SetAutomationId(quantity, "CollateralQuantity");
        if (!await Dialogs.FormAsync(XamlRoot, "Edit Collateral: " + card.Title,
                new TextBox { Header = "Name", Text = card.Title, IsReadOnly = true }, quantity)) {
            return false;
        }
        decimal? qty = double.IsNaN(quantity.Value) ? null : (decimal)quantity.Value;
        // Edit passes the card's Id and false, where Add passes the type's Id and true.
        var problems = ClientCollateralApi.Validate(card.Id, qty, false);
        if (problems.Count > 0) {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", problems));
            return false;
        }
        await ClientCollateralApi.UpdateClientCollateralAsync(App.Api, target.ClientId, card.Id, qty!.Value);
        // The #,0.## format keeps at most two decimals with current-culture grouping. For example,
        // 1250.5 is shown as 1,250.5 under an English culture.
        await Dialogs.DoneAsync(XamlRoot, "Collateral Updated", $"{card.Title} now has a quantity of {qty:#,0.##}.");
        return true;
    }

}
