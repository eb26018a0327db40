/*
 * Builds a journal entry form entirely in code and posts it as a new transaction. The page has two
 * modes. In the plain mode, every line can pick from the manual GL accounts. In the "frequent"
 * mode, chosen by the navigation parameter, a selected accounting rule decides which accounts each
 * side offers and whether extra lines may be added. Load fills the pickers after the page appears.
 * Debit and credit rows are kept in parallel lists that Totals and Submit read. Submit validates
 * locally before calling the API, then opens the created entry.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
namespace BeltaTor.Views;

public sealed partial class CreateJournalEntryPage : Page
{
    readonly ComboBox office = new() { Header = "Office", Width = 320, DisplayMemberPath = "Name" };
    readonly ComboBox currency = new() { Header = "Currency", Width = 320 };
    readonly CalendarDatePicker date = new() { Header = "Transaction Date", Width = 320, Date = DateTimeOffset.Now };
    readonly TextBox reference = new() { Header = "Reference Number", Width = 320 };
    readonly ComboBox payment = new() { Header = "Payment Type", Width = 320, DisplayMemberPath = "Name", PlaceholderText = "Optional" };
    readonly TextBox comments = new() { Header = "Comments", Width = 660, AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap };
    readonly StackPanel debits = new() { Spacing = 8 };
    readonly StackPanel credits = new() { Spacing = 8 };
    readonly TextBlock totals = new() { Opacity = .8 };
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    readonly Button submit = new() { Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
    /// <summary>
    /// Each tuple is one visible row; the list and its StackPanel must change together, because
    /// Totals and Submit read only the list.
    /// </summary>
    readonly List<(ComboBox Account, AmountBox Amount)> debitLines = [], creditLines = [];
    IReadOnlyList<Option> accounts = [];
    readonly ComboBox rule = new() { Header = "Accounting Rule", Width = 320, DisplayMemberPath = "Name", Visibility = Visibility.Collapsed };
    readonly TextBlock title = new() { Text = "Create Journal Entries", Style = (Style)Application.Current.Resources["TitleTextBlockStyle"] };
    /// <summary>
    /// Assigned by Section in the constructor, so the null-forgiving uses elsewhere rely on the
    /// constructor having run.
    /// </summary>
    Button? addDebit, addCredit;
    IReadOnlyList<AccountingRule> rules = [];
    /// <summary>
    /// Set in OnNavigatedTo and read by Load, AddLine and Submit to switch between rule-driven and
    /// free account choice.
    /// </summary>
    bool frequent;

    public CreateJournalEntryPage()
    {
        InitializeComponent();
        AutomationProperties.SetAutomationId(submit, "JournalSubmit");
        AutomationProperties.SetAutomationId(reference, "JournalReference");
        submit.Click += async (_, _) => await Submit();
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        AutomationProperties.SetAutomationId(rule, "JournalRule");
        rule.SelectionChanged += (_, _) => RuleChanged();
        var header = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal, ItemWidth = 340, ItemHeight = 72, MaximumRowsOrColumns = 2, Children = { rule, office, currency, date, reference, payment } };
        // The Add buttons are created through Section's out parameters so that RuleChanged and
        // Load can later hide them.
        var root = new StackPanel { Spacing = 14, Padding = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Left, Children = { title, problem, header, Section("Debits", debits, "Add Debit", () => AddLine(debits, debitLines), out addDebit), Section("Credits", credits, "Add Credit", () => AddLine(credits, creditLines), out addCredit), totals, comments, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, submit } } } };
        Content = new ScrollViewer { Content = root };
        Loaded += async (_, _) => await Load();
    }

    /// <summary>
    /// Load reads frequent, so it relies on this running before the Loaded event; a non-string or
    /// other parameter leaves the page in plain mode.
    /// </summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    { frequent = e.Parameter as string == "frequent"; if (!frequent) return; title.Text = "Frequent Postings"; rule.Visibility = Visibility.Visible; }

    void RuleChanged()
    {
        // A null or cleared selection is ignored, so the existing rows stay as they are.
        if (rule.SelectedItem is not AccountingRule selected) return;
        // Rows are rebuilt because each row's account list is bound to the rule that was selected
        // when the row was created.
        debits.Children.Clear(); credits.Children.Clear(); debitLines.Clear(); creditLines.Clear();
        AddLine(debits, debitLines); AddLine(credits, creditLines);
        addDebit!.Visibility = selected.MultipleDebits ? Visibility.Visible : Visibility.Collapsed;
        addCredit!.Visibility = selected.MultipleCredits ? Visibility.Visible : Visibility.Collapsed;
        Totals();
    }

    async Task Load()
    {
        try
        {
            office.ItemsSource = await ClientsApi.OfficesAsync(App.Api);
            var currencies = await AccountingApi.CurrenciesAsync(App.Api);
            currency.ItemsSource = currencies;
            // If "UGX" is missing, IndexOf gives -1, so Math.Max falls back to the first currency.
            currency.SelectedIndex = Math.Max(0, currencies.ToList().IndexOf("UGX"));
            payment.ItemsSource = await ClientCharges.PaymentTypesAsync(App.Api);
            if (frequent)
            {
                rules = await AccountingRulesApi.AccountingRulesAsync(App.Api);
                rule.ItemsSource = rules;
                // No rows are added in this mode until a rule is picked, because RuleChanged
                // creates them.
                addDebit!.Visibility = addCredit!.Visibility = Visibility.Collapsed;
                if (rules.Count == 0) Show("Add an accounting rule first (Accounting > Accounting Rules).");
            }
            else
            {
                accounts = await AccountingApi.ManualGlAccountsAsync(App.Api);
                AddLine(debits, debitLines);
                AddLine(credits, creditLines);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
    }

    static StackPanel Section(string title, StackPanel lines, string addLabel, Action add, out Button button)
    {
        button = new Button { Content = addLabel };
        // The automation id is the label without spaces, for example "Add Debit" becomes
        // "AddDebit".
        AutomationProperties.SetAutomationId(button, addLabel.Replace(" ", ""));
        button.Click += (_, _) => add();
        return new StackPanel { Spacing = 8, Children = { new TextBlock { Text = title, Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] }, lines, button } };
    }

    void AddLine(StackPanel panel, List<(ComboBox Account, AmountBox Amount)> list)
    {
        // The row number comes from the current count, so with two debit rows the next ids are
        // "DebitAccount3" and "DebitAccount3"-style amount ids.
        var number   = list.Count + 1;
        var side     = list == debitLines ? "Debit" : "Credit";
        var selected = rule.SelectedItem as AccountingRule;
        // With no rule selected, the manual account list is used; in frequent mode that list is
        // never loaded, so it stays empty.
        var source   = selected is not null
            ? (side == "Debit" ? selected.DebitAccounts : selected.CreditAccounts)
            : accounts;
        // When a rule allows exactly one account on this side, that account is preselected because
        // there is no other choice.
        var account  = new ComboBox { Header = "Account", Width = 420, ItemsSource = source, DisplayMemberPath = "Name", SelectedIndex = frequent && source.Count == 1 ? 0 : -1 };
        var amount   = new AmountBox { Header = "Amount (UGX)", Width = 200 };
        AutomationProperties.SetAutomationId(account, $"{side}Account{number}");
        AutomationProperties.SetAutomationId(amount,  $"{side}Amount{number}");
        amount.TextChanged += (_, _) => Totals();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { account, amount } };
        var entry = (account, amount);
        // The first row on each side gets no Remove button, so each side keeps at least one line.
        if (list.Count > 0)
        {
            var remove = new Button { Content = "Remove", VerticalAlignment = VerticalAlignment.Bottom };
            // The closure removes this exact tuple and row, then refreshes the totals.
            remove.Click += (_, _) => { list.Remove(entry); panel.Children.Remove(row); Totals(); };
            row.Children.Add(remove);
        }
        list.Add(entry);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Blank or unparsed amounts count as zero, so 1500 plus a blank row sums to 1500.
    /// </summary>
    internal static long Sum(List<(ComboBox Account, AmountBox Amount)> l) => l.Sum(x => x.Amount.Amount ?? 0);
    /// <summary>
    /// N0 formats with group separators and no decimals, for example 250000 shows as "250,000".
    /// </summary>
    void Totals() => totals.Text = $"Total Debits: {Sum(debitLines):N0}    Total Credits: {Sum(creditLines):N0}";

    async Task Submit()
    {
        // A missing office or payment type gives a null id, a missing currency falls back to
        // "UGX", and a missing date falls back to today; validation decides what is acceptable.
        var entry = new NewJournalEntry {
            OfficeId   = (office.SelectedItem as Option)?.Id,
            Currency   = currency.SelectedItem as string ?? "UGX",
            Date       = date.Date?.Date ?? DateTime.Today,
            Reference  = reference.Text,
            Comments   = comments.Text,
            PaymentTypeId      = (payment.SelectedItem as Option)?.Id,
            AccountingRuleId   = (rule.SelectedItem as AccountingRule)?.Id };
        entry.Debits.AddRange(debitLines.Select(l => ((l.Account.SelectedItem as Option)?.Id, (decimal?)l.Amount.Amount)));
        entry.Credits.AddRange(creditLines.Select(l => ((l.Account.SelectedItem as Option)?.Id, (decimal?)l.Amount.Amount)));
        var problems = AccountingApi.Validate(entry, DateTime.Today).ToList();
        // The rule check comes first in the message because the other problems depend on the
        // rule's accounts.
        if (frequent && entry.AccountingRuleId is null) problems.Insert(0, "Accounting Rule is required.");
        if (problems.Count > 0) { Show(string.Join(" ", problems)); return; }
        // The button is disabled during the call so that a second click cannot post the entry
        // twice; finally re-enables it after both success and failure.
        submit.IsEnabled = false;
        try
        {
            var id = await AccountingApi.CreateJournalEntryAsync(App.Api, entry);
            await Dialogs.DoneAsync(XamlRoot, "Journal Entry Created", $"Transaction {id} was posted.");
            Frame.Navigate(typeof(JournalEntryPage), id);
            // After the navigation, the create form is the last back-stack entry; removing it
            // makes Back from the new entry skip the already-submitted form.
            if (Frame.BackStack.Count > 0) Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException) { Show(ex); }
        finally { submit.IsEnabled = true; }
    }

    /// <summary>
    /// API errors show their own message, while connection failures and timeouts get a generic
    /// retry message.
    /// </summary>
    void Show(Exception ex) => Show(ex is ApiException ? ex.Message :
        "Landedex could not be reached. Check your connection and try again.");
    void Show(string message) { problem.Message = message; problem.IsOpen = true; }
}
