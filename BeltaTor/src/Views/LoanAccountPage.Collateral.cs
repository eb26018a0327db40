/*
 * Shows a form for adding or editing one piece of loan collateral and saves what the user enters.
 * It loads the allowed options and, for an existing record, that record, then fills the controls
 * from the record's fields and its Details JSON object through the local helpers Details and Date.
 * The form is shown in a loop: a failed value check shows a message and reopens it, while a
 * passing entry is sent as a CollateralInput to add or update and returns true. The method returns
 * false once Form returns false.
 */
using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    /// <summary>Opens one loan collateral record, or adds it when missing.</summary>
    async Task<bool> Collateral(long? collateralId)
    {
        CollateralOptions options = await LoanCollateralApi.CollateralOptionsAsync(App.Api, id);
        // With a null collateralId no record is fetched, so every control starts empty or
        // unselected and the save path adds a new record.
        CollateralRecord record = collateralId is long recordId ? await LoanCollateralApi.CollateralRecordAsync(App.Api, id, recordId) : null;
        ComboBox type = new() { Header = "Collateral Type", ItemsSource = options.Types, DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(type, "CollateralType");
        // If no option matches the stored TypeId, nothing is selected, and the form's check keeps
        // it from saving until a type is chosen.
        if (record != null) type.SelectedItem = options.Types.FirstOrDefault(kind => kind.Id == record.TypeId);
        AmountBox value = new() { Header = "Market Value (UGX)", Amount = record?.Value };
        AutomationProperties.SetAutomationId(value, "CollateralValue");
        AmountBox forced = new() { Header = "Forced-Sale Value (UGX)", PlaceholderText = "Optional" };
        // The value is read only when it is a JSON number, and the cast to long drops any
        // fraction, so 1500.75 becomes 1500.
        if (record?.Details is { ValueKind: JsonValueKind.Object } details && details.TryGetProperty("forcedSaleValue", out JsonElement property) &&
            property.ValueKind == JsonValueKind.Number) forced.Amount = (long)property.GetDecimal();
        TextBox description = new() { Header = "Description", Text = record?.Description ?? "" };
        ComboBox tenure = new() { Header = "Tenure", ItemsSource = options.Tenures, DisplayMemberPath = "Label", PlaceholderText = "Optional", HorizontalAlignment = HorizontalAlignment.Stretch };
        tenure.SelectedItem = options.Tenures.FirstOrDefault(option => option.Code == Details("tenure"));
        TextBox reference = new() { Header = "Title or Plot No.", Text = Details("reference"), MaxLength = 100 };
        AutomationProperties.SetAutomationId(reference, "CollateralReference");
        TextBox location = new() { Header = "Location", Text = Details("location"), MaxLength = 150 };
        TextBox owner = new() { Header = "Registered Owner", Text = Details("ownerName"), MaxLength = 150 };
        CheckBox spouse = new() { Content = "Spouse Consented (Family Home)" };
        // Only a JSON true ticks the box; false or any other kind clears it, and a missing key
        // leaves it unticked.
        if (record?.Details is { ValueKind: JsonValueKind.Object } detail && detail.TryGetProperty("spouseConsent", out JsonElement spouseElement)) spouse.IsChecked = spouseElement.ValueKind == JsonValueKind.True;
        // MaxDate keeps the picker from offering future dates.
        CalendarDatePicker valued = new() { Header = "Valued On", Date = Date("valuedOn"), MaxDate = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        TextBox valuer = new() { Header = "Valuer", Text = Details("valuer"), MaxLength = 150 };
        ComboBox kind = new() { Header = "Registered As", ItemsSource = options.Registrations, DisplayMemberPath = "Label", PlaceholderText = "Optional", HorizontalAlignment = HorizontalAlignment.Stretch };
        kind.SelectedItem = options.Registrations.FirstOrDefault(option => option.Code == Details("registrationKind"));
        TextBox registration = new() { Header = "Registration No.", Text = Details("registrationNumber"), MaxLength = 100 };
        CalendarDatePicker registered = new() { Header = "Registered On", Date = Date("registeredOn"), MaxDate = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Land shows its tenure and consent under "Title or Plot No."; other collateral keeps the
        // same field as "Logbook or Serial No." (ShowCollateralType).
        void Sync() => ShowCollateralType(type, tenure, spouse, reference, kind, record, options);
        // Returns "" when there is no record, Details is not an object, the key is missing, or its
        // value is not a string.
        string Details(string name) => record?.Details is { ValueKind: JsonValueKind.Object } data && data.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";
        // A stored string that is not exactly yyyy-MM-dd gives null rather than failing. With no
        // offset in the text, DateTimeStyles.None applies the local one.
        DateTimeOffset? Date(string name) { string value = Details(name); return value == "" ? null : DateTimeOffset.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTimeOffset date) ? date : null; }
        // Changing the type re-runs Sync, so the land-only fields follow the current choice.
        type.SelectionChanged += delegate { Sync(); };
        // This runs once before the form opens, so an edited non-land record starts with its land
        // fields hidden.
        Sync();
        string title = record == null ? "Add Collateral" : "Edit Collateral";
        // Form only allows saving once a type and a market value are set.
        while (await Form(title, new FrameworkElement[] { type, value, forced, description, tenure, reference, location, owner, spouse, valued, valuer, kind, registration, registered }, () => type.SelectedItem != null && value.Amount != null))
        {
            // Equal values pass. A market value of 10,000,000 with a forced-sale value of
            // 12,000,000 is refused, and continue reopens the same controls with what was entered
            // still in them.
            if (forced.Amount is long forcedValue && forcedValue > value.Amount)
            {
                await Dialogs.DoneAsync(XamlRoot, title, "The forced-sale value cannot be more than the market value.");
                continue;
            }
            // For non-land types, tenure and spouse consent are sent as null even if their
            // controls still hold values.
            bool land = LoanCollateralApi.IsLand(((Option)type.SelectedItem).Name);
            // Dates are written in the same invariant yyyy-MM-dd form that Date parses.
            CollateralInput input = new(((Option)type.SelectedItem).Id, value.Amount.Value, forced.Amount, description.Text,
                land ? (tenure.SelectedItem as CodeOption)?.Code : null, reference.Text, location.Text, owner.Text,
                land ? spouse.IsChecked == true : null, valued.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), valuer.Text,
                (kind.SelectedItem as CodeOption)?.Code, registration.Text, registered.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Without a loaded record this adds a new entry. Otherwise it updates the loaded
            // record by its Id.
            if (record == null) await LoanCollateralApi.AddCollateralAsync(App.Api, id, input);
            else await LoanCollateralApi.UpdateCollateralAsync(App.Api, id, record.Id, input);
            await Dialogs.DoneAsync(XamlRoot, title, record == null ? "The collateral is on the loan." : "The collateral is saved.");
            return true;
        }
        return false;
    }
}
