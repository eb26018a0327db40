/*
 * Page whose heading is the string passed as the navigation parameter, or blank when the parameter
 * is not a string.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class NotAvailablePage : Page {
    public NotAvailablePage() {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) {
        Heading.Text = e.Parameter as string ?? "";
    }
}
