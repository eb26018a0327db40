/*
 * Loads an account's mandate from the server and rebuilds the panel from it: action buttons, the
 * current holders or signatories with their consent state, the current signing rule, and the
 * signing instructions. Buttons appear only when both the session's permissions and the mandate's
 * state allow them. Each button runs a dialog-driven operation that returns true when something
 * was saved, and the panel then reloads itself through LoadAsync. API and network errors go to one
 * shared error bar. The data field keeps the last successful load for SetUp and Sign to read, and
 * their buttons exist only after such a load.
 */
using Landedex.Core;
using BeltaTor.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace BeltaTor.Controls;

/// <summary>
/// Holders, signatories and signing instructions on an account — the mandate every
/// operation of an account held by more than one person needs.
/// </summary>
public sealed class SignatoriesPanel : StackPanel
{
    /// <summary>
    /// Called each time a dialog opens, so dialogs attach to whatever XamlRoot the caller returns
    /// at that moment.
    /// </summary>
    private readonly Func<XamlRoot> root;
    private readonly long accountId;
    /// <summary>
    /// Checked together with the mandate's own ACTIVE status before offering new instructions or a
    /// change of signatories.
    /// </summary>
    private readonly bool accountActive;
    /// <summary>
    /// Stays null until LoadAsync first succeeds; a failed reload leaves the previous value in
    /// place even though the children are cleared.
    /// </summary>
    private MandateData? data;
    /// <summary>
    /// The single error bar is put back as the first child on every load, so errors from later
    /// actions appear above the rebuilt content.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = true };

    public SignatoriesPanel(Func<XamlRoot> root, long accountId, bool accountActive)
    {
        this.root = root;
        this.accountId = accountId;
        this.accountActive = accountActive;
        Spacing = 12;
        AutomationProperties.SetAutomationId(this, "SignatoriesPanel");
    }

    /// <summary>
    /// With no session this yields false, which hides every permission-gated button.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) ?? false;

    public async Task LoadAsync()
    {
        // Each load is a full rebuild; every row and button below is recreated from the fresh
        // data.
        Children.Clear();
        Children.Add(problem);
        // Only API, HTTP and cancellation failures are caught here; any other exception propagates
        // to the caller.
        try { data = await MandatesApi.MandateAsync(App.Api, accountId); }
        catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
        {
            FormLayout.Show(problem, e);
            return;
        }
        var d = data!;
        var current = d.Current;

        // ── Actions the current user may perform ──
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Set-up needs the server's CanSetUp flag as well as the permission, and the label follows
        // whether the account belongs to a group.
        if (d.CanSetUp && Can("CREATE_ACCOUNTMANDATE"))
            actions.Children.Add(Act(d.IsGroup ? "Set Up Signatories" : "Set Up Joint Holders",
                () => SetUp(false)));
        // Both actions here need an ACTIVE current mandate. Change Signatories passes true, so the
        // new set is filed as an instruction rather than saved directly.
        if (current?.Status == "ACTIVE" && accountActive && Can("CREATE_ACCOUNTINSTRUCTION"))
        {
            actions.Children.Add(Act("New Signing Instruction", NewInstruction));
            actions.Children.Add(Act("Change Signatories", () => SetUp(true)));
        }
        // The button row is added only when at least one action is allowed, so no empty row is
        // left behind.
        if (actions.Children.Count > 0)
            Children.Add(actions);

        Children.Add(Heading(d.IsGroup ? "Signatories" : "Holders"));
        // This test counts all parties, while the loop below lists only those marked Current.
        if (d.Parties.Count == 0)
            Children.Add(Note("No signatories set up yet."));
        foreach (var p in d.Parties.Where(p => p.Current))
        {
            // Null when there is no current mandate or this party is not one of its signers; in
            // that case no consent text or button is shown.
            var signer = current?.Signers.FirstOrDefault(s => s.ClientId == p.ClientId);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new TextBlock
            {
                Text = p.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            });
            // Role OWNER reads Holder and any other role reads Signatory, e.g. "Holder · 1234";
            // the separator and account number are added only when AccountNo is non-empty.
            row.Children.Add(Note((p.Role == "OWNER" ? "Holder" : "Signatory") +
                (p.AccountNo.Length > 0 ? " · " + p.AccountNo : "")));
            if (signer != null)
                row.Children.Add(Note(signer.Consented ? "Consented " + signer.ConsentedAt : "Awaiting Consent"));
            // Consent can be recorded only for a signer who has not consented yet, and only while
            // the mandate is still a DRAFT.
            if (signer is { Consented: false } && current?.Status == "DRAFT" && Can("CONSENT_ACCOUNTMANDATE"))
                row.Children.Add(Act("Record Consent", () => Consent(signer)));
            Children.Add(row);
        }

