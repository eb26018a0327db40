/*
 * Shows a Back button above a nested frame that hosts SearchPage with a job-history report for the
 * record id passed in. The navigation parameter must be a boxed long, or the cast throws. Back
 * leaves this page through the outer frame, not the nested one.
 */
namespace BeltaTor.Views;

using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

/// <summary>Job history of one record, shown in an embedded search page.</summary>
public sealed partial class JobHistoryPage : Page
{
    public JobHistoryPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        var back = new Button { Content = "Back", Margin = new Thickness(24, 24, 24, 0) };
        back.Click += (_, _) => Frame.GoBack();
        var frame = new Frame();
        var layout = new Grid { RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) } } };
        layout.Children.Add(back);
        layout.Children.Add(frame);
        Grid.SetRow(frame, 1);
        Content = layout;
        frame.Navigate(typeof(SearchPage), ReportSearch.JobHistory((long)e.Parameter));
    }
}
