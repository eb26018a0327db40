/*
 * Lists financial-activity to GL-account mappings in a RecordList and offers add, edit and delete,
 * each only when SetupLayout.Can returns true for its string. The loader fills the mappings
 * dictionary, so edit callbacks, which receive only a card, can recover the full record by card
 * Id. Edit serves both create and update: it loads a template of activities and of accounts per
 * account type, shows a two-combo form, then calls the create or update API.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Financial-activity to GL-account mappings (create, edit, delete).</summary>
public sealed partial class ActivityMappingsPage : Page
{
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true
    };

    /// <summary>
    /// Keyed by mapping Id and rebuilt on every load, so a card's Id finds the record it was drawn
    /// from.
    /// </summary>
    private readonly Dictionary<long, ActivityMapping> mappings = new();

    public ActivityMappingsPage()
    {
        InitializeComponent();

        var list = new RecordList();
        list.Configure(
            async () =>
            {
                var rows = await AccountingSetupApi.MappingsAsync(App.Api);
                // Cleared first so mappings no longer returned by the server do not linger from an
                // earlier load.
                mappings.Clear();
                foreach (var m in rows)
                {
                    mappings[m.Id] = m;
                }
                return rows.Select(m => new RecordCard(
                    m.Activity,
                    Array.Empty<string>(),
                    SetupLayout.Fields(("GL Account", m.GlAccount)),
                    m.Id)).ToList();
            },
            "No financial activities are mapped yet.",
            SetupLayout.Can("CREATE_FINANCIALACTIVITYACCOUNT") ? "Add Mapping" : null,
            () => Edit(null),
            SetupLayout.Can("UPDATE_FINANCIALACTIVITYACCOUNT") ? card => Edit(mappings.GetValueOrDefault(card.Id)) : null,
            SetupLayout.Can("DELETE_FINANCIALACTIVITYACCOUNT") ? async card =>
            {
                // Returns false when the user cancels, and true only after the delete call
                // completes.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Mapping",
                        $"Remove the GL account mapped to {card.Title}?"))
                    return false;
                await AccountingSetupApi.DeleteMappingAsync(App.Api, card.Id);
                return true;
            } : null,
            "Edit", "Delete");

        Content = SetupLayout.Wrap("Financial Activity Mappings", problem, list);

        Loaded += async (_, _) => await list.ReloadAsync();
    }

    private async Task<bool> Edit(ActivityMapping? existing)
    {
        var template = await AccountingSetupApi.MappingTemplateAsync(App.Api);
        var activity = new ComboBox
        {
            Header = "Financial Activity",
            DisplayMemberPath = nameof(FinancialActivity.Name),
            ItemsSource = template.Activities
        };
        var account = new ComboBox { Header = "Account Name", DisplayMemberPath = nameof(Option.Name) };
        // The account list depends on the chosen activity's AccountType, so an account type with
        // no entry gives an empty list and no selection gives null.
        activity.SelectionChanged += (_, _) =>
            account.ItemsSource = activity.SelectedItem is FinancialActivity a
                ? template.AccountsByType.GetValueOrDefault(a.AccountType, Array.Empty<Option>())
                : null;
        if (existing is not null)
        {
            activity.SelectedItem = template.Activities.FirstOrDefault(a => a.Id == existing.ActivityId);
            // This lookup reads account.ItemsSource, which the SelectionChanged handler above
            // fills from the activity just selected, so it must follow that line. If no activity
            // matched, the source is null and no account is selected.
            account.SelectedItem = (account.ItemsSource as IEnumerable<Option>)?
                .FirstOrDefault(o => o.Id == existing.GlAccountId);
        }

        if (!await Dialogs.FormAsync(
                XamlRoot,
                existing is null ? "Create Financial Activity Mapping" : "Edit Financial Activity Mapping",
                activity,
                account))
            return false;
        // Both combos must hold a choice after the form is accepted, otherwise the user is told
        // and nothing is sent.
        if (activity.SelectedItem is not FinancialActivity chosen || account.SelectedItem is not Option chosenAccount)
        {
            await Dialogs.DoneAsync(XamlRoot, "Both Fields Required", "Choose the financial activity and its GL account.");
            return false;
        }
        // A null existing means the form was opened for a new mapping, so create is called, and
        // otherwise the existing mapping's Id is updated.
        if (existing is null)
        {
            await AccountingSetupApi.CreateMappingAsync(App.Api, chosen.Id, chosenAccount.Id);
        }
        else
        {
            await AccountingSetupApi.UpdateMappingAsync(App.Api, existing.Id, chosen.Id, chosenAccount.Id);
        }
        return true;
    }
}
