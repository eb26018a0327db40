/*
 * Builds the visual rows of a search dropdown: section headers, record hits, navigation-page
 * entries and a "see all" row. Each row keeps in its Tag the object that identifies it: a
 * SearchHit, a ShellPage.PageEntry or an All. MatchPages filters and ranks the current shell's
 * pages against the typed text. Open later dispatches a selected row's Tag to shell navigation. It
 * handles only page and hit tags, so the All row must be acted on by whoever calls Open.
 */
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using BeltaTor.Views;

namespace BeltaTor.Controls;

public static class SearchResults
{
    /// <summary>
    /// Looks up a brush from the app-wide resources by key; the cast fails if that resource is not
    /// a Brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Res(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];

    /// <summary>
    /// The header ignores pointer input, so it acts only as a label between rows.
    /// </summary>
    public static FrameworkElement Header(string section) => new TextBlock
    {
        Text = section.ToUpperInvariant(),
        FontSize = 11,
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        CharacterSpacing = 60,
        Foreground = Res("MutedTextBrush"),
        Margin = new Thickness(0, 8, 0, 2),
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Unknown kinds get an empty glyph, which leaves the bubble blank.
    /// </summary>
    private static string Glyph(string kind) => kind switch
    {
        "group" or "center" => "\uE902",
        "loan" => "\uE8C7",
        "savingsaccount" or "fixeddeposit" or "recurringdeposit" => "\uE825",
        "shareaccount" => "\uE9D2",
        _ => "",
    };

    public static FrameworkElement Row(SearchHit hit)
    {
        FrameworkElement chip;
        // Clients show initials instead of an icon, e.g. "mary ann smith" becomes "MA".
        // RemoveEmptyEntries guarantees each word has a first character, and an empty title yields
        // no initials.
        if (hit.Kind == "client")
        {
            chip = new TextBlock
            {
                Text = new string(hit.Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray()),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res("BrandDeepBrush"),
            };
        }
        else
        {
            chip = new FontIcon
            {
                Glyph = Glyph(hit.Kind),
                FontSize = 14,
                Foreground = Res("BrandDeepBrush"),
            };
        }
        // A 16 radius on the 32-pixel bubble makes a circle for clients; other kinds get an 8
        // radius, a rounded square.
        return Line(chip, hit.Title, hit.Detail, hit, hit.Kind == "client" ? 16 : 8);
    }

    /// <summary>
    /// Pages without a Tab show "Menu" as their detail instead of their module.
    /// </summary>
    public static FrameworkElement PageRow(ShellPage.PageEntry page) => Line(
        new FontIcon { Glyph = "\uE8A7", FontSize = 14, Foreground = Res("BrandDeepBrush") },
        page.Title, page.Tab == null ? "Menu" : page.Module, page, 8);

    private static FrameworkElement Line(FrameworkElement chip, string title, string detail,
        object tag, double radius)
    {
        var bubble = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(radius),
            Background = Res("BrandTintBrush"),
            Child = chip,
        };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // An empty detail adds no second line, so the title sits alone, centred in the row.
        if (detail.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = Res("MutedTextBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        // Tag carries the source object so Open can act on whichever row is selected.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Padding = new Thickness(0, 6, 0, 6),
            Tag = tag,
            Children = { bubble, text },
        };
        // Screen readers announce the row by its title.
        AutomationProperties.SetName(panel, title);
        return panel;
    }

    /// <summary>
    /// Marker placed in the see-all row's Tag, carrying the text that was searched.
    /// </summary>
    public sealed record All(string Text);

    public static FrameworkElement AllRow(string text)
    {
        var row = new TextBlock
        {
            Text = "See all results for “" + text + "”",
            Foreground = Res("BrandDeepBrush"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 6),
            Tag = new All(text),
        };
        AutomationProperties.SetName(row, "See All Results for " + text);
        return row;
    }

    /// <summary>
    /// Every typed word must appear in the title or the module, ignoring case. Matches rank 0 when
    /// the title starts with the whole text, 1 when it contains it, and 2 otherwise. Ties go to
    /// pages without a Tab. Example: "loan prod" matches "Loan Products" at rank 1, since the title
    /// contains neither phrase whole. Empty text matches every page, all at rank 0.
    /// </summary>
    public static IReadOnlyList<ShellPage.PageEntry> MatchPages(string text, int max)
    {
        var shell = ShellPage.Current;
        // With no shell there are no pages to match.
        if (shell == null) return Array.Empty<ShellPage.PageEntry>();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return shell.Pages()
            .Where(p => words.All(w => p.Title.Contains(w, StringComparison.OrdinalIgnoreCase)
                || p.Module.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Title.StartsWith(text, StringComparison.OrdinalIgnoreCase) ? 0
                : p.Title.Contains(text, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(p => p.Tab == null ? 0 : 1)
            .Take(max)
            .ToList();
    }

    public static void Open(object? tag)
    {
        // Without a shell, nothing opens. All tags and unknown types fall through both branches
        // untouched.
        if (ShellPage.Current is not { } shell) return;
        if (tag is ShellPage.PageEntry page) shell.OpenPage(page);
        else if (tag is SearchHit hit) shell.OpenRecord(hit.Kind, hit.Id);
    }
}
