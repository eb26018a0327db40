using System.Globalization;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>
/// One next of kin for a customer being created, asked in a dialog over the family options of the
/// client template.
/// </summary>
public static class KinDialog
{
    /// <summary>
    /// Returns null when cancelled, or when CreateClientApi.ValidateKin finds a problem, which is
    /// told in a dialog first.
    /// </summary>
    public static async Task<NewKin?> AskAsync(XamlRoot root, ClientTemplate template)
    {
        var given = new TextBox { Header = "Given Name" };
        var middle = new TextBox { Header = "Other Names" };
        var surname = new TextBox { Header = "Surname" };
        var qualification = new TextBox { Header = "Qualification" };
        var age = new NumberBox { Header = "Age", Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden };
        var dependent = new CheckBox { Content = "Dependent" };
        var relationship = new ComboBox { Header = "Relationship", ItemsSource = template.KinRelationships, DisplayMemberPath = "Name" };
        var gender = new ComboBox { Header = "Gender", ItemsSource = template.KinGenders, DisplayMemberPath = "Name" };
        var profession = new ComboBox { Header = "Profession", ItemsSource = template.KinProfessions, DisplayMemberPath = "Name" };
        var marital = new ComboBox { Header = "Marital Status", ItemsSource = template.KinMaritalStatuses, DisplayMemberPath = "Name" };
        var mobile = new PhoneField { Header = "Mobile Number" };
        var email = new TextBox { Header = "Email" };
        var born = new CalendarDatePicker { Header = "Date of Birth" };
        if (!await Dialogs.FormAsync(root, "Add Next of Kin", given, middle, surname, qualification, age,
                dependent, relationship, gender, profession, marital, mobile, email, born))
            return null;
        // An empty NumberBox reads as NaN, which becomes a missing age for the validation below.
        var years = Numbers.Read(age);
        var kin = new NewKin(given.Text, middle.Text, surname.Text, qualification.Text,
            double.IsNaN(years) ? null : (int)years, dependent.IsChecked == true,
            (relationship.SelectedItem as Option)?.Id, (gender.SelectedItem as Option)?.Id,
            (profession.SelectedItem as Option)?.Id, (marital.SelectedItem as Option)?.Id,
            mobile.Value, email.Text.Trim(), born.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        var problems = CreateClientApi.ValidateKin(kin);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(root, "Next of Kin Not Added", string.Join("; ", problems));
            return null;
        }
        return kin;
    }
}
