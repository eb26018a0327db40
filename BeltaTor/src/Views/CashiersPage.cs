/*
 * Lists a teller's cashiers and, depending on the signed-in session's permissions, offers adding a
 * cashier and allocating or settling cash for one of them. A RecordList loads the cashiers through
 * the API and receives the add form and the two per-card actions as callbacks. Move serves both
 * card actions, and a flag chooses allocation or settlement. A Transactions button opens the
 * cashier transactions page for the same teller.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class CashiersPage : Page
{
    public CashiersPage() => InitializeComponent();

    /// <summary>
    /// With no session every check is false, so none of the guarded actions is offered.
    /// </summary>
    static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        var tellerId = (long)e.Parameter;
        var list = new RecordList();
        // When a permission is missing, null is passed in place of that action's label or
        // callback.
        list.Configure(() => CashiersApi.CashiersAsync(App.Api, tellerId),
            "No cashiers yet.",
            Can("CREATE_CASHIERS_FOR_TELLER") ? "Add Cashier" : null,
            async () =>
            {
                var staff = new ComboBox { Header = "Cashier", ItemsSource = await CashiersApi.CashierStaffAsync(App.Api, tellerId), DisplayMemberPath = "Name" };
                var from = new CalendarDatePicker { Header = "From", Date = DateTimeOffset.Now };
                var to = new CalendarDatePicker { Header = "To", Date = DateTimeOffset.Now };
                var fullDay = new CheckBox { Content = "Full Day", IsChecked = true };
                var note = new TextBox { Header = "Description" };
                // A cancelled form returns false without calling the API.
                if (!await Dialogs.FormAsync(XamlRoot, "Add Cashier", staff, from, to, fullDay, note)) return false;
                // Both dates are checked even though they start at today, because the pickers can
                // be cleared.
                if (staff.SelectedItem is not Option person || from.Date is null || to.Date is null)
                {
                    await Dialogs.DoneAsync(XamlRoot, "Not Added", "Choose the cashier and the dates.");
                    return false;
                }
                // Taking .Date drops the time of day, so only calendar days are sent; a pick made
                // at 15:40 on a given day is sent as midnight of that day.
                await CashiersApi.AddCashierAsync(App.Api, tellerId, person.Id, from.Date.Value.Date, to.Date.Value.Date,
                    fullDay.IsChecked == true, note.Text);
                return true;
            },
            Can("ALLOCATECASHIER_TELLER")
                ? card => Move(tellerId, card, allocate: true) : null,
            Can("SETTLECASHIER_TELLER")
                ? card => Move(tellerId, card, allocate: false) : null,
            "Allocate Cash", "Settle Cash");

        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        // Placed in row 0 with the back button, right-aligned so the two sit at opposite ends of
        // the same row.
        var contents = new Button { Content = "Transactions", HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetAutomationId(contents, "CashierTransactions");
        contents.Click += (_, _) => Frame.Navigate(typeof(CashierTransactionsPage), tellerId);
        var page = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        page.Children.Add(contents);
        foreach (var height in new GridLength[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) }) page.RowDefinitions.Add(new RowDefinition { Height = height });
        page.Children.Add(back);
        var title = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Cashiers", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
        Grid.SetRow(title, 1);
        page.Children.Add(title);
        Grid.SetRow(list, 2);
        page.Children.Add(list);
        Content = page;
        // The cashiers load only after the page content is in place.
        await list.ReloadAsync();
    }

    private async Task<bool> Move(long tellerId, RecordCard card, bool allocate)
    {
        var amount = new AmountBox { Header = "Amount (UGX)" };
        var date = new CalendarDatePicker { Header = "Date", Date = DateTimeOffset.Now };
        var note = new TextBox { Header = "Note" };
        var label = allocate ? "Allocate Cash" : "Settle Cash";
        if (!await Dialogs.FormAsync(XamlRoot, $"{label}: {card.Title}", amount, date, note)) return false;
        // The pattern rejects a missing amount as well as zero or negative ones.
        if (amount.Amount is not > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Enter an amount more than zero.");
            return false;
        }
        // A cleared date falls back to today, and the currency is fixed to UGX to match the amount
        // header.
        await CashiersApi.MoveCashAsync(App.Api, tellerId, card.Id, allocate, amount.Amount.Value, date.Date?.Date ?? DateTime.Today, note.Text, "UGX");
        await Dialogs.DoneAsync(XamlRoot, "Done", $"{label} of {amount.Amount:N0} saved for {card.Title}.");
        // Returns false here too, as on the cancelled and rejected paths.
        return false;
    }
}
