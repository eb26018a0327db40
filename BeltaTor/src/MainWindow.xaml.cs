using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Landedex.Core;
using BeltaTor.Controls;
using BeltaTor.Views;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace BeltaTor;

/// <summary>
/// The access-controlled title bar typed as the global ledger search, reachable from every
/// screen once signed in, with the person's name / office / initials and a menu carrying
/// profile, settings and sign out.
///
/// Root is the frame everything navigates inside; Search, Account, UserName, UserOffice and
/// Initials are the elements repainted on every sign-in / sign-out transition. The title bar
/// is this window's only titlebar.
///
/// Search shows live results in bands (one per section) as the person types, each opening its
/// record. Enter with no suggestion, or the "All results for …" row, hands the query to the
/// Search tab (ShellPage.ShowSearch). A dispatcher timer debounces typing by 300 ms.
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DisplaySettings.Apply(DisplaySettings.Theme);

        // Custom titlebar: the access row's search box and account flyout keep clicking,
        // but everywhere else drags/maximises the window and the page name stays visible.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindowTitleBar tb = AppWindow.TitleBar;
        tb.PreferredHeightOption = TitleBarHeightOption.Tall;
        tb.ButtonBackgroundColor = Colors.Transparent;
        tb.ButtonInactiveBackgroundColor = Colors.Transparent;
        tb.ButtonForegroundColor = Colors.White;
        tb.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF);
        tb.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF);
        tb.ButtonHoverForegroundColor = Colors.White;
        tb.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF);
        tb.ButtonPressedForegroundColor = Colors.White;

        // The window opens maximized. The flag keeps the launcher smoke's window from
        // covering the monitor it checks.
        if (AppWindow.Presenter is OverlappedPresenter presenter
            && Environment.GetEnvironmentVariable("LANDEDEX_UI_TEST") != "1")
            presenter.Maximize();

        // The async lambda is fire-and-forget. Any exception that Suggest does not filter is
        // raised on the UI thread.
        typing.Tick += async (_, _) => await Suggest();
        AppTitleBar.SizeChanged += (_, _) => UpdateTitleBar();
        Search.SizeChanged += (_, _) => UpdateTitleBar();
        Account.SizeChanged += (_, _) => UpdateTitleBar();
        ShowSignIn();
    }

    private readonly DispatcherTimer typing = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private int lookup;

    /// <summary>Signed out: the title bar is just the page name.</summary>
    public void ShowSignIn()
    {
        Search.Visibility = Account.Visibility = Visibility.Collapsed;
        Search.Text = "";
        // Collapsing both elements and then recomputing drops their passthrough rects, so the
        // whole bar drags again.
        UpdateTitleBar();
        Root.Navigate(typeof(SignInPage));
    }

    /// <summary>Signed in: the search box and the person's name / office / initials with the
    /// menu that carries sign-out.</summary>
    public void ShowShell()
    {
        StaffSession? session = App.Api.Session;
        UserName.Text = session?.DisplayName ?? "";
        UserOffice.Text = session?.OfficeName ?? "";
        // The initials are the first letters of up to two space-separated words. "ana de souza"
        // gives "AD". An empty name gives an empty badge.
        Initials.Text = string.Concat((session?.DisplayName ?? "").Split(' ',
            StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        Search.Visibility = Account.Visibility = Visibility.Visible;
        Root.Navigate(typeof(ShellPage));
        // This runs after the elements become visible, so that their new bounds become passthrough
        // areas.
        UpdateTitleBar();
    }

    private async Task Suggest()
    {
        // Tick repeats while the timer runs, so it is stopped here to make each pause trigger one
        // lookup.
        typing.Stop();
        // Captured once so the "All results" row carries the query typed.
        string query = Search.Text.Trim();
        // Each lookup takes a fresh id. Typing below two characters also bumps the counter, so an
        // answer already in flight is dropped rather than refilling a cleared box.
        int id = ++lookup;
        List<object> items = [];
        try
        {
            IReadOnlyList<SearchHit> hits = await GlobalSearch.GlobalSearchAsync(App.Api, query, 4);
            // A newer lookup has started; this answer is stale.
            if (id != lookup) return;
            foreach (IGrouping<string, SearchHit> band in hits.GroupBy(h => h.Section))
            {
                items.Add(SearchResults.Header(band.Key));
                items.AddRange(band.Select(SearchResults.Row));
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A failed lookup leaves the pages band rather than an error box: the data
            // sections have nothing to say offline, and a page that matched still navigates.
            if (id != lookup) return;
        }

        // Pages band resolves client-side rather than waiting on the search endpoint.
        IReadOnlyList<ShellPage.PageEntry> pages = SearchResults.MatchPages(query, 4);
        if (pages.Count > 0)
        {
            items.Add(SearchResults.Header("Pages"));
            items.AddRange(pages.Select(SearchResults.PageRow));
        }

        // The "All results" row is added only when something matched. An empty result shows just
        // the message.
        if (items.Count == 0)
            items.Add(new TextBlock { Text = "Nothing matches.", Opacity = 0.7 });
        else
            items.Add(SearchResults.AllRow(query));
        Search.ItemsSource = items;
        // Keep the popup open even when empty: an AutoSuggestBox with nothing in its
        // ItemsSource collapses on its own, taking the "Nothing matches." message and the
        // "All results for" row with it.
        Search.IsSuggestionListOpen = true;
    }

    private void OnSearchTyped(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // SuggestionChosen writes the selected text back in as a change — that must not
        // launch a second lookup behind the navigation.
        if (args.Reason == AutoSuggestionBoxTextChangeReason.SuggestionChosen) return;
        // Restarting the timer on each keystroke means Suggest runs only after 300 ms with no
        // typing.
        typing.Stop();
        // < 2 characters: clear rather than leave the last query's suggestions showing.
        if (sender.Text.Trim().Length < 2) { lookup++; sender.ItemsSource = null; return; }
        typing.Start();
    }

    /// <summary>A row carries its own destination (SearchResults.Row); Enter with no
    /// suggestion or the "All results for …" row hands the query to the Search tab.</summary>
    private void OnSearch(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // The row's Tag decides where to go. Clearing the text before opening keeps the old query
        // from sitting in the box on the new page.
        if (args.ChosenSuggestion is FrameworkElement { Tag: SearchHit or ShellPage.PageEntry } chosen)
        {
            sender.IsSuggestionListOpen = false;
            sender.Text = "";
            SearchResults.Open(chosen.Tag);
            return;
        }
        if (args.ChosenSuggestion is FrameworkElement { Tag: SearchResults.All all })
        {
            sender.IsSuggestionListOpen = false;
            ShellPage.Current?.ShowSearch(all.Text);
            return;
        }
        // A suggestion was highlighted but didn't carry a destination — nothing to open.
        if (args.ChosenSuggestion is not null) return;
        string query = (args.QueryText ?? "").Trim();
        // Uses the same two-character minimum as live suggestions.
        if (query.Length < 2) return;
        sender.IsSuggestionListOpen = false;
        ShellPage.Current?.ShowSearch(query);
    }

    // The account menu: Profile, Settings, then Sign Out behind its own separator.

    private void OnProfile(object sender, RoutedEventArgs e)
        => ShellPage.Current?.Go("Profile");

    private void OnSettings(object sender, RoutedEventArgs e)
        => ShellPage.Current?.Go("Settings");

    private void OnSignOut(object sender, RoutedEventArgs e)
        => ShellPage.Current?.Go("SignOut");

    /// <summary>Keep the chrome clickable around the access row: ExtendsContentIntoTitleBar
    /// makes the whole top of the window one drag region, which would swallow the box and
    /// the name's flyout.</summary>
    private void UpdateTitleBar()
    {
        // Before the window's content is loaded there is no XamlRoot, and so no scale. Later
        // SizeChanged events run this again once there is.
        if (AppTitleBar.XamlRoot is not { } root) return;
        double scale = root.RasterizationScale;

        // The name sits beside the caption buttons, so leave exactly their width on the right.
        Account.Margin = new Thickness(0, 0, AppWindow.TitleBar.RightInset / scale + 8, 0);
        // Reflow before measuring: the margin change lands after this SizeChanged, so an
        // in-callback TransformBounds read would report the pre-margin position.
        AppTitleBar.UpdateLayout();
        var rects = new List<Windows.Graphics.RectInt32>();
        foreach (FrameworkElement element in (FrameworkElement[])[Search, Account])
        {
            // A collapsed or not yet measured element has no area to pass through, and a
            // zero-width rect would gain nothing.
            if (element.Visibility != Visibility.Visible || element.ActualWidth == 0) continue;
            // TransformBounds with a null target gives window coordinates in DIPs, while
            // SetRegionRects takes physical pixels, so each edge is multiplied by the scale. At a
            // scale of 1.5, a box 360 DIPs wide becomes 540 pixels.
            Windows.Foundation.Rect r = element.TransformToVisual(null)
                .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
            rects.Add(new Windows.Graphics.RectInt32(
                (int)(r.X * scale), (int)(r.Y * scale),
                (int)(r.Width * scale), (int)(r.Height * scale)));
        }
        // Only Search and Account are passthrough; the rest of the title bar stays a drag region.
        // Passing an empty list while signed out leaves no passthrough areas at all.
        InputNonClientPointerSource.GetForWindowId(AppWindow.Id)
            .SetRegionRects(NonClientRegionKind.Passthrough, [.. rects]);
    }
}
