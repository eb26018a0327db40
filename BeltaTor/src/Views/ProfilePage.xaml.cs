/*
 * Shows the signed-in staff member's profile and lets them change their password. Load clears and
 * rebuilds the page body on each load. It fetches the profile for the session user and lays out
 * the name, a grid of facts and the roles with their descriptions; without a session the body
 * stays empty. The password change collects two entries in a form dialog and checks them locally.
 * Only then does it call the API, reporting each outcome in a dialog.
 */
using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>The signed-in staff member's own profile.</summary>
public sealed partial class ProfilePage : Page
{
    /// <summary>
    /// Kept as a field so Load can clear and refill it on every load.
    /// </summary>
    private readonly StackPanel body = new StackPanel { Spacing = 16, Padding = new Thickness(24) };

    public ProfilePage()
    {
        InitializeComponent();
        Content = new ScrollViewer { Content = body };
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // Clearing first means a second Loaded rebuilds the page instead of appending a copy.
        body.Children.Clear();
        if (App.Api.Session is not { } session) return;
        try
        {
            var profile = await PersonalApi.ProfileAsync(App.Api, session.UserId);
            var change = new Button { Content = "Change Password", HorizontalAlignment = HorizontalAlignment.Right };
            AutomationProperties.SetAutomationId(change, "ChangePassword");
            // Captures the session user id from this load, so the password change targets the user
            // whose profile is shown.
            change.Click += async (_, _) => await ChangePassword(session.UserId);
            var name = new TextBlock { Text = profile.Name, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
            AutomationProperties.SetAutomationId(name, "ProfileName");
            // Name and button share one grid cell, and the button's right alignment puts it at the
            // far end of the title row.
            body.Children.Add(new Grid { Children = { name, change } });

            var facts = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 300, ItemHeight = 56 };
            // Language is fixed text, not read from the profile or session.
            foreach (var (label, value) in new[] { ("Institution ID", session.Tenant), ("Email", profile.Email), ("Office", profile.Office), ("Language", "English") })
            {
                // Null or empty values are skipped: a profile with no office shows three tiles
                // instead of four.
                if (string.IsNullOrEmpty(value)) continue;
                facts.Children.Add(new StackPanel { Children =
                {
                    new TextBlock { Text = label, Opacity = 0.7, FontSize = 12 },
                    new TextBlock { Text = value, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                } });
            }
            body.Children.Add(facts);

            body.Children.Add(new TextBlock { Text = "Roles", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });
            foreach (var (role, description) in profile.Roles)
                body.Children.Add(new StackPanel { Children =
                {
                    new TextBlock { Text = role, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    new TextBlock { Text = description, Opacity = 0.8, TextWrapping = TextWrapping.Wrap },
                } });
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Server errors show their own message, while connection failures and cancellations
            // get a generic one.
            body.Children.Add(new InfoBar { Severity = InfoBarSeverity.Error, IsOpen = true,
                Message = error is ApiException api ? api.Message : "Landedex could not be reached. Check your connection and try again." });
        }
    }

    private async Task ChangePassword(long userId)
    {
        var password = new PasswordBox { Header = "New Password" };
        var repeat = new PasswordBox { Header = "Repeat New Password" };
        // Cancelling the form dialog returns without checking or sending anything.
        if (!await Controls.Dialogs.FormAsync(XamlRoot, "Change Password", new FrameworkElement[] { password, repeat })) return;
        // Checking runs before any request; any problems are joined by spaces into one dialog
        // message, and nothing is sent.
        var problems = PersonalApi.ValidatePassword(password.Password, repeat.Password);
        if (problems.Count > 0) { await Controls.Dialogs.DoneAsync(XamlRoot, "Password Not Changed", string.Join(" ", problems)); return; }
        try
        {
            // Both entries go to the server along with the user id.
            await PersonalApi.ChangePasswordAsync(App.Api, userId, password.Password, repeat.Password);
            await Controls.Dialogs.DoneAsync(XamlRoot, "Password Changed", "Sign in with the new password next time.");
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException)
        {
            await Controls.Dialogs.DoneAsync(XamlRoot, "Password Not Changed",
                error is ApiException api ? api.Message : "Landedex could not be reached. Check your connection and try again.");
        }
    }
}
