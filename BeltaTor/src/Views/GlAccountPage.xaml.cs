/*
 * Shows one GL account, loaded by the id passed on navigation, as a title, a grid of labelled
 * facts, an optional description and actions that depend on the user's permissions. Load rebuilds
 * the whole body from scratch, so it runs on navigation and again after each enable/disable change
 * through Change. The body always starts with a bar holding Back, and Problem inserts error
 * banners at index 1, right after that bar. Handled API, network and timeout failures become
 * banners instead of escaping.
 */
using Landedex.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace BeltaTor.Views;

public sealed partial class GlAccountPage : Page
{
    private long id;
    /// <summary>
    /// A single container kept for the page's lifetime; Load clears its children rather than
    /// replacing it, so the ScrollViewer set on navigation keeps showing it.
    /// </summary>
    private readonly StackPanel body = new StackPanel { Spacing = 16, Padding = new Thickness(24) };

    public GlAccountPage() => InitializeComponent();

    /// <summary>
    /// Without a session every permission check fails, so all gated actions stay hidden.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // The cast throws unless navigation passed a boxed long id.
        id = (long)e.Parameter;
        // Replaces the XAML-defined content with the body built in code.
        Content = new ScrollViewer { Content = body };
        await Load();
    }

    private async Task Load()
    {
        // Clearing first lets a reload after a change start over without duplicated rows or old
        // banners.
        body.Children.Clear();
        var bar = new Grid();
        var back = new Button { Content = "Back" };
        back.Click += (_, _) => Frame.GoBack();
        bar.Children.Add(back);
        // The bar is added before the fetch so Back stays available when loading fails, and it
        // sits at index 0 where Problem expects it.
        body.Children.Add(bar);
        try
        {
            var a = await GlAccountsApi.GlAccountAsync(App.Api, id);
            var title = new TextBlock { Text = a.Name, Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
            AutomationProperties.SetAutomationId(title, "GlName");
            body.Children.Add(title);
            // The parent is found by scanning the whole chart of accounts; no match leaves it
            // null, and its row is skipped below.
            var parent = (await AccountingApi.ChartOfAccountsAsync(App.Api)).FirstOrDefault(c => c.Id == a.ParentId);
            var facts = new Microsoft.UI.Xaml.Controls.VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 260, ItemHeight = 56 };
            (string, string)[] rows =
            [
                ("GL Code", a.Code), ("Account Type", a.Type), ("Account Usage", a.Usage),
                ("Parent Account", parent == null ? null : parent.Code + " - " + parent.Name),
                ("Tag", a.Tag), ("Manual Entries", a.ManualEntries ? "Allowed" : "Not Allowed"),
                ("Status", a.Disabled ? "Disabled" : "Enabled"),
            ];
            foreach (var (label, value) in rows)
            {
                // A null or empty value drops the whole cell, so an account with no Tag shows no
                // Tag cell.
                if (!string.IsNullOrEmpty(value))
                    facts.Children.Add(new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = label, Opacity = 0.7, FontSize = 12 },
                            new TextBlock { Text = value, FontWeight = FontWeights.SemiBold }
                        }
                    });
            }
            body.Children.Add(facts);
            if (a.Description.Length > 0)
                body.Children.Add(new TextBlock { Text = a.Description, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            // Sub-accounts are offered only under Header accounts; the form gets no id, this
            // account as parent and its type id.
            if (a.Usage == "Header" && Can("CREATE_GLACCOUNT"))
                actions.Children.Add(Act("Create Sub-Account", "GlSub", () => Frame.Navigate(typeof(GlAccountFormPage), new GlFormRef(null, a.Id, a.TypeId))));
            if (Can("UPDATE_GLACCOUNT"))
            {
                actions.Children.Add(Act("Edit", "GlEdit", () => Frame.Navigate(typeof(GlAccountFormPage), new GlFormRef(a.Id, null, null))));
                // Label and styling follow the loaded state: an enabled account shows a red
                // Disable, a disabled one a plain Enable.
                actions.Children.Add(Act(a.Disabled ? "Enable" : "Disable", "GlState", async () =>
                {
                    var verb = a.Disabled ? "Enable" : "Disable";
                    // Sends the opposite of the loaded state, and Change then reloads so the
                    // button matches the new state.
                    if (await BeltaTor.Controls.Dialogs.ConfirmAsync(XamlRoot, verb + " GL Account", verb + " " + a.Name + "?"))
                        await Change(() => GlAccountsApi.SetGlAccountDisabledAsync(App.Api, a.Id, !a.Disabled));
                }, !a.Disabled));
            }
            if (Can("DELETE_GLACCOUNT"))
                actions.Children.Add(Act("Delete", "GlDelete", async () =>
                {
                    if (!await BeltaTor.Controls.Dialogs.ConfirmAsync(XamlRoot, "Delete GL Account", "Delete " + a.Name + "? This cannot be undone."))
                        return;
                    try
                    {
                        await GlAccountsApi.DeleteGlAccountAsync(App.Api, a.Id);
                        // The page leaves only after a successful delete; a failure keeps it open
                        // and shows a banner.
                        Frame.GoBack();
                    }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
                }, true));
            // The actions share the bar with Back, aligned to the right.
            bar.Children.Add(actions);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
    }

    private static Button Act(string label, string automationId, Action click, bool danger = false)
    {
        var b = new Button { Content = label };
        if (danger)
            b.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 180, 35, 24));
        AutomationProperties.SetAutomationId(b, automationId);
        b.Click += (_, _) => click();
        return b;
    }

    private async Task Change(Func<Task> change)
    {
        try
        {
            await change();
            // Reloading only after success means a failed change keeps the current view and just
            // adds a banner.
            await Load();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Problem(ex); }
    }

    /// <summary>
    /// Index 1 places the banner just below the bar; network and timeout failures get a generic
    /// message instead of the exception text.
    /// </summary>
    private void Problem(Exception ex) => body.Children.Insert(1, new InfoBar
    {
        Severity = InfoBarSeverity.Error,
        IsOpen = true,
        IsClosable = true,
        Message = ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.",
    });
}