        if (current != null)
        {
            Children.Add(Heading("Signing Rule"));
            // Survivorship applies only to joint holders. When the lookup yields no label for the
            // recorded code, the fallback text is shown.
            var survivorship = d.IsGroup ? "" :
                " · " + (MandatesApi.Survivorships.FirstOrDefault(s => s.Item1 == current.Survivorship).Item2
                         ?? "Survivorship Not Recorded");
            Children.Add(Note($"{current.RuleLabel} · {MandatesApi.Status(current.Status)} · Version {current.Version} " +
                              $"from {current.ValidFrom}{survivorship}"));
        }

        Children.Add(Heading("Signing Instructions"));
        if (d.Instructions.Count == 0)
            Children.Add(Note("No signing instructions yet."));
        // Listed with the highest Id first.
        foreach (var i in d.Instructions.OrderByDescending(i => i.Id))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(new TextBlock
            {
                Text = $"{i.Id}: {i.Summary}{(i.Amount.HasValue ? $" UGX {i.Amount.Value:N0}" : "")}",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            });
            // Reads e.g. "2 of 3 signed", and the status reason is appended only when it is
            // non-empty.
            row.Children.Add(Note($"{MandatesApi.Status(i.Status)} · {i.Approvals} of {i.RequiredApprovals} signed · " +
                                  $"by {i.CreatedBy} {i.CreatedAt}{(i.StatusReason.Length > 0 ? " · " + i.StatusReason : "")}"));
            // Sign and Cancel need a Pending instruction and Carry Out needs a Ready one; each
            // button also needs its own permission.
            if (i.Pending && Can("APPROVE_ACCOUNTINSTRUCTION"))
                row.Children.Add(Act("Sign", () => Sign(i)));
            if (i.Ready && Can("EXECUTE_ACCOUNTINSTRUCTION"))
                row.Children.Add(Act("Carry Out", () => Execute(i)));
            if (i.Pending && Can("CANCEL_ACCOUNTINSTRUCTION"))
                row.Children.Add(Act("Cancel", () => Cancel(i)));
            Children.Add(row);
        }
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SubtitleTextBlockStyle"],
        Margin = new Thickness(0, 8, 0, 0),
    };

    private static TextBlock Note(string text) => new()
    {
        Text = text, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The automation id drops the spaces from the label, e.g. "Record Consent" gives
    /// "SignatoriesRecordConsent". When run returns false (cancelled or not valid), the panel is
    /// not reloaded.
    /// </summary>
    private Button Act(string label, Func<Task<bool>> run)
    {
        var b = new Button { Content = label };
        AutomationProperties.SetAutomationId(b, "Signatories" + label.Replace(" ", ""));
        b.Click += async (_, _) =>
        {
            try { if (await run()) await LoadAsync(); }
            catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
            { FormLayout.Show(problem, e); }
        };
        return b;
    }

    /// <summary>
    /// Choosing the holders or signatories and the signing rule. The entry is checked
    /// with <see cref="MandatesApi.ValidateSetUp"/> before it is saved, so an account is
    /// never left with a rule that could never be met.
    /// </summary>
    private async Task<bool> SetUp(bool changeAsInstruction)
    {
        // Read without a null check; this method is reached only through buttons created after
        // data was loaded.
        var d = data!;
        // For a change, the list starts with the current parties so the user edits the existing
        // set; a fresh set-up starts empty.
        var people = changeAsInstruction
            ? d.Parties.Where(p => p.Current).Select(p => new Option(p.ClientId, p.Name)).ToList()
            : new List<Option>();

        var find = new TextBox { Header = "Find Customer (Name or Number)" };
        // A list rather than a text box, so a chosen person can be taken off again.
        var chosen = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single, DisplayMemberPath = "Name", MaxHeight = 160,
            ItemsSource = people.ToList(),
        };
        var status = new TextBlock { Opacity = 0.75 };
        var add = new Button { Content = "Add" };
        var remove = new Button { Content = "Remove Selected" };

        add.Click += async (_, _) =>
        {
            if (find.Text.Trim().Length == 0) return;
            try
            {
                var rows = (await ClientsApi.SearchAsync(App.Api,
                    new ClientFilters(-1, 300, find.Text.Trim(), "", ""), 0, 20)).Rows;
                // Takes the first match not already chosen, so pressing Add again with the same
                // text picks the next matching customer.
                var row = rows.FirstOrDefault(r => people.All(p => p.Id != r.ClientId));
                if (row == null)
                {
                    status.Text = "No other active customer matches.";
                    return;
                }
                // The customer number is shown beside the name so people with the same name can be
                // told apart.
                people.Add(new Option(row.ClientId, row.Name + " (" + row.CustomerNo + ")"));
                chosen.ItemsSource = people.ToList();
                status.Text = $"{people.Count} chosen";
                find.Text = "";
            }
            catch (Exception e) when (e is ApiException or HttpRequestException or TaskCanceledException)
            {
                status.Text = e.Message;
            }
        };
        remove.Click += (_, _) =>
        {
            if (chosen.SelectedItem is Option o)
            {
                // Removed by Id, so every entry for that customer goes.
                people.RemoveAll(p => p.Id == o.Id);
                chosen.ItemsSource = people.ToList();
            }
        };

        var rule = new ComboBox
        {
            Header = "Signing Rule", ItemsSource = MandatesApi.SigningRules.Select(r => r.Item2).ToList(),
            SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Starts at 2 and cannot go lower.
        var required = new NumberBox { Header = "Number Who Must Sign", Value = 2, Minimum = 2 };
        var survivorship = new ComboBox
        {
            Header = "On a Holder's Death", ItemsSource = MandatesApi.Survivorships.Select(s => s.Item2).ToList(),
            SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var evidence = new TextBox { Header = "Signed Mandate Form Reference", MaxLength = 255 };
        var note = new TextBox { Header = "Note" };

        var children = new List<FrameworkElement>
        {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { find, add, remove } },
            status,
            chosen,
            rule, required,
        };
        // Changes and group set-ups ask for a note; a joint-holder set-up asks for survivorship
        // instead.
        if (changeAsInstruction || d.IsGroup)
        {
            children.Add(evidence);
            children.Add(note);
        }
        else
        {
            children.Add(survivorship);
            children.Add(evidence);
        }

        var title = changeAsInstruction ? "Change Signatories"
            : d.IsGroup ? "Set Up Signatories" : "Set Up Joint Holders";
        // Dismissing the form returns false, so nothing is sent and the panel is not reloaded.
        if (!await Dialogs.FormAsync(root()!, title, children.ToArray()))
            return false;
        // Math.Max guards an unselected box (index -1) by falling back to the first rule.
        var rules = MandatesApi.SigningRules[Math.Max(0, rule.SelectedIndex)].Item1;
        // An unreadable entry (NaN) counts as 2; otherwise the value is cut to an int, e.g. 3.7
        // becomes 3.
        var count = double.IsNaN(Numbers.Read(required)) ? 2 : (int)Numbers.Read(required);
        // Checked only after the dialog has closed; all problems are joined into one message and
        // the form's entries are not kept.
        var problems = MandatesApi.ValidateSetUp(people.Count, d.MaximumSignatories, rules, count, evidence.Text);
        if (problems.Count > 0)
        {
            await Dialogs.DoneAsync(root()!, "Not Saved", string.Join(" ", problems));
            return false;
        }
        var ids = people.Select(p => p.Id).ToList();
        if (changeAsInstruction)
        {
            // The change happens when enough current signatories have signed — never in
            // the session carrying it.
            await MandatesApi.CreateInstructionAsync(App.Api, accountId,
                MandatesApi.ChangeMandateBody(ids, rules, count, evidence.Text, note.Text, Guid.NewGuid().ToString()));
        }
        else
        {
            await MandatesApi.SetUpAsync(App.Api, accountId,
                MandatesApi.SetUpBody(ids, rules, count,
                    d.IsGroup ? null : MandatesApi.Survivorships[Math.Max(0, survivorship.SelectedIndex)].Item1,
                    evidence.Text));
        }
        await Dialogs.DoneAsync(root()!, changeAsInstruction ? "Signing Instruction Created" : "Signatories Set Up",
            changeAsInstruction ? "The change waits for the signatures the current rule needs."
                : "Each person's consent is recorded next.");
        return true;
    }

    private async Task<bool> Consent(MandateSigner signer)
    {
        // A null reply means the dialog was dismissed; nothing is saved and the panel is not
        // reloaded.
        var reference = await Dialogs.AskTextAsync(root()!, "Record Consent: " + signer.Name, "Signed Mandate Form Reference");
        if (reference == null) return false;
        await MandatesApi.RecordConsentAsync(App.Api, accountId, signer.ClientId, reference);
        return true;
    }

    private async Task<bool> NewInstruction()
    {
        var kind = new ComboBox
        {
            Header = "Instruction", ItemsSource = new[] { "Withdrawal", "Close Account" }, SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var amount = new AmountBox { Header = "Amount (UGX)" };
        // Payment types are fetched each time the dialog opens; with none, the box starts with no
        // selection.
        var types = await ClientCharges.PaymentTypesAsync(App.Api);
        var payment = new ComboBox
        {
            Header = "Payment Type", ItemsSource = types, DisplayMemberPath = "Name",
            SelectedIndex = types.Count > 0 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var receipt = new TextBox { Header = "Receipt Number" };
        var note = new TextBox { Header = "Note" };
        // The amount box starts visible because Withdrawal is selected first, and it is hidden
        // when Close Account is chosen.
        kind.SelectionChanged += (_, _) => amount.Visibility = kind.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!await Dialogs.FormAsync(root()!, "New Signing Instruction", kind, amount, payment, receipt, note))
            return false;
        // Index 1 is Close Account, which skips both the amount check and the payment-type check
        // below.
        var close = kind.SelectedIndex == 1;
        if (!close && (amount.Amount == null || amount.Amount <= 0))
        {
            await Dialogs.DoneAsync(root()!, "Not Created", "Enter an amount more than zero.");
            return false;
        }
        // A withdrawal cannot be created without a payment type, including when the type list came
        // back empty.
        if (!close && payment.SelectedItem is not Option)
        {
            await Dialogs.DoneAsync(root()!, "Not Created", "Choose the payment type.");
            return false;
        }
        await MandatesApi.CreateInstructionAsync(App.Api, accountId,
            MandatesApi.InstructionBody(close ? "CLOSE" : "WITHDRAWAL", amount.Amount,
                (payment.SelectedItem as Option)?.Id, receipt.Text, note.Text, Guid.NewGuid().ToString()));
        await Dialogs.DoneAsync(root()!, "Signing Instruction Created",
            "It is carried out once enough signatories sign.");
        return true;
    }

    private async Task<bool> Sign(SigningInstruction i)
    {
        // Signers come from the last load; when there is no current mandate the list is empty, and
        // the form cannot pass the check below.
        var current = data?.Current;
        var signers = current?.Signers ?? Array.Empty<MandateSigner>();
        var who = new ComboBox
        {
            Header = "Signatory",
            ItemsSource = signers.Select(s => new Option(s.ClientId, s.Name)).ToList(),
            DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var evidence = new TextBox { Header = "Signed Slip Reference" };
        if (!await Dialogs.FormAsync(root()!, "Sign Instruction", who, evidence)) return false;
        // Both a chosen signatory and a non-blank slip reference are needed; otherwise nothing is
        // sent.
        if (who.SelectedItem is not Option chosen || evidence.Text.Trim().Length == 0)
        {
            await Dialogs.DoneAsync(root()!, "Not Signed", "Choose the signatory and enter the signed slip reference.");
            return false;
        }
        await MandatesApi.SignAsync(App.Api, accountId, i.Id, chosen.Id, evidence.Text);
        return true;
    }

    /// <summary>
    /// Running a signing instruction is a separate permission a person with the right
    /// to sign need not hold — signing and carrying out are kept apart — so the button
    /// is shown only to someone who may. Confirmation comes first: carrying out an
    /// instruction changes the account's balance.
    /// </summary>
    private async Task<bool> Execute(SigningInstruction i)
    {
        // Declining the confirmation returns false, so nothing runs and the panel is not reloaded.
        if (!await Dialogs.ConfirmAsync(root()!, "Carry Out Instruction",
                $"Carry out signing instruction {i.Id} ({i.Summary})?"))
            return false;
        await MandatesApi.ExecuteAsync(App.Api, accountId, i.Id);
        await Dialogs.DoneAsync(root()!, "Instruction Carried Out", $"Signing instruction {i.Id} was carried out.");
        return true;
    }

    private async Task<bool> Cancel(SigningInstruction i)
    {
        // A null reason means the dialog was dismissed; the instruction stays as it is.
        var reason = await Dialogs.AskTextAsync(root()!, "Cancel Instruction", "Reason");
        if (reason == null) return false;
        await MandatesApi.CancelInstructionAsync(App.Api, accountId, i.Id, reason);
        return true;
    }
}
