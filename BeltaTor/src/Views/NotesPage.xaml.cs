/*
 * On navigation, builds a page with a Back button, a title and a notes tab from the NotesRef
 * parameter's title, path and entity, then loads the tab.
 */
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class NotesPage : Page
{
    public NotesPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        var p = (NotesRef)e.Parameter;
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();

        var tab = EntityTabs.Notes(() => XamlRoot, p.Path, p.Entity);
        var grid = new Grid { Padding = new Thickness(24), RowSpacing = 12 };
        // The Back button and title rows size to their content; the tab's row takes the remaining
        // height.
        foreach (var h in new GridLength[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            grid.RowDefinitions.Add(new RowDefinition { Height = h });
        grid.Children.Add(back);
        var title = new TextBlock { Text = p.Title, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
        Grid.SetRow(title, 1); grid.Children.Add(title);
        Grid.SetRow(tab, 2); grid.Children.Add(tab);
        Content = grid;

        // The tab is loaded only after it has been placed in the page's Content.
        await tab.ReloadAsync();
    }
}
