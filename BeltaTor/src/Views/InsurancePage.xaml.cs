/*
 * Each navigation to this page rebuilds its content as a two-row grid: a title, with a nested
 * frame beneath it that opens the search page with the insurance premiums value as its parameter.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

public sealed partial class InsurancePage : Page
{
    public InsurancePage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // A new frame is made on every visit, so earlier nested navigation is discarded.
        var frame = new Frame();
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition{Height=GridLength.Auto},
                new RowDefinition{Height=new GridLength(1,GridUnitType.Star)}
            }
        };
        grid.Children.Add(new TextBlock{Text="Insurance Premiums", Margin=new Thickness(24,24,24,0),Style=(Style)Application.Current.Resources["TitleTextBlockStyle"]});
        grid.Children.Add(frame);
        // Without this the frame stays in row 0, on top of the title.
        Grid.SetRow(frame,1);
        Content=grid;
        frame.Navigate(typeof(SearchPage),SubscriptionApi.InsurancePremiums);
    }
}
