/*
 * Builds a page for entering an opening debit and credit balance for each ledger account of a
 * chosen office, then posts them all as one transaction. When the page loads, it fills the office
 * and currency lists. Picking an office fetches that office's accounts, groups them by type, and
 * creates a debit/credit AmountBox pair for each account, recorded in lines. Every edit re-sums
 * all boxes into the totals line. Submit checks the entered amounts, asks for confirmation, posts
 * them with the chosen currency and date, and then opens the journal entry page for the returned
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

public sealed partial class OpeningBalancesPage : Page
{
    /// <summary>
    /// Shared error bar used for load failures, validation messages and posting failures alike.
    /// </summary>
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = true,
    };

    private readonly ComboBox office = new()
    {
        Header = "Office",
        Width = 300,
        DisplayMemberPath = "Name",
    };

    private readonly ComboBox currency = new() { Header = "Currency", Width = 200 };

    private readonly CalendarDatePicker date = new()
    {
        Header = "Opening Balances Date",
        Width = 260,
        Date = DateTimeOffset.Now,
    };

    private readonly StackPanel accounts = new() { Spacing = 4 };

    private readonly TextBlock totals = new() { Opacity = 0.8 };

    private readonly TextBlock contra = new() { Opacity = 0.8, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// One entry per account row, in display order; LoadAccounts rebuilds it alongside the visible
    /// rows and Entered reads it, so the two stay in step.
    /// </summary>
    private readonly List<(long Id, AmountBox Debit, AmountBox Credit)> lines = [];

    /// <summary>
    /// Generation counter: each LoadAccounts call takes the next number, and a reply whose number
    /// is no longer current is dropped.
    /// </summary>
    private int load;

    public OpeningBalancesPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(office, "OpeningOffice");

        var submit = new Button
        {
            Content = "Submit",
            Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            IsEnabled = SetupLayout.Can("DEFINEOPENINGBALANCE_JOURNALENTRY"),
        };

        AutomationProperties.SetAutomationId(submit, "OpeningSubmit");
        submit.Click += async (_, _) => await Submit();
        office.SelectionChanged += async (_, _) => await LoadAccounts();

        Content = SetupLayout.Wrap(
            "Migrate Opening Balances",
            problem,
            new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 16,
                            Children = { office, currency, date },
                        },
                        contra,
                        accounts,
                        totals,
                        submit,
                    },
                },
            });

        Loaded += async (_, _) =>
        {
            try
            {
                office.ItemsSource = await ClientsApi.OfficesAsync(App.Api);
                var currencies = await AccountingApi.CurrenciesAsync(App.Api);

                currency.ItemsSource = currencies;
                // IndexOf gives -1 when "UGX" is absent, and Math.Max turns that into 0, selecting
                // the first currency instead.
                currency.SelectedIndex = Math.Max(0, currencies.ToList().IndexOf("UGX"));
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                SetupLayout.Show(problem, ex);
            }
        };
    }

    private async Task LoadAccounts()
    {
        // Rows are cleared before the await so the previous office's inputs vanish at once, even
        // when the new selection is empty.
        var current = ++load;
        accounts.Children.Clear();
        lines.Clear();

        if (office.SelectedItem is not Option option)
        {
            return;
        }

        try
        {
            var balances = await AccountingSetupApi.OpeningBalancesAsync(App.Api, option.Id);

            // If the office changed again during the request, load has moved on; returning here
            // stops a slow reply for an earlier office from adding rows on top of the later one.
            if (current != load)
            {
                return;
            }

            // With no contra account, the message is blanked rather than left over from the
            // previous office.
            contra.Text = balances.ContraAccount is null
                ? ""
                : $"The difference posts to {balances.ContraAccount}.";

            // GroupBy keeps types in order of first appearance, with accounts in their original
            // order inside each group.
            foreach (var group in balances.Accounts.GroupBy(account => account.Type))
            {
                accounts.Children.Add(
                    new TextBlock
                    {
                        Text = group.Key,
                        Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                        Margin = new Thickness(0, 12, 0, 4),
                    }
                );

                foreach (var account in group)
                {
                    var debit = new AmountBox { Width = 180, PlaceholderText = "Debit" };
                    var credit = new AmountBox { Width = 180, PlaceholderText = "Credit" };

                    AutomationProperties.SetAutomationId(debit, $"OpeningDebit{account.Id}");
                    AutomationProperties.SetAutomationId(credit, $"OpeningCredit{account.Id}");

                    // Either box changing recomputes both totals from scratch, so the totals never
                    // drift from the box contents.
                    debit.TextChanged += (_, _) => Totals();
                    credit.TextChanged += (_, _) => Totals();

                    lines.Add((account.Id, debit, credit));

                    accounts.Children.Add(
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = account.Code + " - " + account.Name,
                                    Width = 420,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                },
                                debit,
                                credit,
                            },
                        }
                    );
                }
            }

            // Called once after building so the totals line reflects the new office's empty rows
            // straight away.
            Totals();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            SetupLayout.Show(problem, ex);
        }
    }

    private IReadOnlyList<(long Id, long? Debit, long? Credit)> Entered()
    {
        // Snapshot of every row's amounts; an account with neither amount still appears, with
        // nulls, and is passed on as is.
        return [.. lines.Select(line => (line.Id, line.Debit.Amount, line.Credit.Amount))];
    }

    private void Totals()
    {
        var entered = Entered();

        // Nulls count as zero; N0 prints whole numbers with group separators, e.g. debits 1000000
        // and 500000 show as "1,500,000" in an en-US culture.
        totals.Text =
            $"Total Debits: {entered.Sum(line => line.Debit ?? 0):N0}    Total Credits: {entered.Sum(line => line.Credit ?? 0):N0}";
    }

    private async Task Submit()
    {
        if (office.SelectedItem is not Option option)
        {
            problem.Message = "Office is required.";
            problem.IsOpen = true;
            return;
        }

        var entered = Entered();
        // Validation runs before the confirmation dialog, so invalid input never prompts; all
        // messages are shown together, joined by spaces.
        var errors = AccountingSetupApi.ValidateOpening(entered);

        if (errors.Count > 0)
        {
            problem.Message = string.Join(" ", errors);
            problem.IsOpen = true;
            return;
        }

        // Declining the dialog returns without posting or changing the entered amounts.
        if (
            !await Dialogs.ConfirmAsync(
                XamlRoot,
                "Migrate Opening Balances",
                "Post opening balances for " + option.Name + "?"
            )
        )
        {
            return;
        }

        try
        {
            // Falls back to "UGX" when no currency is selected and to today when the date picker
            // is cleared; .Date drops the time part.
            var tx = await AccountingSetupApi.DefineOpeningBalancesAsync(
                App.Api,
                option.Id,
                currency.SelectedItem as string ?? "UGX",
                date.Date?.Date ?? DateTime.Today,
                entered
            );

            await Dialogs.DoneAsync(
                XamlRoot,
                "Opening Balances Posted",
                "Transaction " + tx + " was posted."
            );

            // The posted transaction id is handed to JournalEntryPage as its navigation parameter.
            Frame.Navigate(typeof(JournalEntryPage), tx);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Failures in the post or in the done dialog land here; the entered amounts are kept
            // so the user can retry.
            SetupLayout.Show(problem, ex);
        }
    }
}
