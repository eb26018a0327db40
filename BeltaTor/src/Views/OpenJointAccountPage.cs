/*
 * Builds, in code, a form for opening one joint savings account, then sends it to the engine.
 * OnNavigatedTo lays out the form and loads the joint products. AddHolder and AddChosen fill the
 * shared holder list, which feeds the read-only account name and the submission. Submit checks the
 * inputs, asks for confirmation, posts the request and then moves to the new account. All server
 * calls report API, HTTP and cancellation failures in the same error bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using BeltaTor;
using BeltaTor.Controls;

namespace BeltaTor.Views;

/// <summary>Opens a joint account on a joint product. Each
/// holder must sign and appear in person; the account waits for approval.</summary>
public sealed partial class OpenJointAccountPage : Page
{
    private readonly ComboBox product = new() { Header = "Product Name", DisplayMemberPath = "Name", Width = 400 };
    private readonly TextBlock productInfo = new() { Opacity = 0.8 };
    private readonly CalendarDatePicker submitted = new()
    {
        Header = "Submitted On",
        Date = DateTimeOffset.Now,
        Width = 400,
        DateFormat = "{day.integer} {month.abbreviated} {year.full}",
    };
    private readonly TextBox find = new() { Header = "Add Holder", PlaceholderText = "Name or customer number", Width = 300 };
    private readonly StackPanel holders = new() { Spacing = 6 };
    private readonly ComboBox rule = new()
    {
        Header = "Signing Rule",
        ItemsSource = MandatesApi.SigningRules.Select(r => r.Item2).ToList(),
        SelectedIndex = 0,
        Width = 400,
    };
    private readonly NumberBox required = new()
    {
        Header = "Number to Sign",
        Value = 2,
        Minimum = 2,
        Width = 400,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
        Visibility = Visibility.Collapsed,
    };
    private readonly ComboBox survivorship = new()
    {
        Header = "Survivorship",
        ItemsSource = MandatesApi.Survivorships.Select(s => s.Item2).ToList(),
        SelectedIndex = 0,
        Width = 400,
    };
    private readonly TextBox evidence = new() { Header = "Signed Mandate Form Reference", MaxLength = 255, Width = 400 };
    private readonly TextBox title = new() { Header = "Account Name", IsReadOnly = true, Width = 400 };
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };
    /// <summary>
    /// Holders in the order they were added, each with its own Signed box; this order is used for
    /// the account name and for the holder ids sent on submit.
    /// </summary>
    private readonly List<(Option Holder, CheckBox Signed)> chosen = [];

    public OpenJointAccountPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The controls are fields, but the layout, handlers and product load happen here on each
    /// arrival at the page rather than in the constructor.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        AutomationProperties.SetAutomationId(product, "JointProduct");
        AutomationProperties.SetAutomationId(find, "JointFind");
        AutomationProperties.SetAutomationId(evidence, "JointEvidence");
        var add = new Button { Content = "Add", VerticalAlignment = VerticalAlignment.Bottom };
        AutomationProperties.SetAutomationId(add, "JointAddHolder");
        add.Click += async (_, _) => await AddHolder();
        // The number-to-sign box only shows when the third signing rule is selected. Other rules
        // leave its value in place, and Submit still reads it.
        rule.SelectionChanged += (_, _) => required.Visibility =
            rule.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        // The pattern variable here is the selected product, not the holder list field of the same
        // name. The minimum balance line is added only when the product has one; for example, a
        // maximum of 3 and a minimum of 50000 read "Maximum Account Holders 3, Minimum Opening
        // Balance UGX 50,000".
        product.SelectionChanged += (_, _) => productInfo.Text = product.SelectedItem is JointProduct chosen
            ? $"Maximum Account Holders {chosen.MaximumHolders}" +
              (chosen.MinimumOpeningBalance is { } minimum ? $", Minimum Opening Balance UGX {minimum:N0}" : "")
            : "";
        var submit = FormLayout.Submit();
        submit.Content = "Open Joint Account";
        submit.Click += async (_, _) => await Submit(submit);

        Content = FormLayout.Build("Open Joint Account", problem, submit, Frame.GoBack,
            product, productInfo, submitted,
            new TextBlock { Text = "Account Holders", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { find, add } },
            holders,
            new TextBlock { Text = "Mode of Operation", Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"] },
            rule, required, survivorship, evidence, title);

        // A holder passed in by the caller starts the list.
        if (e.Parameter is JointHolderRef start)
        {
            AddChosen(new Option(start.ClientId, start.Name));
        }

        // Products the engine can open as joint accounts.
        try
        {
            var products = await OpenJointAccountApi.JointProductsAsync(App.Api);
            product.ItemsSource = products;
            // A single product is preselected so the user need not pick it. With several products,
            // none is selected until the user chooses.
            if (products.Count == 1)
            {
                product.SelectedIndex = 0;
            }
            if (products.Count == 0)
            {
                FormLayout.Show(problem, "No savings product opens joint accounts. Set one to Single or Joint under its Joint Accounts.");
            }
        }
        catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, x);
        }
    }

    /// <summary>Adds an active customer as a holder, at the end.</summary>
    private async Task AddHolder()
    {
        // A blank search box does nothing and shows no message.
        if (string.IsNullOrWhiteSpace(find.Text))
        {
            return;
        }
        try
        {
            var page = await ClientsApi.SearchAsync(App.Api, new ClientFilters(-1, 300, find.Text.Trim(), "", ""), 0, 20);
            // Takes the first hit of the first 20 results that is not already a holder. Typing a
            // name that is already listed therefore adds the next match, if there is one.
            var hit = page.Rows.FirstOrDefault(r => chosen.All(c => c.Holder.Id != r.ClientId));
            if (hit is null)
            {
                FormLayout.Show(problem, "No other active customer matches.");
                return;
            }
            AddChosen(new Option(hit.ClientId, hit.Name));
            // The search box is cleared only after a holder has been added, so a failed search
            // keeps the text for editing.
            find.Text = "";
        }
        catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, x);
        }
    }

    /// <summary>Shows a chosen holder with a Signed box and Remove.</summary>
    private void AddChosen(Option holder)
    {
        var signed = new CheckBox { Content = holder.Name + ": Signed and Present" };
        AutomationProperties.SetAutomationId(signed, $"JointSigned_{holder.Id}");
        var remove = new Button { Content = "Remove" };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { signed, remove },
        };
        // Removes the holder by id together with the row captured here, then rebuilds the account
        // name from the holders that remain.
        remove.Click += (_, _) =>
        {
            chosen.RemoveAll(c => c.Holder.Id == holder.Id);
            holders.Children.Remove(row);
            title.Text = OpenJointAccountApi.Title(chosen.Select(c => c.Holder.Name));
        };
        chosen.Add((holder, signed));
        holders.Children.Add(row);
        title.Text = OpenJointAccountApi.Title(chosen.Select(c => c.Holder.Name));
    }

    /// <summary>Confirms, then opens the joint account.</summary>
    private async Task Submit(Button submit)
    {
        var p = product.SelectedItem as JointProduct;
        // Math.Max maps an unselected combo box (index -1) to the first rule rather than indexing
        // out of range.
        var code = MandatesApi.SigningRules[Math.Max(0, rule.SelectedIndex)].Item1;
        // A cleared NumberBox reports NaN, so this falls back to 2. Otherwise the value is
        // truncated, so 2.9 becomes 2.
        var need = double.IsNaN(required.Value) ? 2 : (int)required.Value;
        // Validation gets the holder count and whether every holder's box is ticked. With no
        // holders, All returns true.
        var issues = OpenJointAccountApi.Validate(p, chosen.Count, chosen.All(c => c.Signed.IsChecked == true),
            evidence.Text, code, need);
        if (issues.Count > 0)
        {
            FormLayout.Show(problem, string.Join(" ", issues));
            return;
        }
        var name = OpenJointAccountApi.Title(chosen.Select(c => c.Holder.Name));
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Open Joint Account", $"Open the joint account \"{name}\"?"))
        {
            return;
        }
        submit.IsEnabled = false;
        try
        {
            // Validation passed for p, and p is then dereferenced as non-null here. A cleared date
            // picker falls back to today's date.
            var body = OpenJointAccountApi.Body(
                p!.Id, chosen.Select(c => c.Holder.Id).ToList(),
                code, need, MandatesApi.Survivorships[Math.Max(0, survivorship.SelectedIndex)].Item1, evidence.Text,
                submitted.Date?.Date ?? DateTime.Today);
            var accountId = await OpenJointAccountApi.OpenJointAccountAsync(App.Api, body);
            await Dialogs.DoneAsync(XamlRoot, "Joint Account Opened", $"\"{name}\" was opened and waits for approval.");
            // Open the account it created, and have Back return here.
            Frame.Navigate(typeof(SavingsAccountPage), accountId);
            // Navigate has just put this form on the back stack. Removing that newest entry means
            // Back from the account page does not reopen this filled-in form.
            if (Frame.BackStack.Count > 0)
            {
                Frame.BackStack.RemoveAt(Frame.BackStack.Count - 1);
            }
        }
        catch (Exception x) when (x is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, x);
        }
        finally
        {
            // The button is turned back on whether the request failed or succeeded.
            submit.IsEnabled = true;
        }
    }
}
