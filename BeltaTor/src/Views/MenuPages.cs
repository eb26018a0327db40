/*
 * Two pages that build their layout in code when navigated to and host a SearchPage in an inner
 * Frame, giving it a query built by StandingInstructionsApi. The standing-instructions page reads
 * an InstructionRef parameter for its title and client id, and adds a create button only when the
 * session grants CREATE_STANDINGINSTRUCTION. The transfers page takes a long parameter. On both
 * pages, Back pops the page's own Frame, not the embedded one.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace BeltaTor.Views;

public sealed partial class StandingInstructionsPage : Page
{
    public StandingInstructionsPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        var target = (InstructionRef)e.Parameter!;
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        var bar = new Grid { Margin = new Thickness(24, 24, 24, 0), Children = { back } };

        // A missing session makes this compare null to true, which is false, so the create button
        // is left out.
        if (App.Api.Session?.Can("CREATE_STANDINGINSTRUCTION") == true)
        {
            var create = new Button
            {
                Content = "Create Standing Instructions",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            AutomationProperties.SetAutomationId(create, "InstructionCreate");
            // The with expression copies target with Id set to null and the client fields kept,
            // and hands that copy to StandingInstructionPage.
            create.Click += (_, _) => Frame.Navigate(typeof(StandingInstructionPage),
                target with { Id = null });
            bar.Children.Add(create);
        }

        // The inner Frame keeps SearchPage's navigation apart from this page's Frame, so Back
        // leaves this page as a whole.
        var embed = new Frame();
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var title = new TextBlock
        {
            Text = target.ClientName + ": Standing Instructions",
            Margin = new Thickness(24, 12, 24, 0),
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
        };
        grid.Children.Add(bar);
        grid.Children.Add(title);
        grid.Children.Add(embed);
        // The bar takes row 0 by default, the title row 1, and the search frame row 2, which fills
        // the remaining height.
        Grid.SetRow(title, 1);
        Grid.SetRow(embed, 2);
        Content = grid;
        embed.Navigate(typeof(SearchPage), StandingInstructionsApi.ForClient(target.ClientId));
    }
}

public sealed partial class InstructionTransfersPage : Page
{
    public InstructionTransfersPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        var back = new Button { Content = "Back", Margin = new Thickness(24, 24, 24, 0) };
        back.Click += (_, _) => Frame.GoBack();
        var embed = new Frame();
        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children = { back, embed },
        };
        Grid.SetRow(embed, 1);
        // The parameter must be a boxed long, or the unboxing cast throws.
        embed.Navigate(typeof(SearchPage), StandingInstructionsApi.Transfers((long)e.Parameter!));
    }
}
