using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace BeltaTor.Views;

public sealed partial class LoanAccountPage : Page
{
    /// <summary>A history row: one transaction across seven columns.</summary>
    private static DataTemplate TransactionRowTemplate =>
        RowTemplate("Id", "Date", "Type", "Amount", "Principal", "Interest", "Balance");

    /// <summary>A schedule row: one instalment across eight columns.</summary>
    private static DataTemplate InstallmentRowTemplate =>
        RowTemplate("Period", "DueDate", "Principal", "Interest", "Fees", "Due", "Paid", "Outstanding");

    private static DataTemplate RowTemplate(params string[] fields)
    {
        // One star column per field, so every cell gets an equal share of the row width whatever
        // the field count.
        string columns = string.Concat(fields.Select(_ => "<ColumnDefinition Width=\"*\"/>"));
        // The double braces emit literal braces, giving {Binding Field, Mode=OneTime}; rows show
        // the value they were created with and do not follow later changes.
        string cells = string.Concat(fields.Select((field, column) =>
            $"<TextBlock Grid.Column=\"{column}\" Text=\"{{Binding {field}, Mode=OneTime}}\"/>"));
        // The template is parsed anew on every property read, so each caller gets its own
        // DataTemplate instance.
        return (DataTemplate)XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            $"<Grid><Grid.ColumnDefinitions>{columns}</Grid.ColumnDefinitions>{cells}</Grid></DataTemplate>");
    }

    /// <summary>
    /// Decided by the exact label text, not by a type or code.
    /// </summary>
    private static bool IsRepayment(LoanAction action) => action.Label == "Make Repayment";

    private static Option ClientOption(ClientRow row) =>
        new Option(row.ClientId, row.Name + " (" + row.CustomerNo + ")");

    /// <summary>
    /// Matches the form field by its exact label, so a renamed label stops this from recognising
    /// the amount.
    /// </summary>
    private static bool IsAmountField(KeyValuePair<string, string> field) => field.Key == "Amount (UGX)";

    /// <summary>An action's form is ready once every field it shows is filled: a date, an amount
    /// above zero, and a choice where the action requires one.</summary>
    private static bool ActionReady(CalendarDatePicker? date, AmountBox? amount, LoanAction action, ComboBox? choice) =>
        (date is null || date.Date.HasValue)
        && (amount is null || amount.Amount > 0)
        && (!action.ChoiceRequired || choice?.SelectedItem != null);

    private static bool DatedAmountReady(CalendarDatePicker date, AmountBox amount) =>
        date.Date.HasValue && amount.Amount > 0;

    /// <summary>The payment channel the radio buttons name; mobile money when none is picked.</summary>
    private static string Channel(RadioButtons how) => how.SelectedItem as string ?? "Mobile Money";

    /// <summary>Mobile money needs no date, amount or note; cash and bank payments also need a payment
    /// type, a narration and a receipt number.</summary>
    private static void ShowChannelFields(RadioButtons how, CalendarDatePicker date, AmountBox amount, TextBox note,
        ComboBox type, TextBox narration, TextBox receipt, IReadOnlyList<PaymentTypeChoice> types)
    {
        bool mobile = Channel(how) == "Mobile Money";
        // Any channel other than mobile money shows these three, including the customer's savings
        // channel, which hides the type, narration and receipt fields below.
        date.Visibility = amount.Visibility = note.Visibility = mobile ? Visibility.Collapsed : Visibility.Visible;

        string channel = Channel(how);
        bool manual = channel == "Cash" || channel == "Bank";
        type.Visibility = narration.Visibility = receipt.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        if (manual)
        {
            // Passing true asks ForChannel for the cash payment types, false for the bank ones; a
            // lone match is picked for the user, otherwise the box starts empty so an earlier
            // channel's choice is not kept.
            IReadOnlyList<PaymentTypeChoice> choices = LoanApprovalApi.ForChannel(types, Channel(how) == "Cash");
            type.ItemsSource = choices;
            type.SelectedIndex = choices.Count == 1 ? 0 : -1;
        }
    }

    /// <summary>
    /// Only mobile money is ready with nothing filled in; savings needs just a date and an amount
    /// above zero.
    /// </summary>
    private static bool RepaymentReady(RadioButtons how, CalendarDatePicker date, AmountBox amount,
        ComboBox type, TextBox narration) =>
        Channel(how) switch
        {
            "Mobile Money" => true,
            "Customer's Savings" => date.Date.HasValue && amount.Amount > 0,
            _ => date.Date.HasValue && amount.Amount > 0 && type.SelectedItem != null
                && LoanApprovalApi.NarrationOk(narration.Text),
        };

    /// <summary>
    /// Paying in from savings needs a source account and any non-blank narration, while cash and
    /// bank require NarrationOk and a payment type.
    /// </summary>
    private static bool PayInReady(RadioButtons how, ComboBox from, CalendarDatePicker date, AmountBox amount,
        ComboBox type, TextBox narration) =>
        Channel(how) switch
        {
            "Mobile Money" => true,
            "Customer's Savings" => from.SelectedItem != null && amount.Amount > 0 && date.Date.HasValue
                && narration.Text.Trim().Length > 0,
            _ => date.Date.HasValue && amount.Amount > 0 && type.SelectedItem != null
                && LoanApprovalApi.NarrationOk(narration.Text),
        };

    /// <summary>A text field of a saved collateral record's details; empty when it has none.</summary>
    private static string DetailText(CollateralRecord? record, string name)
    {
        // Null-conditional access makes a null record compare as not Object, so the null case
        // falls through to the empty result before Details is touched.
        if (record?.Details.ValueKind != JsonValueKind.Object
            || !record.Details.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
            return "";
        return value.GetString() ?? "";
    }

    /// <summary>A date of a saved collateral record's details, stored as [year, month, day].</summary>
    private static DateTimeOffset? DetailDate(CollateralRecord? record, string name)
    {
        if (record?.Details.ValueKind != JsonValueKind.Object || !record.Details.TryGetProperty(name, out JsonElement value))
            return null;
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != 3)
            return null;
        // Each element is read with GetInt32 as year, month, day; a non-number element throws, and
        // an impossible date such as month 13 makes the DateTime constructor throw instead of
        // returning null.
        return new DateTimeOffset(new DateTime(value[0].GetInt32(), value[1].GetInt32(), value[2].GetInt32()));
    }

    private static Func<Option, bool> SameType(CollateralRecord record) => type => type.Id == record.TypeId;

    /// <summary>
    /// A record without a text tenure matches a tenure whose code is the empty string.
    /// </summary>
    private static Func<CodeOption, bool> SameTenure(CollateralRecord? record) =>
        tenure => tenure.Code == DetailText(record, "tenure");

    private static Func<CodeOption, bool> SameRegistration(CollateralRecord? record) =>
        registration => registration.Code == DetailText(record, "registrationKind");

    /// <summary>Land shows its tenure and the spouse's consent and asks for a title or plot number;
    /// anything else asks for a logbook or serial number. A new record defaults to a mortgage on land
    /// and to a security interest otherwise.</summary>
    private static void ShowCollateralType(ComboBox type, ComboBox tenure, CheckBox spouse, TextBox reference,
        ComboBox kind, CollateralRecord? record, CollateralOptions options)
    {
        Option? selected = type.SelectedItem as Option;
        bool land = selected is not null && LoanCollateralApi.IsLand(selected.Name);
        tenure.Visibility = spouse.Visibility = land ? Visibility.Visible : Visibility.Collapsed;
        reference.Header = land ? "Title or Plot No." : "Logbook or Serial No.";
        // Only a new record gets the default registration kind; an edited record keeps the kind it
        // was saved with.
        if (record is null)
            kind.SelectedItem = options.Registrations.FirstOrDefault(registration =>
                registration.Code == (land ? "MORTGAGE" : "SECURITY_INTEREST"));
    }

    private static bool CollateralReady(ComboBox type, AmountBox value) =>
        type.SelectedItem != null && value.Amount > 0;
}
