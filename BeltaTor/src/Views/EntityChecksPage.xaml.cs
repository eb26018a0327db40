/*
 * Lists entity data table checks as cards and lets users with the matching permissions create or
 * delete them. On navigation the page builds its own layout, an error bar above a RecordList, and
 * hands the list a loader, an empty-list message, a create action and a delete action, each action
 * only when the session allows it. Create fetches a template of statuses, data tables and
 * products, then shows a form whose status, table and product choices are refilled whenever the
 * entity changes, checks the choices and posts the new check.
 */
using System.Linq;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

// Entity data table checks: a data table that has to be filled in before a record of the chosen
// entity can reach a given status, optionally limited to one loan or savings product.
public sealed partial class EntityChecksPage : Page
{
    private readonly RecordList list = new();
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };

    public EntityChecksPage() => InitializeComponent();

    /// <summary>
    /// A missing session makes the comparison false, so every action is hidden when nobody is
    /// signed in.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(list, "EntityCheckList");
        list.Configure(
            async () => (await SystemExtrasApi.EntityChecksAsync(App.Api)).Select(c =>
            {
                // Pairs with a null or empty value are dropped, so a check with no product shows
                // only its Status chip.
                var chips = new (string, string)[] { ("Status", c.Status), ("Product", c.Product) }
                    .Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => System.Collections.Generic.KeyValuePair.Create(x.Item1, x.Item2)).ToList();
                // The card title is the data table name, which the delete prompt quotes, and the
                // Id is what delete sends back.
                return new RecordCard(c.Datatable, c.SystemDefined ? new[] { c.Entity, "System Defined" } : new[] { c.Entity }, chips, c.Id);
            }).ToList(),
            "No entity data table checks yet.",
            Can("CREATE_ENTITY_DATATABLE_CHECK") ? "Create Check" : null,
            () => Create(),
            null,
            Can("DELETE_ENTITY_DATATABLE_CHECK") ? async card =>
            {
                // Cancelling returns false before any request is made, so nothing is deleted.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Check", $"Delete the check for the \"{card.Title}\" data table?"))
                    return false;
                await SystemExtrasApi.DeleteEntityCheckAsync(App.Api, card.Id);
                return true;
            } : null);
        var body = new Microsoft.UI.Xaml.Controls.Grid { Padding = new Thickness(24), RowSpacing = 12 };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(problem);
        body.Children.Add(list);
        Content = body;
        Microsoft.UI.Xaml.Controls.Grid.SetRow(list, 1);
        // Only API, HTTP and cancellation failures are caught and shown in the error bar; any
        // other exception escapes this async void handler.
        try { await list.ReloadAsync(); }
        catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }

    private async Task<bool> Create()
    {
        var template = await SystemExtrasApi.EntityCheckTemplateAsync(App.Api);
        // Each option's Id is its index in CheckEntities, not the entity code, so the code is
        // looked up by that index later on.
        var entities = SystemExtrasApi.CheckEntities.Select((x, i) => new Option(i, x.Item2)).ToList();

        var entity = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Entity", ItemsSource = entities, DisplayMemberPath = nameof(Option.Name), HorizontalAlignment = HorizontalAlignment.Stretch };
        var status = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Status", DisplayMemberPath = nameof(Option.Name), HorizontalAlignment = HorizontalAlignment.Stretch };
        var table = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Data Table", HorizontalAlignment = HorizontalAlignment.Stretch };
        var product = new Microsoft.UI.Xaml.Controls.ComboBox { Header = "Product", DisplayMemberPath = nameof(Option.Name), HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(entity, "CheckEntity");
        AutomationProperties.SetAutomationId(table, "CheckTable");

        entity.SelectionChanged += (_, _) =>
        {
            if (entity.SelectedItem is not Option entityOption) return;
            var code = SystemExtrasApi.CheckEntities[(int)entityOption.Id].Item1;
            // An entity with no statuses in the template gets an empty list rather than null.
            status.ItemsSource = template.Statuses.GetValueOrDefault(code) ?? [];
            status.SelectedIndex = -1;
            table.ItemsSource = template.Datatables.Where(d => d.Item1 == code).Select(d => d.Item2).ToList();
            table.SelectedIndex = -1;
            // Every entity except m_loan gets the savings products, but the box is only shown for
            // loans and savings accounts.
            product.ItemsSource = code == "m_loan" ? template.LoanProducts : template.SavingsProducts;
            // Resetting the product here means a hidden product box never carries a product from
            // an earlier entity into the request.
            product.SelectedIndex = -1;
            product.Visibility = (code == "m_loan" || code == "m_savings_account") ? Visibility.Visible : Visibility.Collapsed;
        };
        // Setting the index runs the handler above, so the dependent boxes are filled before the
        // form opens.
        entity.SelectedIndex = 0;

        if (!await Dialogs.FormAsync(XamlRoot, "Create Entity Data Table Check",
            entity, status, table, product))
            return false;

        var entityCode = SystemExtrasApi.CheckEntities[(int)((Option)entity.SelectedItem!).Id].Item1;
        // Data table items are plain names, not Options, hence the string test; a product is only
        // required while its box is visible.
        if (status.SelectedItem is not Option statusOption || table.SelectedItem is not string datatable
            || (product.Visibility == Visibility.Visible && product.SelectedItem is null))
        {
            // An incomplete form returns false without saving, just like a cancelled one.
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Choose the status, data table and, for loans and savings, the product.");
            return false;
        }

        await SystemExtrasApi.CreateEntityCheckAsync(App.Api,
            SystemExtrasApi.CheckBody(entityCode, statusOption.Id, datatable, (product.SelectedItem as Option)?.Id));
        await Dialogs.DoneAsync(XamlRoot, "Check Created", $"The \"{datatable}\" data table is now required at {statusOption.Name}.");
        return true;
    }
}
