/*
 * Shows one standing instruction in one of three modes chosen from the navigation parameter: view
 * when it carries an id without the edit flag, edit when it carries an id with the flag, and
 * create when it has no id. On arrival the page loads either the full record, whose option lists
 * come with it, or a blank template for the applicant. It then fills every option list, sets the
 * values and builds all controls in code into a scrolling panel. On the create form, changing
 * certain choices sends the whole form back to the template call and refills the lists, and the
 * shared loading flag keeps those refills from setting off further reloads. Submit checks the form
 * locally, asks for confirmation, then updates or creates and leaves the page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor;
using BeltaTor.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;

namespace BeltaTor.Views;

/// <summary>One standing instruction: view, create, edit or delete.</summary>
public sealed partial class StandingInstructionPage : Page
{
    /// <summary>
    /// Set once in OnNavigatedTo; its Id and Edit values decide the mode for Viewing, Build and
    /// Submit.
    /// </summary>
    private InstructionRef target;
    /// <summary>
    /// Null on the create form; Build and OnNavigatedTo branch on whether a record was loaded.
    /// </summary>
    private StandingInstruction? instruction;
    /// <summary>
    /// The applicant's client and office ids, taken from the record or the template, and reused for
    /// template reloads, the own-account lock and the create call.
    /// </summary>
    private long clientId;
    private long officeId;
    /// <summary>
    /// True while lists or selections are changed from code, so the SelectionChanged handlers in
    /// Wire ignore those changes; without it each refill would start another Reload.
    /// </summary>
    private bool loading;

    /// <summary>
    /// Holds everything the page shows; Build and the load failure path clear it and add their own
    /// children.
    /// </summary>
    private readonly StackPanel body = new() { Spacing = 14, Padding = new Thickness(24), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// One error bar shared by loading, reloading, deleting and saving; FormLayout.Show puts each
    /// failure in it.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    private readonly TextBox name = new() { Header = "Name", MaxLength = 250 };
    private readonly ComboBox transferType = Choice("Transfer Type");
    private readonly ComboBox priority = Choice("Priority");
    private readonly ComboBox status = Choice("Status");
    private readonly ComboBox fromAccountType = Choice("From Account Type");
    private readonly ComboBox fromAccount = Choice("From Account");
    private readonly ComboBox destination = Choice("Destination");
    private readonly ComboBox toOffice = Choice("Office");
    private readonly ComboBox toClient = Choice("Beneficiary");
    private readonly ComboBox toAccountType = Choice("To Account Type");
    private readonly ComboBox toAccount = Choice("To Account");
    private readonly ComboBox instructionType = Choice("Standing Instruction Type");
    private readonly ComboBox recurrenceType = Choice("Recurrence Type");
    private readonly ComboBox recurrenceFrequency = Choice("Recurrence Frequency");
    private readonly AmountBox amount = new() { Header = "Amount (UGX)" };
    private readonly CalendarDatePicker validFrom = Date("Valid From");
    private readonly CalendarDatePicker validTill = Date("Valid Till");
    private readonly CalendarDatePicker monthDay = Date("On Month Day");
    private readonly NumberBox interval = new() { Header = "Interval", Minimum = 1, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };

    public StandingInstructionPage()
    {
        InitializeComponent();
    }

    /// <summary>A permission predicate: denied until the session is known.</summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    /// <summary>
    /// For example, an id with Edit false is view mode, an id with Edit true is edit mode, and no
    /// id is the create form.
    /// </summary>
    private bool Viewing => target.Id.HasValue && !target.Edit;

    /// <summary>
    /// DisplayMemberPath makes each list show the Name of its Option items, while Id and Pick work
    /// with the item's Id.
    /// </summary>
    private static ComboBox Choice(string header) => new()
    {
        Header = header,
        DisplayMemberPath = "Name",
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    private static CalendarDatePicker Date(string header) => new()
    {
        Header = header,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        DateFormat = "{day.integer} {month.abbreviated} {year.full}",
    };

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        // The parameter must be an InstructionRef; any other value throws here, before the try
        // block.
        target = (InstructionRef)e.Parameter;
        // Automation ids give UI automation a stable handle on each control built in code.
        name.SetValue(AutomationProperties.AutomationIdProperty, "InstructionName");
        amount.SetValue(AutomationProperties.AutomationIdProperty, "InstructionAmount");
        foreach (var (box, id) in new (ComboBox, string)[]
                 {
                     (transferType, "InstructionTransferType"),
                     (destination, "InstructionDestination"),
                     (toAccount, "InstructionToAccount"),
                     (fromAccount, "InstructionFromAccount"),
                     (toClient, "InstructionBeneficiary"),
                     (toOffice, "InstructionOffice"),
                     (priority, "InstructionPriority"),
                     (status, "InstructionStatus"),
                     (toAccountType, "InstructionToAccountType"),
                     (instructionType, "InstructionType"),
                     (recurrenceType, "InstructionRecurrence"),
                     (recurrenceFrequency, "InstructionFrequency"),
                 })
        {
            box.SetValue(AutomationProperties.AutomationIdProperty, id);
        }

        // Replaces the page content with the code-built panel; the controls below only appear once
        // Build adds them.
        Content = new ScrollViewer { Content = body };

        try
        {
            InstructionOptions o;
            // An id means view or edit, so the record is fetched; no id means the create form,
            // built from the template.
            if (target.Id is long id)
            {
                // the detail call returns the options and the full record
                instruction = await StandingInstructionsApi.InstructionAsync(App.Api, id);
                o = instruction.Options;
                clientId = instruction.FromClientId;
                officeId = instruction.FromOfficeId;
            }
            else
            {
                clientId = target.ClientId;
                // The first template call passes no form (null), so it returns the starting lists
                // for the chosen from-account type.
                o = await StandingInstructionsApi.InstructionTemplateAsync(
                    App.Api, clientId, target.FromAccountType, null);
                officeId = o.FromOfficeId;
            }

            // Fill must run before Show and Pick, because Pick can only select items that are
            // already in a list's ItemsSource.
            Fill(o);

            if (instruction is { } i)
            {
                Show(i);
            }
            else
            {
                // a new one starts Active
                Pick(fromAccountType, target.FromAccountType);
                Pick(status, 1);
                validFrom.Date = System.DateTimeOffset.Now.Date;
                validTill.Date = System.DateTimeOffset.Now.Date.AddYears(1);
                monthDay.Date = System.DateTimeOffset.Now.Date;
                interval.Value = 1;
                // Handlers are attached only on the create form, after the defaults are set, so
                // those defaults do not start a reload; in view and edit mode the lists stay as
                // loaded.
                Wire();
            }

            // Built last, so the controls added to the grid already hold their lists and values.
            Build(o.FromClient);
        }
        catch (System.Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // On a failed load no form is built; the page shows only the Back button and the
            // error.
            body.Children.Clear();
            body.Children.Add(Back());
            body.Children.Add(problem);
            FormLayout.Show(problem, ex);
        }
    }

    private Button Back()
    {
        var button = new Button { Content = "Back" };
        // Leaves the page along the frame's back stack; used by the top bar and by the load
        // failure path.
        button.Click += (_, _) => Frame.GoBack();
        return button;
    }

    /// <summary>Fills every option list from the form carried in the call's "options" property.</summary>
    private void Fill(InstructionOptions o)
    {
        loading = true;
        // Each list is swapped in turn, and destination always gets the fixed list from
        // StandingInstructionsApi rather than one from the server.
        foreach (var (box, items) in new (ComboBox, IReadOnlyList<Option>)[]
                 {
                     (transferType, o.TransferTypes),
                     (priority, o.Priorities),
                     (status, o.Statuses),
                     (fromAccountType, o.FromAccountTypes),
                     (fromAccount, o.FromAccounts),
                     (destination, StandingInstructionsApi.Destinations),
                     (toOffice, o.ToOffices),
                     (toClient, o.ToClients),
                     (toAccountType, o.ToAccountTypes),
                     (toAccount, o.ToAccounts),
                     (instructionType, o.InstructionTypes),
                     (recurrenceType, o.RecurrenceTypes),
                     (recurrenceFrequency, o.RecurrenceFrequencies),
                 })
        {
            // The current choice is read before the list is replaced. For example, if from account
            // 42 was chosen and the new list still holds id 42, it is chosen again; if not, Pick
            // clears the choice.
            var selected = Id(box);
            box.ItemsSource = items;
            if (selected.HasValue)
            {
                Pick(box, selected.Value);
            }
        }

        loading = false;
    }

    /// <summary>
    /// Null when nothing is selected, so an empty choice goes into the form as null.
    /// </summary>
    private static long? Id(ComboBox box) => (box.SelectedItem as Option)?.Id;

    /// <summary>
    /// Matches by id, not by object, because reloaded lists hold new Option instances; a null id,
    /// no list, or no match clears the selection.
    /// </summary>
    private static void Pick(ComboBox box, long? id) =>
        box.SelectedItem = id is long x && box.ItemsSource is IEnumerable<Option> items
            ? items.FirstOrDefault(o => o.Id == x)
            : null;

    /// <summary>
    /// dependsOn re-fetch: the option lists are reloaded from the server whenever a
    /// choice they depend on changes. Choosing the own-account destination fills the beneficiary and the
    /// office with the applicant and their office and locks them.
    /// </summary>
    private void Wire()
    {
        // Any of these choices can change what the other lists offer, so each change refills them
        // from the server; destination has its own handler below.
        foreach (var box in new[] { transferType, fromAccountType, fromAccount, toOffice, toClient, toAccountType })
        {
            box.SelectionChanged += async (_, _) =>
            {
                if (!loading)
                {
                    await Reload();
                }
            };
        }

        destination.SelectionChanged += async (_, _) =>
        {
            if (loading)
            {
                return;
            }

            // A destination id of 1 is taken as the own-account choice.
            bool own = Id(destination) == 1;
            loading = true;
            if (own)
            {
                // own account: the beneficiary is the applicant and the office is their own — fixed,
                // not chosen
                toOffice.ItemsSource = new List<Option> { new(officeId, "") };
                toClient.ItemsSource = new List<Option> { new(clientId, "") };
                Pick(toOffice, officeId);
                Pick(toClient, clientId);
            }
            else
            {
                // Leaving own account clears both choices and unlocks them, so the user picks a
                // fresh office and beneficiary.
                toOffice.SelectedItem = null;
                toClient.SelectedItem = null;
            }
            toOffice.IsEnabled = toClient.IsEnabled = !own;
            loading = false;

            // Runs after loading is reset, and sends the locked or cleared choices to the server
            // with the rest of the form.
            await Reload();
        };
    }

    private async Task Reload()
    {
        try
        {
            // The whole current form goes to the template call, so the returned lists can depend
            // on every choice made so far; Fill then keeps any choice that is still offered.
            Fill(await StandingInstructionsApi.InstructionTemplateAsync(
                App.Api, clientId, target.FromAccountType, Read()));
        }
        catch (System.Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A failed reload only shows the error, and the lists keep what they held before.
            FormLayout.Show(problem, ex);
        }
    }

    /// <summary>
    /// Turns the controls into the form sent to the server: each list gives its selected option id
    /// or null, and each date picker gives its date without time.
    /// </summary>
    private InstructionForm Read() => new()
    {
        Name = name.Text,
        TransferType = Id(transferType),
        Priority = Id(priority),
        Status = Id(status),
        FromAccountType = Id(fromAccountType),
        FromAccountId = Id(fromAccount),
        ToOfficeId = Id(toOffice),
        ToClientId = Id(toClient),
        ToAccountType = Id(toAccountType),
        ToAccountId = Id(toAccount),
        InstructionType = Id(instructionType),
        Amount = amount.Amount,
        ValidFrom = validFrom.Date?.Date,
        ValidTill = validTill.Date?.Date,
        RecurrenceType = Id(recurrenceType),
        RecurrenceInterval = double.IsNaN(interval.Value) ? null : (int)interval.Value,
        RecurrenceFrequency = Id(recurrenceFrequency),
        RecurrenceOnMonthDay = monthDay.Date?.Date,
    };

    private void Show(StandingInstruction i)
    {
        name.Text = i.Name;
        Pick(priority, i.Priority);
        Pick(status, i.Status);
        Pick(instructionType, i.InstructionType);
        Pick(recurrenceType, i.RecurrenceType);
        Pick(recurrenceFrequency, i.RecurrenceFrequency);
        // Copies the stored values into the controls; Fill has already run, so each Pick can find
        // its item, and missing values leave the controls empty.
        amount.Amount = i.Amount is null ? null : (long)i.Amount;
        validFrom.Date = i.ValidFrom is null ? null : new System.DateTimeOffset(i.ValidFrom.Value);
        validTill.Date = i.ValidTill is null ? null : new System.DateTimeOffset(i.ValidTill.Value);
        monthDay.Date = i.RecurrenceOnMonthDay is null ? null : new System.DateTimeOffset(i.RecurrenceOnMonthDay.Value);
        interval.Value = i.RecurrenceInterval ?? double.NaN;
    }

    /// <summary>A fixed text box: the applicant, transfer type, the accounts and the beneficiary are not editable.</summary>
    private static TextBox Fixed(string header, string value) => new()
    {
        Header = header,
        Text = value,
        IsReadOnly = true,
    };

    // ── forms ─────────────────────────────────────────────────────────────
    /// <summary>
    /// Builds the page for the loaded instruction in view or edit mode, or the create form when there
    /// is none; <paramref name="fromClient"/> names the applicant on the create form.
    /// </summary>
    private void Build(string fromClient)
    {
        // Clears the panel first so the whole page is built fresh from the current mode.
        body.Children.Clear();

        // The Back button and the view actions share this grid row, with the actions aligned to
        // the right.
        var top = new Grid { Children = { Back() } };
        body.Children.Add(top);

        // View mode shows the instruction's name, the create form a fixed title, and edit mode the
        // name after a fixed prefix.
        var title = Viewing ? instruction!.Name
            : target.Id is null ? "Create Standing Instructions"
            : $"Edit Standing Instructions: {instruction!.Name}";
        var header = new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
        };
        header.SetValue(AutomationProperties.AutomationIdProperty, "InstructionTitle");
        body.Children.Add(header);
        body.Children.Add(problem);

        if (Viewing)
        {
            // view mode: transfers, edit, delete — the actions live on the page, not the toolbar
            top.Children.Add(ViewActions());
        }

        // Cells are 420 wide and each control is set to 400, which leaves a 20-wide gap between
        // columns.
        var grid = new VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            ItemWidth = 420,
            ItemHeight = 72,
        };

        void Add(FrameworkElement f)
        {
            f.Width = 400;
            grid.Children.Add(f);
        }

        // Only the create form offers the payout choices as lists; a loaded record shows them as
        // read-only text taken from the record.
        if (instruction is null)
        {
            // create
            Add(name);
            Add(Fixed("Applicant", fromClient));
            Add(transferType);
            Add(priority);
            Add(status);
            Add(fromAccountType);
            Add(fromAccount);
            Add(destination);
            Add(toOffice);
            Add(toClient);
            Add(toAccountType);
            Add(toAccount);
        }
        else
        {
            // view mode and edit mode: the beneficiary, transfer type and the accounts
            // are fixed facts about how the instruction pays out; only the rest can be changed, and the
            // server re-checks both the fields and the permission
            name.IsReadOnly = true;
            Add(name);
            Add(Fixed("Applicant", instruction.FromClient));
            Add(Fixed("Transfer Type", instruction.TransferType));
            Add(priority);
            Add(status);
            Add(Fixed("From Account Type", instruction.FromAccountType));
            Add(Fixed("From Account", instruction.FromAccount));
            Add(Fixed("Destination", instruction.OwnAccount ? "Own Account" : "Within Bank"));
            Add(Fixed("Office", instruction.ToOffice));
            Add(Fixed("Beneficiary", instruction.ToClient));
            Add(Fixed("To Account Type", instruction.ToAccountType));
            Add(Fixed("To Account", instruction.ToAccount));
        }

        Add(instructionType);
        Add(amount);
        Add(validFrom);
        Add(validTill);
        Add(recurrenceType);
        Add(interval);
        Add(recurrenceFrequency);
        Add(monthDay);

        if (Viewing)
        {
            // View mode disables the lists, dates and interval; the amount box uses IsReadOnly
            // instead.
            foreach (var dimmed in new Control[] { priority, status, instructionType, recurrenceType, recurrenceFrequency, validFrom, validTill, monthDay, interval })
            {
                dimmed.IsEnabled = false;
            }
        }
        amount.IsReadOnly = Viewing;

        body.Children.Add(grid);

        // View mode ends here, with no Cancel or Submit buttons.
        if (Viewing)
        {
            return;
        }

        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Frame.GoBack();
        var submit = new Button { Content = "Submit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        submit.SetValue(AutomationProperties.AutomationIdProperty, "InstructionSubmit");
        // Every save goes through Submit, which validates and confirms before any server call.
        submit.Click += async (_, _) => await Submit();
        body.Children.Add(new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, submit } });
    }

    /// <summary>
    /// View mode: the View Action links — List Account Transactions, then Edit and
    /// Delete, each shown only with its permission.
    /// </summary>
    private StackPanel ViewActions()
    {
        var actions = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The record is captured once, so every button handler below uses the same instance.
        var record = instruction!;

        if (Can("READ_STANDINGINSTRUCTION"))
        {
            var transfers = new Button { Content = "List Account Transactions" };
            transfers.SetValue(AutomationProperties.AutomationIdProperty, "InstructionTransfers");
            // Opens the transfers page for this instruction's id.
            transfers.Click += (_, _) => Frame.Navigate(typeof(InstructionTransfersPage), record.Id);
            actions.Children.Add(transfers);
        }

        if (Can("UPDATE_STANDINGINSTRUCTION"))
        {
            var edit = new Button { Content = "Edit", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            edit.SetValue(AutomationProperties.AutomationIdProperty, "InstructionEdit");
            // Reopens this same page with the same reference and Edit set to true, which gives
            // edit mode.
            edit.Click += (_, _) => Frame.Navigate(typeof(StandingInstructionPage), target with { Edit = true });
            actions.Children.Add(edit);
        }

        if (Can("DELETE_STANDINGINSTRUCTION"))
        {
            var delete = new Button
            {
                Content = "Delete",
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 180, 35, 24)),
            };
            delete.SetValue(AutomationProperties.AutomationIdProperty, "InstructionDelete");
            delete.Click += async (_, _) =>
            {
                // Declining the confirmation returns before any server call.
                if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Standing Instruction",
                        $"Delete the standing instruction \"{record.Name}\"?"))
                {
                    return;
                }

                try
                {
                    // every question answered — only now is the destructive call made
                    await StandingInstructionsApi.DeleteInstructionAsync(App.Api, record.Id);
                    await Dialogs.DoneAsync(XamlRoot, "Standing Instruction Deleted", $"\"{record.Name}\" was deleted.");
                    // After a successful delete the page goes back, since the record no longer
                    // exists.
                    Frame.GoBack();
                }
                catch (System.Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    // a rule refusal keeps the user on the page
                    FormLayout.Show(problem, ex);
                }
            };
            actions.Children.Add(delete);
        }

        return actions;
    }

    private async Task Submit()
    {
        // The form is read once, and the same values are validated and then sent.
        var f = Read();
        // The create flag chooses which checks apply; any message blocks the save, and all
        // messages are joined with spaces into one dialog.
        var validation = StandingInstructionsApi.Validate(f, create: target.Id is null);
        if (validation.Count > 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", string.Join(" ", validation));
            return;
        }
        // The create form labels the dialogs with the typed name, trimmed; edit mode uses the
        // stored name.
        var label = target.Id is null ? f.Name.Trim() : instruction!.Name;
        if (!await Dialogs.ConfirmAsync(XamlRoot,
                target.Id is null ? "Create Standing Instruction" : "Update Standing Instruction",
                target.Id is null ? $"Create the standing instruction \"{label}\"?" : $"Save the changes to \"{label}\"?"))
        {
            return;
        }

        try
        {
            if (target.Id is long id)
            {
                // An update returns to the page that opened the edit form.
                await StandingInstructionsApi.UpdateInstructionAsync(App.Api, id, f);
                await Dialogs.DoneAsync(XamlRoot, "Standing Instruction Updated", $"\"{label}\" was saved.");
                Frame.GoBack();
            }
            else
            {
                // Creation may return no id, in which case the page just goes back.
                long? created = await StandingInstructionsApi.CreateInstructionAsync(App.Api, f, clientId, officeId);
                await Dialogs.DoneAsync(XamlRoot, "Standing Instruction Created", $"\"{label}\" was created.");
                if (created is long c)
                {
                    // the detail call needs the new id the create call returns
                    Frame.Navigate(typeof(StandingInstructionPage),
                        new InstructionRef(c, 0, "", false, 2));
                    // lands in view mode, not on a blank create form: the left
                    // arrow returns to the client, not through the form just submitted
                    Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
                }
                else
                {
                    // With no new id there is no record to open, so the page returns to where it
                    // came from.
                    Frame.GoBack();
                }
            }
        }
        catch (System.Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // A failed save keeps the form and everything entered, and shows the error above it.
            FormLayout.Show(problem, ex);
        }
    }
}
