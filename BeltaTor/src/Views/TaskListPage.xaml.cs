/*
 * Shows a titled RecordList for the TaskSpec passed as the navigation parameter, with up to two
 * row actions. An action is offered only when it has a label, a run delegate and a permission the
 * current session grants. Each action asks for confirmation, runs against App.Api with the card's
 * id, then shows a completion dialog. The list is loaded only after the page content is in place.
 */
using System;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Reusable task page: title + record list with one or two row actions.</summary>
public sealed partial class TaskListPage : Page
{
    public TaskListPage() => InitializeComponent();

    /// <summary>
    /// A null permission hides the action, and a missing session counts as having no permission.
    /// </summary>
    private static bool Can(string? permission) => permission != null && (App.Api.Session?.Can(permission) ?? false);

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        var spec = (TaskSpec)e.Parameter;
        var list = new RecordList();
        // A null result leaves that row action unset. The delegate returns false when the user
        // declines and true after the run and the done dialog. Exceptions from run are not caught
        // here.
        Func<RecordCard, Task<bool>>? Action(string? label, string? permission, Func<LedgerApi, long, Task>? run)
            => label is null || run is null || !Can(permission)
                ? null
                : async card =>
                {
                    if (!await Dialogs.ConfirmAsync(XamlRoot!, label, $"{label} {card.Title}?"))
                        return false;
                    await run(App.Api, card.Id);
                    await Dialogs.DoneAsync(XamlRoot!, "Done", $"{card.Title}: {label.ToLowerInvariant()} saved.");
                    return true;
                };
        list.Configure(
            () => spec.Load(App.Api), spec.Empty, null, null,
            Action(spec.Action, spec.Permission, spec.Run),
            Action(spec.Second, spec.SecondPermission, spec.RunSecond),
            spec.Action, spec.Second ?? "Delete");
        // Row 1 is the star-sized row, so the list fills the height left under the title in the
        // auto-sized row 0.
        Grid.SetRow(list, 1);
        Content = new Grid
        {
            Padding = new Thickness(24), RowSpacing = 12,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } },
            Children =
            {
                new TextBlock { Text = spec.Title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                list,
            },
        };
        await list.ReloadAsync();
    }
}
