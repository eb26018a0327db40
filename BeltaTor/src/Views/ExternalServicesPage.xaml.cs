/*
 * Shows the settings of the external service picked in the combo box and saves them back. Each
 * selection fetches that service's key/value settings and builds one box per key, with a reader
 * per key kept in a dictionary. Save confirms first, then sends every reader's current value under
 * the same keys. API, network and cancellation errors appear in the error bar.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using System.Net.Http;

namespace BeltaTor.Views;

public sealed partial class ExternalServicesPage : Page
{
    private readonly ComboBox service = new() { Header = "Service", Width = 320 };
    private readonly StackPanel fields = new() { Spacing = 10 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Maps each setting key to a closure that reads its box's current value; Save builds its
    /// payload from this.
    /// </summary>
    private readonly Dictionary<string, Func<string>> readers = new();
    /// <summary>Counts the loads started, so only the latest selection's answer fills the form.</summary>
    private int loads;

    public ExternalServicesPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(service, "ExternalService");

        service.ItemsSource = ProductExtrasApi.Services.Select(s => s.Title).ToList();
        // Loads can overlap when the selection changes quickly, so Load uses the counter to drop
        // stale answers.
        service.SelectionChanged += async (_, _) => await Load();

        var save = FormLayout.Submit();
        save.Content = "Save";
        // A null session or a missing permission leaves Save disabled.
        save.IsEnabled = App.Api.Session?.Can("UPDATE_EXTERNALSERVICES") ?? false;
        save.Click += async (_, _) =>
        {
            if (service.SelectedIndex < 0)
                return;
            // The index matches Services because ItemsSource was built from Services in the same
            // order.
            var key = ProductExtrasApi.Services[service.SelectedIndex].Service;
            if (!await Dialogs.ConfirmAsync(XamlRoot, "Save Settings", $"Save the {ProductExtrasApi.Services[service.SelectedIndex].Title} settings?"))
                return;
            try
            {
                await ProductExtrasApi.SaveExternalServiceAsync(App.Api, key,
                    readers.ToDictionary(r => r.Key, r => r.Value()));
                await Dialogs.DoneAsync(XamlRoot, "Settings Saved", "The settings were saved.");
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
        };

        Content = FormLayout.Build("External Services", problem, save, () =>
        {
            if (Frame.CanGoBack)
                Frame.GoBack();
        }, service, fields);
    }

    private async Task Load()
    {
        // Clearing both before the fetch keeps readers matched to the visible boxes; on a failed
        // load, both stay empty. An answer that comes back after a later selection is dropped.
        var load = ++loads;
        fields.Children.Clear();
        readers.Clear();
        try
        {
            var settings = await ProductExtrasApi.ExternalServiceAsync(App.Api,
                ProductExtrasApi.Services[service.SelectedIndex].Service);
            // Example: selecting A then B makes loads 1 and 2; if A's answer arrives last, 1 != 2
            // and it is dropped.
            if (load != loads) return;
            foreach (var (key, value) in settings)
            {
                if (ProductExtrasApi.IsSecret(key))
                {
                    var box = new PasswordBox { Header = DatatablesApi.Label(key), Width = 420, Password = value };
                    fields.Children.Add(box);
                    // The closure captures this box, so it returns whatever the user typed.
                    readers[key] = () => box.Password;
                }
                else
                {
                    var box = new TextBox { Header = DatatablesApi.Label(key), Width = 420, Text = value };
                    fields.Children.Add(box);
                    readers[key] = () => box.Text;
                }
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { FormLayout.Show(problem, ex); }
    }
}
