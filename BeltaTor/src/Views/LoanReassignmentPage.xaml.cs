/*
 * Reassigns selected loans from one officer to another within an office. The page loads offices
 * first. Picking an office calls `Load(true)`, which fills both officer boxes and lists the
 * office's loans. Picking the "from" officer calls `Load(false)`, which requests that officer's
 * loans. Each load rebuilds the loan checkboxes and empties `picked`, so the set only holds ids of
 * rows that are currently shown and checked. Submit validates the choice, asks for confirmation,
 * sends the move with the assignment day, and then reloads.
 */
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Views;

/// <summary>Moving loans from one loan officer to another, in bulk, on an assignment date.</summary>
public sealed partial class LoanReassignmentPage : Page
{
    private readonly ComboBox office;
    private readonly ComboBox from;
    private readonly ComboBox to;
    private readonly CalendarDatePicker date;
    private readonly StackPanel loans;
    private readonly InfoBar problem;
    /// <summary>
    /// Loan ids of the checked rows; checkbox events add and remove them, and `Load` clears them
    /// whenever it rebuilds the rows.
    /// </summary>
    private readonly HashSet<long> picked = new();

    public LoanReassignmentPage()
    {
        office = new ComboBox { Header = "Office", Width = 280, DisplayMemberPath = "Name" };
        from = new ComboBox { Header = "From Loan Officer", Width = 280, DisplayMemberPath = "Name" };
        to = new ComboBox { Header = "To Loan Officer", Width = 280, DisplayMemberPath = "Name" };
        date = new CalendarDatePicker { Header = "Assignment Date", Width = 220, Date = DateTimeOffset.Now };
        loans = new StackPanel { Spacing = 4 };
        problem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };
        InitializeComponent();

        AutomationProperties.SetAutomationId(office, "ReassignOffice");
        office.SelectionChanged += async (_, _) => await Load(true);
        from.SelectionChanged += async (_, _) => await Load(false);

        var submit = FormLayout.Submit();
        submit.Click += async (_, _) =>
        {
            var source = (from.SelectedItem as Option)?.Id;
            var destination = (to.SelectedItem as Option)?.Id;
            var reasons = OrgOpsApi.ValidateReassignment(source, destination, picked);
            // All validation reasons are joined into one message, and nothing is sent while any
            // reason remains.
            if (reasons.Count > 0) { FormLayout.Show(problem, string.Join(" ", reasons)); return; }
            // Declining the confirmation returns with the selection and `picked` left as they are.
            if (!await Dialogs.ConfirmAsync(XamlRoot, "Reassign Loans",
                    $"Move {picked.Count} loan(s) from {(from.SelectedItem as Option)!.Name} to {(to.SelectedItem as Option)!.Name}?"))
                return;
            try
            {
                await OrgOpsApi.ReassignLoansAsync(App.Api,
                    ((Option)from.SelectedItem!).Id,
                    ((Option)to.SelectedItem!).Id,
                    (date.Date ?? DateTimeOffset.Now).Date,
                    picked);
                await Dialogs.DoneAsync(XamlRoot, "Loans Reassigned", $"{picked.Count} loan(s) moved.");
                // The list is reloaded for the same "from" officer, so the moved loans drop out
                // and the checkboxes start unticked.
                await Load(false);
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, ex);
            }
        };

        Content = FormLayout.Build("Bulk Loan Reassignment", problem, submit, () =>
        {
            // Navigates back only when the frame has a page to return to.
            if (Frame.CanGoBack) Frame.GoBack();
        }, new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 12,
            Children = { office, from, to, date },
        }, loans);

        Loaded += async (_, _) =>
        {
            try { office.ItemsSource = await ClientsApi.OfficesAsync(App.Api); }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                FormLayout.Show(problem, ex);
            }
        };
    }

    // `selectionOnly` — true from the office selection changing, so both officer lists refresh.
    private async System.Threading.Tasks.Task Load(bool selectionOnly)
    {
        // Without a selected office there is nothing to query, so the method returns silently.
        if (office.SelectedItem is not Option officeItem) return;
        try
        {
            var (officers, officeLoans) = await OrgOpsApi.ReassignmentTemplateAsync(App.Api,
                officeItem.Id, selectionOnly ? null : (from.SelectedItem as Option)?.Id);
            if (selectionOnly)
            {
                from.ItemsSource = officers;
                to.ItemsSource = officers;
            }
            picked.Clear();
            loans.Children.Clear();
            // The "no loans" note appears only for an officer-level load; an office-level load
            // with no loans just leaves the panel empty.
            if (!selectionOnly && officeLoans.Count == 0)
                loans.Children.Add(new TextBlock { Text = "This officer has no loans to move.", Opacity = 0.8 });
            foreach (var loan in officeLoans)
            {
                var row = new CheckBox { Content = $"{loan.Client} · {loan.Product} {loan.AccountNo}" };
                // Each iteration captures its own `loan`, so every checkbox adds or removes only
                // its own id.
                row.Checked += (_, _) => picked.Add(loan.Id);
                row.Unchecked += (_, _) => picked.Remove(loan.Id);
                loans.Children.Add(row);
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, ex);
        }
    }
}
