/*
 * Shows accounting rules as cards in a RecordList and offers add, edit and delete only when the
 * current session grants the matching permission. The loader fetches every rule, stores each one
 * in a dictionary keyed by Id, and turns each rule into a card with a "Multiple Entries" badge and
 * only its non-blank fields. Add and edit open RuleFormPage, and edit also passes the card's Id.
 * Delete asks for confirmation before it calls the API. The list reloads whenever the page's
 * Loaded event fires.
 */
using BeltaTor.Controls;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Accounting-rule templates: which accounts are debited and credited.</summary>
public sealed partial class AccountingRulesPage : Page
{
    /// <summary>
    /// Without a session, every check is false, so none of the actions are offered.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    public AccountingRulesPage()
    {
        InitializeComponent();

        var list = new RecordList();
        var rules = new Dictionary<long, AccountingRule>();
        list.Configure(
            async () =>
            {
                var all = await AccountingRulesApi.AccountingRulesAsync(App.Api);
                // Clearing first drops rules that no longer come back from the server, and a
                // repeated Id keeps the rule that came last.
                rules.Clear();
                foreach (var rule in all) rules[rule.Id] = rule;
                // Each rule gets the "Multiple Entries" badge when either its debit side or its
                // credit side allows multiple entries.
                return all.Select(r => new RecordCard(
                    r.Name,
                    r.MultipleDebits || r.MultipleCredits
                        ? new[] { "Multiple Entries" } : Array.Empty<string>(),
                    Fields(("Office", r.Office), ("Debit", Side(r.DebitAccounts, r.DebitTags)),
                        ("Credit", Side(r.CreditAccounts, r.CreditTags)),
                        ("Description", r.Description)),
                    r.Id, "")).ToList();
            },
            "No accounting rules yet.",
            Can("CREATE_ACCOUNTINGRULE") ? "Add Rule" : null,
            () => { Frame.Navigate(typeof(RuleFormPage)); return Task.FromResult(false); },
            Can("UPDATE_ACCOUNTINGRULE")
                ? card => { Frame.Navigate(typeof(RuleFormPage), card.Id); return Task.FromResult(false); }
                : null,
            Can("DELETE_ACCOUNTINGRULE")
                ? async card =>
                {
                    // If the user declines, the callback returns false and the delete API is never
                    // called.
                    if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Accounting Rule",
                            $"Delete {card.Title}?")) return false;
                    await AccountingRulesApi.DeleteRuleAsync(App.Api, card.Id);
                    return true;
                }
                : null,
            "Edit",
            "Delete");

        Content = new Grid
        {
            Padding = new Thickness(24),
            RowSpacing = 12,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
            Children =
            {
                new TextBlock
                {
                    Text = "Accounting Rules",
                    Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
                },
                list,
            },
        };
        // Putting the list in the star-sized second row lets it fill the space below the title
        // instead of sitting in row 0.
        Grid.SetRow(list, 1);

        // This runs each time Loaded fires, so the rules are fetched again whenever the page is
        // loaded.
        Loaded += async (_, _) => await list.ReloadAsync();
    }

    /// <summary>
    /// When a side has tags, only the tags are shown. For example, accounts [Cash] with tags [Rent]
    /// gives "Tags: Rent". When both lists are empty the result is "", and Fields then drops that
    /// entry.
    /// </summary>
    private static string Side(
        IReadOnlyList<Option> accounts, IReadOnlyList<Option> tags) =>
        // Tag mapping replaces the account list for that side.
        tags.Count > 0
            ? "Tags: " + string.Join(", ", tags.Select(t => t.Name))
            : string.Join(", ", accounts.Select(a => a.Name));

    /// <summary>
    /// This keeps the pairs in their given order and leaves out null or whitespace values, so a
    /// rule with no description shows no Description row.
    /// </summary>
    private static IReadOnlyList<KeyValuePair<string, string>> Fields(
        params (string Key, string Value)[] f) =>
        f.Where(x => !string.IsNullOrWhiteSpace(x.Value))
         .Select(x => KeyValuePair.Create(x.Key, x.Value)).ToList();
}
