/*
 * Shows the signed-in cashier's till for the day, fetched once when the page loads. The layout is
 * built in code into one stack. The Loaded handler adds either a not-assigned message, or a
 * heading, a wrap grid of summary figures and a list of till transactions. Load failures of the
 * caught kinds show an error bar instead.
 */
using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>The signed-in cashier's own drawer.</summary>
public sealed partial class MyTillPage : Page
{
    public MyTillPage()
    {
        InitializeComponent();
        var body = new StackPanel { Spacing = 16, Padding = new Thickness(24) };
        body.Children.Add(new TextBlock { Text = "My Till", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] });
        // The page's content is replaced by this code-built scroll view, so everything shown lives
        // in body.
        Content = new ScrollViewer { Content = body };
        Loaded += async (_, _) =>
        {
            try
            {
                var till = await PersonalApi.MyTillAsync(App.Api);
                // A null till means no assignment for today; the message gets an automation id,
                // and returning skips the rest of the layout.
                if (till is null)
                {
                    var none = new TextBlock { Text = "You are not assigned to a till today. Ask a supervisor to add you as a cashier (Organization > Tellers).", TextWrapping = TextWrapping.Wrap, Opacity = 0.85 };
                    AutomationProperties.SetAutomationId(none, "TillNone");
                    body.Children.Add(none);
                    return;
                }
                // The office is appended only when present: teller "T1" with office "Main" gives
                // "T1, Main", and with no office just "T1".
                body.Children.Add(new TextBlock { Text = till.Teller + (till.Office is null ? "" : ", " + till.Office), Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
                body.Children.Add(new TextBlock { Text = $"{till.Staff} · {till.Period}", Opacity = 0.8 });

                var facts = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 240, ItemHeight = 70 };
                foreach (var (label, value) in till.Summary)
                    facts.Children.Add(new StackPanel { Children =
                    {
                        new TextBlock { Text = label, Opacity = 0.7, FontSize = 12 },
                        new TextBlock { Text = value, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    } });
                body.Children.Add(facts);

                var moves = new RecordList();
                // The loader hands back the transactions already fetched above, so reloading the
                // list redraws them without another API call.
                moves.Configure(() => Task.FromResult<IReadOnlyList<RecordCard>>(till.Transactions), emptyMessage: "No till movements yet today.", editButton: "Edit", deleteButton: "Delete");
                body.Children.Add(moves);
                await moves.ReloadAsync();
            }
            catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
            {
                // Only API, HTTP and cancellation errors land here; any other exception is not
                // caught by this handler.
                body.Children.Add(new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = true, Message = "We could not load your till. Please try again." });
            }
        };
    }
}
