/*
 * Maintains the organisation's currency list in memory and saves it through the API. On load it
 * fetches the held and available currencies, turns both into options labelled "Name (Code)" with
 * id 0, shows the held ones in the list and offers the available ones in the combo box. Add and
 * Remove change `chosen`, and `Show` redraws the list from it after each change. Save turns each
 * label back into its code.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Choosing and saving the organisation's currencies.</summary>
public sealed partial class CurrenciesPage : Page
{
    private readonly ListView selected;
    private readonly ComboBox add;
    private readonly InfoBar problem;
    /// <summary>
    /// The working set that Save sends; the ListView only ever displays a copy of it.
    /// </summary>
    private readonly List<Option> chosen = new();
    private IReadOnlyList<Currency> all = Array.Empty<Currency>();

    public CurrenciesPage()
    {
        selected = new ListView
        { SelectionMode = ListViewSelectionMode.Single, DisplayMemberPath = "Name", MaxHeight = 360, Width = 420 };
        add = new ComboBox { Header = "Add Currency", Width = 320, DisplayMemberPath = "Name" };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        InitializeComponent();

        AutomationProperties.SetAutomationId(selected, "CurrencyList");

        var addButton = new Button { Content = "Add", VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom };
        addButton.Click += (_, _) =>
        {
            // Options all carry id 0, so duplicates are detected by label: picking "Euro (EUR)"
            // when it is already chosen does nothing.
            if (add.SelectedItem is Option option && chosen.All(c => c.Name != option.Name))
            {
                chosen.Add(option);
                Show();
            }
        };

        var remove = new Button { Content = "Remove Selected" };
        remove.Click += (_, _) =>
        {
            // The list shows a copy of `chosen` holding the same option instances, so the selected
            // item is found and removed from `chosen`.
            if (selected.SelectedItem is Option option) { chosen.Remove(option); Show(); }
        };

        var submit = FormLayout.Submit();
        submit.Click += async (_, _) =>
        {
            // An empty selection is refused here, before any request is made.
            if (chosen.Count == 0) { FormLayout.Show(problem, "Keep at least one currency."); return; }
            try
            {
                await OrgOpsApi.SaveCurrenciesAsync(App.Api, chosen.Select(Code));
                await Dialogs.DoneAsync(XamlRoot, "Currencies Updated", "The currencies were saved.");
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, ex);
            }
        };

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 14,
                Padding = new Microsoft.UI.Xaml.Thickness(24),
                Children =
                {
                    new TextBlock { Text = "Currencies", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["TitleTextBlockStyle"] },
                    problem, selected, remove,
                    new StackPanel
                    {
                        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                        Spacing = 8,
                        Children = { add, addButton },
                    },
                    submit,
                },
            },
        };

        Loaded += async (_, _) =>
        {
            try
            {
                var (held, available) = await OrgOpsApi.CurrenciesListAsync(App.Api);
                all = available;
                chosen.Clear();
                // Clearing first lets a repeated Loaded event replace the held currencies instead
                // of appending them a second time.
                chosen.AddRange(held.Select(c => new Option(0, Label(c))));
                add.ItemsSource = available.Select(c => new Option(0, Label(c))).ToList();
                Show();
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, ex);
            }
        };
    }

    private static string Label(Currency c) => $"{c.Name} ({c.Code})";

    // The code is what the API understands.
    private static string Code(Option o) => o.Name[(o.Name.LastIndexOf('(') + 1)..^1];

    /// <summary>
    /// A plain List raises no change notifications, so a fresh copy is assigned to make the
    /// ListView redraw.
    /// </summary>
    private void Show() => selected.ItemsSource = chosen.ToList();
}
