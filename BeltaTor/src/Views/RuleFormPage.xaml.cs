/*
 * Builds the accounting rule form in code. On navigation it fetches the server's rule template,
 * fills the office list, and builds a debit section and a credit section; if an id was passed, it
 * also loads that rule into the controls. Each side is a record of controls: Side creates it, Load
 * fills it, and Read copies it back out. Submit gathers the fields into a RuleForm and validates
 * it, then creates or updates the rule depending on whether an id arrived. After a confirmation
 * dialog it goes back; API and connection failures appear in one shared error bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>Creates an accounting rule, or edits one when navigated to with its id.
/// The form renders from the server template.</summary>
public sealed partial class RuleFormPage : Page
{
    private readonly TextBox name = new() { Header = "Accounting Rule Name", Width = 320 };
    private readonly ComboBox office = new() { Header = "Office", Width = 320, DisplayMemberPath = "Name" };
    private readonly TextBox description = new()
    {
        Header = "Description",
        Width = 660,
        AcceptsReturn = true,
        MinHeight = 70,
        TextWrapping = TextWrapping.Wrap
    };

    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly Button submit = new() { Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };

    /// <summary>
    /// These are set only after the template loads. If loading fails, the layout holding the submit
    /// button is never shown, so Submit cannot read them unset.
    /// </summary>
    private SideControls debit;
    private SideControls credit;
    /// <summary>
    /// Null means create mode; otherwise it holds the id of the rule being edited, taken from the
    /// navigation parameter.
    /// </summary>
    private long? editId;

    public RuleFormPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(name, "RuleName");
        AutomationProperties.SetAutomationId(office, "RuleOffice");
        AutomationProperties.SetAutomationId(submit, "RuleSubmit");
        // Submit catches its own API, HTTP and cancellation failures, so awaiting it here lets
        // those show in the error bar instead of escaping the handler.
        submit.Click += async (_, _) => await Submit();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // Any parameter that is not a boxed long, including null, leaves the page in create mode.
        editId = e.Parameter as long?;

        Button cancel = new() { Content = "Cancel" };
        // The cancel button is created outside the try so the catch can reuse it in the error
        // layout.
        cancel.Click += (_, _) => Frame.GoBack();

        try
        {
            RuleTemplate template = await AccountingRulesApi.RuleTemplateAsync(App.Api);
            office.ItemsSource = template.Offices;
            debit = Side("Debit", template.Accounts, template.DebitTags);
            credit = Side("Credit", template.Accounts, template.CreditTags);

            // The form can be taller than its window, so scroll rather than overflow.
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 14,
                    Padding = new Thickness(24),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new TextBlock { Text = editId is null ? "Create Accounting Rule" : "Edit Accounting Rule",
                            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] },
                        problem,
                        name,
                        office,
                        debit.Panel,
                        credit.Panel,
                        description,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, submit } }
                    }
                }
            };

            // In create mode the form stays empty once it is built.
            if (editId is not { } id)
            {
                return;
            }

            AccountingRule rule = await AccountingRulesApi.AccountingRuleAsync(App.Api, id);
            RuleForm form = AccountingRulesApi.FormFor(rule);
            name.Text = form.Name;
            // The selection must be one of the ComboBox's own items, so the office is matched by
            // id against the template list. If no office matches, nothing is selected.
            office.SelectedItem = template.Offices.FirstOrDefault(o => o.Id == form.OfficeId);
            description.Text = form.Description;
            Load(debit, form.Debit);
            Load(credit, form.Credit);
        }
        catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            (problem.Parent as Panel)?.Children.Remove(problem);
            (cancel.Parent as Panel)?.Children.Remove(cancel);
            // If the failure came while loading an existing rule, problem and cancel already sit
            // in the form's panels. An element can have only one parent, so they are detached
            // first.
            Content = new StackPanel { Padding = new Thickness(24), Children = { problem, cancel } };
            Show(ex);
        }
    }

    /// <summary>One side's type choice: a single account, or tags that several entries can pick from.</summary>
    private static SideControls Side(string label, IReadOnlyList<Option> accounts, IReadOnlyList<Option> tags)
    {
        // Index 0 means a fixed account and index 1 means tags. Load, Read and the handler below
        // all depend on this order.
        RadioButtons mode = new() { Header = $"{label} Rule Type", Items = { "Fixed Account", "List of Accounts (Tags)" }, SelectedIndex = 0, MaxColumns = 2 };

        ComboBox account = new() { Header = $"Account to {label}", Width = 420, ItemsSource = accounts, DisplayMemberPath = "Name" };
        AutomationProperties.SetAutomationId(account, $"Rule{label}Account");

        ListView tagList = new() { Header = $"{label} Tags", SelectionMode = ListViewSelectionMode.Multiple, ItemsSource = tags, DisplayMemberPath = "Name", MaxHeight = 220, Width = 420, Visibility = Visibility.Collapsed };
        CheckBox multiple = new() { Content = $"Allow Multiple {label} Entries", Visibility = Visibility.Collapsed };

        // Only visibility changes here. Hidden controls keep their selections, so Read still
        // reports both the account and any tags.
        mode.SelectionChanged += (_, _) =>
        {
            bool fromTags = mode.SelectedIndex == 1;
            account.Visibility = fromTags ? Visibility.Collapsed : Visibility.Visible;
            tagList.Visibility = multiple.Visibility = fromTags ? Visibility.Visible : Visibility.Collapsed;
        };

        StackPanel panel = new()
        {
            Spacing = 8,
            Children = { new TextBlock { Text = $"{label}s", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] }, mode, account, tagList, multiple }
        };

        return new SideControls(mode, account, tagList, multiple, panel);
    }

    /// <summary>Fills a side's controls from what the server already stored.</summary>
    private static void Load(SideControls c, RuleSide s)
    {
        c.Mode.SelectedIndex = s.UseTags ? 1 : 0;
        // If no account has a matching AccountId, or AccountId is null, the ComboBox is left with
        // no selection.
        c.Account.SelectedItem = (c.Account.ItemsSource as IEnumerable<Option>)?.FirstOrDefault(o => o.Id == s.AccountId);

        // If ItemsSource is not a sequence of Option, the empty fallback selects no tags instead
        // of throwing.
        foreach (Option option in (c.Tags.ItemsSource as IEnumerable<Option>)?.Where(o => s.TagIds.Contains(o.Id)) ?? [])
        {
            c.Tags.SelectedItems.Add(option);
        }

        c.Multiple.IsChecked = s.Multiple;
    }

    /// <summary>Writes one side's choices into its add/update counterpart.</summary>
    private static void Read(SideControls c, RuleSide s)
    {
        s.UseTags = c.Mode.SelectedIndex == 1;
        s.AccountId = (c.Account.SelectedItem as Option)?.Id;
        // AddRange appends to the list. Submit builds a new RuleForm on each call, so tags from
        // earlier attempts are not carried over.
        s.TagIds.AddRange(c.Tags.SelectedItems.OfType<Option>().Select(o => o.Id));
        // IsChecked is nullable, so only an explicit true counts; an unchecked or indeterminate
        // box gives false.
        s.Multiple = c.Multiple.IsChecked == true;
    }

    private async Task Submit()
    {
        RuleForm form = new() { Name = name.Text, OfficeId = (office.SelectedItem as Option)?.Id, Description = description.Text };
        Read(debit, form.Debit);
        Read(credit, form.Credit);

        IReadOnlyList<string> complaints = AccountingRulesApi.Validate(form);
        if (complaints.Count > 0)
        {
            Show(string.Join(" ", complaints)); // every complaint, not just the first one found
            return;
        }

        // Disabled while the request is pending so a second click cannot send it twice. The
        // finally block re-enables it whether saving succeeds or fails.
        submit.IsEnabled = false;
        try
        {
            if (editId is { } id)
            {
                await AccountingRulesApi.UpdateRuleAsync(App.Api, id, form);
            }
            else
            {
                await AccountingRulesApi.CreateRuleAsync(App.Api, form);
            }

            // The name is trimmed for the message only; the form sent to the server keeps the text
            // as typed.
            await Dialogs.DoneAsync(XamlRoot, editId is null ? "Accounting Rule Created" : "Accounting Rule Updated", $"{form.Name.Trim()} was saved.");
            Frame.GoBack();
        }
        catch (Exception ex) when (ex is ApiException or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
        finally
        {
            submit.IsEnabled = true;
        }
    }

    /// <summary>
    /// ApiException messages are shown as they are. HTTP failures and cancellations get a generic
    /// connection message.
    /// </summary>
    private void Show(Exception ex) => Show(ex is ApiException ? ex.Message : "Landedex could not be reached. Check your connection and try again.");

    private void Show(string message)
    {
        // One InfoBar serves every error, and each new message replaces the last one.
        problem.Message = message;
        problem.IsOpen = true;
    }

    /// <summary>One side's controls.</summary>
    private sealed record SideControls(RadioButtons Mode, ComboBox Account, ListView Tags, CheckBox Multiple, StackPanel Panel);
}
