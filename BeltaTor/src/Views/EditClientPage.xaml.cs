/*
 * Loads a customer's editable record and the form's option lists in parallel on navigation and
 * fills the controls. On submit it copies the control values onto the loaded record, validates the
 * result, asks for confirmation and sends the update. Because submit starts from the stored
 * record, properties the form does not show carry over unchanged. API, network and cancellation
 * failures appear in the Problem bar through Show instead of escaping the async void handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views
{
    // Edit Client mirrors Add Client: it loads one customer's current
    // details into the same form, offers them back to the user, and
    // saves the edited record.
    public sealed partial class EditClientPage : Page
    {
        /// <summary>
        /// Null until both loads succeed, so after a failed load OnSubmit does nothing.
        /// </summary>
        private ClientForEdit? current;

        public EditClientPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // The navigation parameter must be a boxed long holding the customer id passed to
                // ClientForEditAsync.
                var id = (long)e.Parameter;
                // Both requests start before either is awaited, so they run concurrently. Reading
                // Result afterwards does not block because WhenAll has already waited for both.
                var template = CreateClientApi.ClientTemplateAsync(App.Api);
                var client = EditClientApi.ClientForEditAsync(App.Api, id);
                await Task.WhenAll(template, client);

                current = client.Result;
                Fill(template.Result, current);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                // API errors show their own message, while network failures and cancellations get
                // a fixed connection hint.
                Show(ex is ApiException o ? o.Message
                    : "Landedex could not be reached. Check your connection and try again.");
            }
        }

        // Which section of the form applies, and what is already entered.
        private void Fill(ClientTemplate t, ClientForEdit c)
        {
            // A legal form id of 1 picks the person layout. Any other id, such as 2, shows the
            // entity fields and hides the names, gender and marital status.
            var person = c.LegalFormId == 1;
            PersonNames.Visibility = person ? Visibility.Visible : Visibility.Collapsed;
            EntityFields.Visibility = person ? Visibility.Collapsed : Visibility.Visible;
            Gender.Visibility = PersonNames.Visibility;
            Marital.Visibility = PersonNames.Visibility;

            Surname.Text = c.Surname;
            GivenName.Text = c.GivenName;
            OtherNames.Text = c.OtherNames;
            FullName.Text = c.FullName;
            // A date string that fails invariant parsing leaves the picker unchanged instead of
            // throwing.
            if (DateTimeOffset.TryParse(c.DateOfBirth, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dob)) DateOfBirth.Date = dob;

            Set(Gender, t.Genders, c.GenderId);
            Set(Staff, t.Staff, c.StaffId);
            Set(Income, t.SourcesOfIncome, c.SourceOfIncomeId);
            Set(Marital, t.MaritalStatuses, c.MaritalStatusId);

            Mobile.Set(c.MobileNo);
            Email.Text = c.Email;
            IncomeOther.Text = c.IncomeOther;
            MaritalOther.Text = c.MaritalOther;
            Address.Text = c.Address;
            Incorp.Text = c.IncorpNumber;

            Set(BusinessLine, t.BusinessLines, c.BusinessLineId);
            if (DateTimeOffset.TryParse(c.SubmittedOn, CultureInfo.InvariantCulture, DateTimeStyles.None, out var submitted)) SubmittedOn.Date = submitted;
        }

        private static void Set(ComboBox box, IReadOnlyList<Option> options, long? id)
        {
            box.ItemsSource = options;
            // The selection is matched by Id, and an id with no matching option leaves the box
            // with nothing selected.
            box.SelectedItem = options.FirstOrDefault(o => o.Id == id);
        }

        /// <summary>
        /// The displayed name must equal "Other" exactly, so a different case or spelling does not
        /// count.
        /// </summary>
        private static bool IsOther(ComboBox box) => (box.SelectedItem as Option)?.Name == "Other";

        // Specify reveals when the other option is chosen.
        private void OnOtherChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both visibilities are recomputed on every call, whichever box raised the event.
            IncomeOther.Visibility = IsOther(Income) ? Visibility.Visible : Visibility.Collapsed;
            MaritalOther.Visibility = IsOther(Marital) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Leaving never changes anything, so it happens straight away.
        private void OnCancel(object sender, RoutedEventArgs e) => Frame.GoBack();

        private async void OnSubmit(object sender, RoutedEventArgs e)
        {
            if (current is null) return;

            // Builds a modified copy and leaves current untouched, so a rejected or failed save
            // keeps the loaded values. Other-text is blanked unless "Other" is selected. Dates are
            // written as yyyy-MM-dd, so 7 March 1990 becomes 1990-03-07, and an empty picker gives
            // null.
            var updated = current with
            {
                Surname = Surname.Text,
                GivenName = GivenName.Text,
                OtherNames = OtherNames.Text,
                FullName = FullName.Text,
                DateOfBirth = DateOfBirth.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                GenderId = (Gender.SelectedItem as Option)?.Id,
                StaffId = (Staff.SelectedItem as Option)?.Id,
                MobileNo = Mobile.Value,
                Email = Email.Text,
                SourceOfIncomeId = (Income.SelectedItem as Option)?.Id,
                IncomeOther = IsOther(Income) ? IncomeOther.Text : "",
                MaritalStatusId = (Marital.SelectedItem as Option)?.Id,
                MaritalOther = IsOther(Marital) ? MaritalOther.Text : "",
                Address = Address.Text,
                SubmittedOn = SubmittedOn.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                IncorpNumber = Incorp.Text,
                BusinessLineId = (BusinessLine.SelectedItem as Option)?.Id,
            };

            // Validation is told whether each Other option is selected, because the matching
            // free-text fields are emptied otherwise. Any problems are joined with "; " and shown
            // without contacting the server.
            var problems = EditClientApi.Validate(updated, IsOther(Income), IsOther(Marital));
            if (problems.Count > 0)
            {
                Show(string.Join("; ", problems.Values));
                return;
            }

            // Declining the dialog returns without sending anything.
            if (!await Dialogs.ConfirmAsync(XamlRoot, "Update Customer",
                    $"Save the changes to {current.DisplayName}?"))
                return;

            // Clears any earlier message and disables Submit so a second click cannot send the
            // update twice. The finally block re-enables it on every path.
            Problem.IsOpen = false;
            Submit.IsEnabled = false;
            try
            {
                await EditClientApi.UpdateClientAsync(App.Api, updated);
                await Dialogs.DoneAsync(XamlRoot, "Customer Updated", $"{current.DisplayName} has been updated.");
                // The page returns only after the success dialog is dismissed.
                Frame.GoBack();
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                Show(ex is ApiException o ? o.Message
                    : "Landedex could not be reached. Check your connection and try again.");
            }
            finally { Submit.IsEnabled = true; }
        }

        /// <summary>
        /// Replaces any previous message in the bar rather than adding to it.
        /// </summary>
        private void Show(string message)
        {
            Problem.Message = message;
            Problem.IsOpen = true;
        }
    }
}
