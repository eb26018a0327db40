/*
 * Shows one client: a header with name, status, detail pairs, photo and action buttons, and a row
 * of tab pills that each reveal one panel below. OnNavigatedTo reads the client id, gives each
 * RecordList its loader and permission-gated actions, loads the header, decides whether the
 * membership tab shows, and builds the tabs only if the header loaded. The id, the hiddenTabs set,
 * clientActive and the latest USSD and mobile-app states are shared between configuration, header
 * loading and the toolbar lambdas. API, HTTP and cancellation failures in header loads and button
 * handlers are caught and shown in the Problem bar through Show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Landedex.Core;
using BeltaTor.Controls;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using WinRT.Interop;

namespace BeltaTor.Views;

public sealed partial class ClientViewPage : Page
{
    // The client's tabs, with the panel each one shows.
    private static readonly (string Header, string Panel)[] TabList =
    {
        ("General", "AccountsList"),
        ("KYC Details", "KycList"),
        ("Address", "AddressList"),
        ("Next of Kin", "KinList"),
        ("Identities", "IdentitiesList"),
        ("Documents", "DocumentsList"),
        ("Notes", "NotesList"),
        ("CRB Checks", "CrbList"),
        ("USSD", "UssdList"),
        ("Mobile App", "AppList"),
        ("Charges", "ChargesList"),
        ("Membership", "MemberList"),
        ("Data Tables", "More"),
    };

    /// <summary>
    /// Client id taken from the navigation parameter. Every loader and action lambda reads this
    /// field when it runs, so it must be set before ConfigureTabs.
    /// </summary>
    private long id;
    /// <summary>
    /// True only when the header's status text is exactly "Active". ShowActions sets it just before
    /// AddMoreMenu reads it to gate the account-opening entries.
    /// </summary>
    private bool clientActive;
    /// <summary>
    /// Latest USSD state. It starts with no cards and both flags false until the USSD list's loader
    /// replaces it; the USSD toolbar reads it on each call.
    /// </summary>
    private ChannelView ussd = new([], false, false);
    /// <summary>
    /// Latest Landedex Mobile state, replaced by the Mobile App list's loader and read by its
    /// toolbar in the same way as the USSD state.
    /// </summary>
    private ChannelView app = new([], false, false);
    // Tabs not shown for this client: the SACCO tab where SACCO is off, and those the user may not read.
    private readonly HashSet<string> hiddenTabs = [];

    /// <summary>
    /// Creates the XAML-declared controls (Header, Tabs, Panels and each list) that every other
    /// member uses.
    /// </summary>
    public ClientViewPage() => InitializeComponent();

    /// <summary>
    /// With no session the null-conditional call yields null, and null == true is false, so every
    /// permission check fails and the gated actions stay hidden.
    /// </summary>
    private static bool Can(string permission) => App.Api.Session?.Can(permission) == true;

    private void OnBack(object sender, RoutedEventArgs e) => Frame.GoBack();

    /// <summary>
    /// The order matters: id first, then loaders and permission-hidden tabs, then the header, then
    /// the SACCO check, and only then the tab row, which reads hiddenTabs.
    /// </summary>
    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // The parameter must be a boxed long, as the Edit navigation passes back; any other type
        // throws InvalidCastException here.
        id = (long)e.Parameter;
        // Keep this page out of the frame's visited-page cache.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Disabled;
        // Runs before any tab exists, so each list already has its loader, and hiddenTabs already
        // holds the permission-hidden panels, by the time BuildTabs reads it.
        ConfigureTabs();
        // LoadHeader catches its own failures. Only its success path sets Header visible, which
        // the check before building tabs relies on.
        await LoadHeader();
        // Work out the SACCO tabs before their deferred content runs, so a client of another kind
        // is never shown the SACCO-only tabs even once.
        try
        {
            // A false answer hides the membership tab. Its loader was configured anyway, but a tab
            // with no pill is never shown, so its loader never runs.
            if (!await ClientServices.SaccoEnabledAsync(App.Api))
            {
                hiddenTabs.Add("MemberList");
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            // Hidden on failure too.
            hiddenTabs.Add("MemberList");
        }
        // The tabs only once the header has loaded.
        if (Header.Visibility == Visibility.Visible)
        {
            // Reveals the tab row and panels only on this path, so a failed header load leaves the
            // page with the error and no tabs.
            TabArea.Visibility = Visibility.Visible;
            BuildTabs();
        }
    }

    /// <summary>
    /// Fetches the client and rebuilds the whole header. Staff and status actions call it again
    /// after they succeed, so the status, details and action buttons follow the new state.
    /// </summary>
    private async Task LoadHeader()
    {
        Busy.Visibility = Visibility.Visible;
        try
        {
            var c = await ClientsApi.ClientAsync(App.Api, id);
            ClientName.Text = c.DisplayName;
            ClientStatus.Text = c.Status;
            // Cleared first because this runs again after each action, and the pairs would
            // otherwise pile up.
            Details.Children.Clear();
            Add("Client Number", c.AccountNo);
            Add("Office", c.Office);
            // A missing field officer is shown as "Unassigned"; other empty values are dropped by
            // Add.
            Add("Field Officer", c.FieldOfficer ?? "Unassigned");
            Add("Activation Date", c.ActivationDate);
            Add("Mobile Number", Display.Phone(c.MobileNo));
            Add("Email", c.Email);
            // Made visible before the actions and photo load, so a failed photo request still
            // leaves the header visible while the error is shown.
            Header.Visibility = Visibility.Visible;
            ShowActions(c);
            Photo.DisplayName = c.DisplayName;
            // Awaited inside the try, so a failed photo request is reported through the same
            // catch.
            await ShowPhoto();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            Show(ex);
        }
        finally
        {
            // Hides the spinner on success and failure alike.
            Busy.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Gives each record list its loader and empty-list text, plus optional add, per-card and
    /// delete actions with their labels. A null is passed where the user lacks the permission. Tabs
    /// the user may not read are marked hidden here.
    /// </summary>
    private void ConfigureTabs()
    {
        // Opening an account navigates away and reports false, because nothing on the list has
        // changed.
        AccountsList.Configure(() => ClientOps.AccountsAsync(App.Api, id), "No accounts yet.", null, null,
            card =>
            {
                // The card's Kind picks which account page opens.
                ShellPage.OpenAccount(Frame, card.Kind, card.Id);
                return Task.FromResult(false);
            }, null, "Open");
        KycList.Configure(() => ClientOps.KycAsync(App.Api, id), "No KYC details.");
        AddressList.Configure(() => ClientOps.AddressesAsync(App.Api, id), "No address added yet.");
        // The toolbar is given as a function, so the permission is checked each time it is built.
        // The third tuple item is true only on the Disable and Remove Access entries.
        AddressList.UseToolbar(() => Can("UPDATE_CLIENT")
            ? [("Edit Address", EditAddress, false)] : []);

        KinList.Configure(() => ClientRecords.NextOfKinAsync(App.Api, id), "No Next of Kin Added");
        // Adding and downloading documents are offered without a permission check here; only
        // deletion is gated.
        DocumentsList.Configure(() => ClientRecords.DocumentsAsync(App.Api, id), "No documents added yet.",
            "Add Document", AddDocument, DownloadDocument,
            Can("DELETE_DOCUMENT") ? DeleteDocument : null, "Download", "Delete");
        IdentitiesList.Configure(() => ClientRecords.IdentitiesAsync(App.Api, id), "No identities added yet.",
            "Add Identity", Can("CREATE_CLIENTIDENTIFIER") ? AddIdentity : null, null,
            Can("DELETE_CLIENTIDENTIFIER") ? DeleteIdentity : null);
        NotesList.Configure(() => ClientRecords.NotesAsync(App.Api, id), "No notes added yet.",
            "Add Note", Can("CREATE_CLIENTNOTE") ? AddNote : null, Can("UPDATE_CLIENTNOTE") ? EditNote : null,
            Can("DELETE_CLIENTNOTE") ? DeleteNote : null);

        // Also configures the charges, membership, CRB, USSD and mobile lists, and may add CrbList
        // to hiddenTabs.
        ConfigureChannels();

        // The identities list is still configured above; it only loses its pill, so its loader
        // never runs.
        if (!Can("READ_CLIENTIDENTIFIER"))
        {
            hiddenTabs.Add("IdentitiesList");
        }
    }

    private void ConfigureChannels()
    {
        // Pay and Waive are passed as the per-card and delete actions, with their own button
        // labels.
        ChargesList.Configure(() => ClientServices.ChargesAsync(App.Api, id), "No charges due.",
            "Add Charge", Can("CREATE_CLIENTCHARGE") ? AddCharge : null,
            Can("PAY_CLIENTCHARGE") ? PayCharge : null,
            Can("WAIVE_CLIENTCHARGE") ? WaiveCharge : null, "Pay", "Waive");
        MemberList.Configure(() => ClientServices.MembershipAsync(App.Api, id), "Not a member yet.");
        CrbList.Configure(() => ClientServices.CrbChecksAsync(App.Api, id), "No CRB checks yet.");
        // The toolbar follows the current permissions; the actions close over this client throughout.
        CrbList.UseToolbar(() => Can("CREATE_CRBCHECK") ? [("Run CRB Check", RunCrb, false)] : []);
        // The loader stores the whole ChannelView in the field before returning its cards, so the
        // toolbar built afterwards sees the state from this load.
        UssdList.Configure(
            async () => { ussd = await ClientServices.UssdAsync(App.Api, id); return ussd.Cards; },
            "Not registered for USSD.");
        // Four cases: no permission gives no buttons; not registered gives Register; registered
        // and not disabled gives Edit, Send New PIN and Disable; disabled gives Register Again,
        // which sends the same "register" command.
        UssdList.UseToolbar(() => !Can("REGISTER_USSD") ? []
            : !ussd.Registered ? [("Register for USSD", () => Ussd("register",
                "Register for USSD", "Register this customer for USSD banking?"), false)]
            : !ussd.Disabled
            ? [("Edit", EditUssd, false),
               ("Send New PIN", () => Ussd("resetPin", "Send New PIN", "Send this customer a new USSD PIN by SMS?"), false),
               ("Disable", () => Ussd("disable", "Disable USSD", "Disable USSD banking for this customer?"), true)]
            : [("Register Again", () => Ussd("register",
                "Register Again", "Register this customer for USSD banking again?"), false)]);
        // Same pattern as USSD: the loader keeps the latest mobile-app state for the toolbar.
        AppList.Configure(
            async () => { app = await ClientServices.MobileAppAsync(App.Api, id); return app.Cards; },
            "Not linked to Landedex Mobile.");
        // Four cases again: no permission, not linked (Link), linked and active (resend invitation
        // or remove access), and disabled (link again with the same "link" command).
        AppList.UseToolbar(() => !Can("REGISTER_MOBILEAPP") ? []
            : !app.Registered ? [("Link to Landedex Mobile", () => Mobile("link",
                "Link to Landedex Mobile", "Link this customer to Landedex Mobile? An invitation is sent by SMS."), false)]
            : !app.Disabled
            ? [("Send Invitation Again", () => Mobile("invite",
                "Send Invitation", "Send the invitation by SMS again?"), false),
               ("Remove Access", () => Mobile("unlink",
                "Remove Access", "Remove this customer's access to Landedex Mobile?"), true)]
            : [("Link to Landedex Mobile Again", () => Mobile("link",
                "Link Again", "Link this customer to Landedex Mobile again?"), false)]);
        // The CRB list is configured above but gets no pill without read permission.
        if (!Can("READ_CRBCHECK"))
        {
            hiddenTabs.Add("CrbList");
        }
    }

    // Posts a check for the customer and offers the client's forms for it.
    private async Task<bool> RunCrb()
    {
        // Cancelling returns false before any request, so the list is not treated as changed.
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Run CRB Check",
            "The customer has consented to this credit check, and the fee will be charged. Run it?"))
        {
            return false;
        }
        await ClientServices.RunCrbCheckAsync(App.Api, id);
        // Forms are offered only after the check has been posted, and the client's name is read
        // from the header.
        await FormCards.OfferAfterAsync(() => XamlRoot, "client.crbcheck", new(id), ClientName.Text);
        return true;
    }

    /// <summary>
    /// Confirms, then sends the command text as given. Only "register", which covers both Register
    /// and Register Again, goes on to offer the channel forms.
    /// </summary>
    private async Task<bool> Ussd(string command, string heading, string message)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, heading, message))
        {
            return false;
        }
        await ClientServices.UssdCommandAsync(App.Api, id, command);
        if (command == "register")
        {
            await FormCards.OfferAfterAsync(() => XamlRoot, "client.channels", new(id), ClientName.Text);
        }
        return true;
    }

    /// <summary>
    /// Shows the registered number read-only and an editable daily limit prefilled from the last
    /// loaded USSD state, then saves only the limit.
    /// </summary>
    private async Task<bool> EditUssd()
    {
        var msisdn = new TextBox { Header = "Mobile No.", Text = Display.Phone(ussd.Msisdn), IsReadOnly = true };
        var limit = new AmountBox { Header = "Daily Withdrawal Limit (UGX)", Amount = ussd.DailyLimit };
        AutomationProperties.SetAutomationId(limit, "UssdLimit");
        if (!await Dialogs.FormAsync(XamlRoot, "Edit USSD Banking", [msisdn, limit]))
        {
            return false;
        }
        // A blank box gives a null Amount and a negative one fails the range, so both end with
        // "Not Saved" and false. Zero is accepted.
        if (limit.Amount is not { } amount || amount < 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Enter a whole amount of UGX, 0 or more.");
            return false;
        }
        await ClientServices.UpdateUssdLimitAsync(App.Api, id, amount);
        // N0 formats the amount with group separators and no decimals in the current culture, so
        // 50000 shows as 50,000 under en-US.
        await Dialogs.DoneAsync(XamlRoot, "Daily Withdrawal Limit Updated", $"The USSD daily withdrawal limit is now UGX {amount:N0}.");
        return true;
    }

    /// <summary>
    /// Runs one Landedex Mobile command after confirmation. Only "link" goes on to offer the
    /// channel forms.
    /// </summary>
    private async Task<bool> Mobile(string command, string heading, string message)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, heading, message))
        {
            return false;
        }
        await ClientServices.MobileAppCommandAsync(App.Api, id, command);
        // Both Link and Link Again send "link", so both offer the forms; "invite" and "unlink" do
        // not.
        if (command == "link")
        {
            await FormCards.OfferAfterAsync(() => XamlRoot, "client.channels", new(id), ClientName.Text);
        }
        return true;
    }

    /// <summary>
    /// WinRT pickers in a desktop app need the owning window handle before they open; each picker
    /// here is initialized with the handle of App.Window.
    /// </summary>
    private nint WindowHandle => WindowNative.GetWindowHandle(App.Window);

    /// <summary>
    /// Picks any file, asks for a name prefilled with the file name minus its extension, and
    /// uploads the whole file read into memory. Cancelling either step returns false with nothing
    /// sent.
    /// </summary>
    private async Task<bool> AddDocument()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowHandle);
        picker.FileTypeFilter.Add("*"); // FileOpenPicker refuses an empty filter
        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return false;
        }
        var name = await Dialogs.AskTextAsync(XamlRoot, "Add Document", "Document Name",
            System.IO.Path.GetFileNameWithoutExtension(file.Name), true);
        if (name is null)
        {
            return false;
        }
        await ClientOps.UploadDocumentAsync(App.Api, id, name, "",
            await System.IO.File.ReadAllBytesAsync(file.Path), file.Name);
        return true;
    }

    private async Task<bool> DownloadDocument(RecordCard card)
    {
        // A card without a "File" field yields a default entry whose Value is null, so the title
        // is used as the file name instead.
        var original = card.Fields.FirstOrDefault(f => f.Key == "File").Value ?? card.Title;
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(original),
        };
        InitializeWithWindow.Initialize(picker, WindowHandle);
        var ext = System.IO.Path.GetExtension(original);
        // For "report.pdf" the picker suggests "report" and offers ".pdf". A name with no
        // extension gets ".bin", because a file type choice needs an extension.
        picker.FileTypeChoices.Add("Document", [ext.Length > 0 ? ext : ".bin"]);
        var file = await picker.PickSaveFileAsync();
        if (file is null)
        {
            return false;
        }
        // The download starts only after a save location is chosen, so cancelling the picker costs
        // no request.
        var bytes = await ClientOps.DownloadDocumentAsync(App.Api, id, card.Id);
        await System.IO.File.WriteAllBytesAsync(file.Path, bytes);
        // Reports false even after saving, as the cancel paths do: the download changes nothing on
        // the server or the list.
        return false;
    }

    private async Task<bool> DeleteDocument(RecordCard card)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Document", $"Delete the document {card.Title}?"))
        {
            return false;
        }
        await ClientOps.DeleteDocumentAsync(App.Api, id, card.Id);
        return true;
    }

    private async Task<bool> AddNote()
    {
        // An empty prefill gives a blank note box. A null answer means the dialog was cancelled.
        var note = await Dialogs.AskTextAsync(XamlRoot, "Add Note", "Note", "", true);
        if (note is null)
        {
            return false;
        }
        await ClientOps.AddNoteAsync(App.Api, id, note);
        return true;
    }

    private async Task<bool> EditNote(RecordCard card)
    {
        // The card's title is the note text; the entry form holds just the one field.
        var note = await Dialogs.AskTextAsync(XamlRoot, "Edit Note", "Note", card.Title, true);
        if (note is null)
        {
            return false;
        }
        // The note is sent against the card's id, so the server updates that note rather than
        // adding one.
        await ClientOps.EditNoteAsync(App.Api, id, card.Id, note);
        return true;
    }

    private async Task<bool> DeleteNote(RecordCard card)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Note", "Delete this note?"))
        {
            return false;
        }
        await ClientOps.DeleteNoteAsync(App.Api, id, card.Id);
        return true;
    }

    private async Task<bool> AddIdentity()
    {
        // The identity types are fetched for this client on every Add, before the dialog opens.
        var types = await ClientOps.IdentityTypesAsync(App.Api, id);
        var added = await Dialogs.AskChoiceAndTextAsync(XamlRoot, "Add Identity", types, "Document Type", "ID Number");
        if (added is null)
        {
            return false;
        }
        // The dialog returns a nullable pair; after the null check its Selection and Text are both
        // read from Value.
        await ClientOps.AddIdentityAsync(App.Api, id, added.Value.Selection, added.Value.Text);
        return true;
    }

    private async Task<bool> DeleteIdentity(RecordCard card)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Identity", $"Delete the identity {card.Title}?"))
        {
            return false;
        }
        await ClientOps.DeleteIdentityAsync(App.Api, id, card.Id);
        return true;
    }

    /// <summary>
    /// Rebuilt on every header load from the fresh client data. Clearing first keeps old buttons
    /// from staying after a status change.
    /// </summary>
    private void ShowActions(ClientDetails c)
    {
        Actions.Children.Clear();
        if (Can("UPDATE_CLIENT"))
        {
            var edit = new Button { Content = "Edit" };
            AutomationProperties.SetAutomationId(edit, "ActionEdit");
            edit.Click += (_, _) => Frame.Navigate(typeof(EditClientPage), id);
            Actions.Children.Add(edit);
        }
        clientActive = c.Status == "Active";
        AddMoreMenu();
        // Assign or unassign a field officer.
        AddStaffAction(c);
        // An Active client gets Close; a Pending client gets Activate, Withdraw and Reject; any
        // other status gets neither set. Edit, the More menu and the staff button do not depend on
        // status.
        if (c.Status == "Active" && Can("CLOSE_CLIENT"))
        {
            AddAction("Close", "close", c.DisplayName, "Closure Reason", "Closure Date");
        }
        if (c.Status != "Pending")
        {
            return;
        }
        // Activate passes no reason label, so it fetches no reasons and keeps the normal button
        // colours.
        AddAction("Activate", "activate", c.DisplayName, null, "Activation Date");
        AddAction("Withdraw", "withdraw", c.DisplayName, "Withdrawal Reason", "Withdrawal Date");
        AddAction("Reject", "reject", c.DisplayName, "Rejection Reason", "Rejection Date");
    }

    // The More dropdown beside the client's action buttons.
    private void AddMoreMenu()
    {
        // Collects the entries the user may use. Entry wraps each action so API, HTTP and
        // cancellation failures are shown in the Problem bar instead of escaping the async click
        // handler.
        var menu = new List<ActionPanel.Entry>();
        void Entry(string label, Func<Task> action, bool danger = false)
        {
            menu.Add(new ActionPanel.Entry(label, async () =>
            {
                try { await action(); }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    Show(ex);
                }
            }));
        }
        if (Can("CREATE_CLIENTIMAGE"))
        {
            Entry("Upload Photo", UploadPhoto);
            Entry("Capture Image", CaptureImage);
            Entry("Upload Signature", UploadSignature);
        }
        if (Can("DELETE_CLIENTIMAGE"))
        {
            Entry("Delete Photo", DeletePhoto, danger: true);
        }
        // clientActive gates the entries that open accounts or applications, so these appear only
        // for an Active client.
        if (clientActive && Can("CREATE_SAVINGSACCOUNT"))
        {
            Entry("Open Savings Account", OpenSavings);
        }
        if (clientActive && Can("CREATE_SAVINGSACCOUNT"))
        {
            Entry("Open Joint Account", () =>
            {
                Frame.Navigate(typeof(OpenJointAccountPage), new JointHolderRef(id, ClientName.Text));
                return Task.CompletedTask;
            });
        }
        if (clientActive && Can("CREATE_LOAN"))
        {
            Entry("Apply for Loan", ApplyForLoan);
        }
        if (clientActive && Can("CREATE_SHAREACCOUNT"))
        {
            Entry("Apply for Shares", () =>
            {
                Frame.Navigate(typeof(ShareApplicationPage), id);
                return Task.CompletedTask;
            });
        }
        if (clientActive && Can("CREATE_FIXEDDEPOSITACCOUNT"))
        {
            Entry("Apply for Fixed Deposit", () =>
            {
                Frame.Navigate(typeof(DepositApplicationPage), new DepositRef(DepositKind.Fixed, id));
                return Task.CompletedTask;
            });
        }
        if (clientActive && Can("CREATE_RECURRINGDEPOSITACCOUNT"))
        {
            Entry("Apply for Recurring Deposit", () =>
            {
                Frame.Navigate(typeof(DepositApplicationPage), new DepositRef(DepositKind.Recurring, id));
                return Task.CompletedTask;
            });
        }
        // Forms filled against this client.
        if (FormCards.CanOpen)
        {
            Entry("Forms", () =>
            {
                Frame.Navigate(typeof(RecordFormsPage), new RecordFormsRef(
                    ClientName.Text, "client", new(id)));
                return Task.CompletedTask;
            });
        }
        // Either reading or creating collateral is enough to show the entry.
        if (Can("READ_CLIENT_COLLATERAL_PRODUCT") || Can("CREATE_CLIENT_COLLATERAL_PRODUCT"))
        {
            Entry("Collateral", () =>
            {
                Frame.Navigate(typeof(ClientCollateralPage), new CollateralRef(id, ClientName.Text));
                return Task.CompletedTask;
            });
        }
        if (clientActive && Can("CREATE_STANDINGINSTRUCTION"))
        {
            Entry("Create Standing Instructions", () =>
            {
                Frame.Navigate(typeof(StandingInstructionPage),
                    new InstructionRef(Id: null, ClientName: ClientName.Text, ClientId: id));
                return Task.CompletedTask;
            });
        }
        if (Can("READ_STANDINGINSTRUCTION"))
        {
            Entry("View Standing Instructions", () =>
            {
                Frame.Navigate(typeof(StandingInstructionsPage),
                    new InstructionRef(Id: null, ClientName: ClientName.Text, ClientId: id));
                return Task.CompletedTask;
            });
        }
        if (Can("CREATE_SACCOAML"))
        {
            Entry("Report Suspicious Activity", async () =>
            {
                await AmlPage.ReportAsync(XamlRoot, id, ClientName.Text);
            });
        }
        // With no permitted entries the More dropdown is left out completely.
        if (menu.Count == 0)
        {
            return;
        }
        Actions.Children.Add(ActionPanel.Create("Customer Actions", menu, RecordActions.Customer, RecordActions.CustomerGroups,
            "Customer", "MoreActions"));
    }

    /// <summary>
    /// Edits the address line and a location picked through cascading boxes, one per administrative
    /// level. Each box stays disabled until the level above it has a choice.
    /// </summary>
    private async Task<bool> EditAddress()
    {
        var line = new TextBox { Header = "Address Line", Text = await ClientOps.AddressLineAsync(App.Api, id) };
        AutomationProperties.SetAutomationId(line, "AddressLine");
        var levels = await CreateClientApi.AdministrativeLevelsAsync(App.Api);
        var boxes = levels.Select(l => new ComboBox { Header = l.Label, DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = false }).ToList();
        // The index is copied into its own variable because a C# for-loop variable is shared
        // across iterations. Without the copy every handler would see the final count.
        for (var i = 0; i < boxes.Count; i++)
        {
            var index = i;
            boxes[i].SelectionChanged += async (_, _) =>
            {
                // Changing a level clears and disables every deeper box. With three levels, a new
                // choice at level 0 empties levels 1 and 2, then loads level 1's units for the
                // chosen parent.
                for (var j = index + 1; j < boxes.Count; j++)
                {
                    boxes[j].ItemsSource = null;
                    boxes[j].IsEnabled = false;
                }
                if (index + 1 < boxes.Count && boxes[index].SelectedItem is Option selected)
                {
                    try
                    {
                        boxes[index + 1].ItemsSource = await CreateClientApi.AdministrativeUnitsAsync(App.Api, selected.Id, 0);
                        boxes[index + 1].IsEnabled = true;
                    }
                    catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                    {
                        Show(ex);
                    }
                }
            };
        }
        // With no levels the form holds only the address line, and the location sent is null.
        if (boxes.Count > 0)
        {
            // The first level's units are loaded before the dialog opens, so the user can start
            // choosing right away.
            boxes[0].ItemsSource = await CreateClientApi.AdministrativeUnitsAsync(App.Api, null, levels[0].Level);
            boxes[0].IsEnabled = true;
        }
        if (!await Dialogs.FormAsync(XamlRoot, $"Edit Address: {ClientName.Text}", [line, .. boxes]))
        {
            return false;
        }
        // A blank or whitespace-only line is rejected after the dialog has closed, so nothing is
        // saved. The accepted line is sent as typed, untrimmed.
        if (line.Text.Trim().Length == 0)
        {
            await Dialogs.DoneAsync(XamlRoot, "Not Saved", "Address Line is required.");
            return false;
        }
        // The deepest level with a choice, not the last one.
        var location = boxes.Select(b => b.SelectedItem as Option).LastOrDefault(o => o is not null)?.Id;
        // Choosing levels 0 and 1 but not 2 sends level 1's id; choosing none sends null.
        await ClientOps.UpdateAddressAsync(App.Api, id, line.Text, location);
        await Dialogs.DoneAsync(XamlRoot, "Address Updated", $"The address of {ClientName.Text} was saved.");
        return true;
    }

    /// <summary>
    /// Loads this client's charge templates. Picking one prefills the amount and shows the due date
    /// only when that template requires it.
    /// </summary>
    private async Task<bool> AddCharge()
    {
        var options = await ClientCharges.ChargeOptionsAsync(App.Api, id);
        var charge = new ComboBox { Header = "Charge", ItemsSource = options, DisplayMemberPath = "Name",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var amount = new AmountBox { Header = "Amount (UGX)" };
        var due = new CalendarDatePicker { Header = "Due Date", Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        charge.SelectionChanged += (_, _) =>
        {
            if (charge.SelectedItem is not ChargeOption option)
            {
                return;
            }
            // The template's amount is only a suggestion.
            amount.Amount = (long)option.Amount;
            // Only a template that requires a due date shows the date picker; the date is also
            // sent only in that case.
            due.Visibility = option.DueDateRequired ? Visibility.Visible : Visibility.Collapsed;
        };
        // Confirm stays disabled until a charge is chosen and the amount is above zero.
        if (!await Form("Add Charge", [charge, amount, due],
                () => charge.SelectedItem is not null && amount.Amount > 0))
        {
            return false;
        }
        // Confirm could only be pressed with a charge selected and a positive amount, which these
        // casts and the Value read depend on.
        var picked = (ChargeOption)charge.SelectedItem;
        await ClientCharges.AddChargeAsync(App.Api, id, picked.Id, amount.Amount!.Value,
            picked.DueDateRequired ? due.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
        return true;
    }

    private async Task<bool> PayCharge(RecordCard card)
    {
        // The prefill comes from the card's displayed outstanding text; a card without that field
        // is parsed as an empty string.
        var outstanding = ClientCharges.ParseAmount(
            card.Fields.FirstOrDefault(f => f.Key == "Outstanding (UGX)").Value ?? "");
        var amount = new AmountBox { Header = "Amount (UGX)", Amount = outstanding };
        var date = new CalendarDatePicker { Header = "Transaction Date", Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var types = await ClientCharges.PaymentTypesAsync(App.Api);
        // The first payment type is preselected. With none available nothing is selected, and a
        // null type id is sent.
        var type = new ComboBox { Header = "Payment Type", ItemsSource = types, DisplayMemberPath = "Name",
            SelectedIndex = types.Count > 0 ? 0 : -1, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Confirm needs a positive amount and a transaction date.
        if (!await Form($"Pay {card.Title}", [amount, date, type],
                () => amount.Amount > 0 && date.Date is not null))
        {
            return false;
        }
        await ClientCharges.PayChargeAsync(App.Api, id, card.Id, amount.Amount!.Value,
            date.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (type.SelectedItem as Option)?.Id);
        return true;
    }

    private async Task<bool> WaiveCharge(RecordCard card)
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Waive Charge", $"Waive the {card.Title} charge?"))
        {
            return false;
        }
        await ClientCharges.WaiveChargeAsync(App.Api, id, card.Id);
        return true;
    }

    // A dialog whose Confirm is enabled only while its fields are complete.
    // Answers whether it was confirmed.
    private async Task<bool> Form(string heading, FrameworkElement[] fields, Func<bool> complete)
    {
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        foreach (var field in fields)
        {
            panel.Children.Add(field);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = heading,
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Runs the caller's rule and enables or disables Confirm to match.
        void Changed() => dialog.IsPrimaryButtonEnabled = complete();

        foreach (var field in fields)
        {
            if (field is TextBox box)
            {
                box.TextChanged += (_, _) => Changed();
            }
            else if (field is ComboBox combo)
            {
                combo.SelectionChanged += (_, _) => Changed();
            }
            else if (field is CalendarDatePicker picker)
            {
                picker.DateChanged += (_, _) => Changed();
            }
        }
        // Evaluated once up front, so Confirm starts out matching the prefilled values: a Pay form
        // with a positive outstanding amount and today's date opens enabled.
        Changed();
        return await Dialogs.ShowConfirmedAsync(dialog);
    }

    // A product and the date the application was submitted.
    private async Task OpenSavings()
    {
        // Loads the products open to this client. On Confirm it opens the account and navigates to
        // the returned account's page; cancelling does nothing.
        var products = await SavingsOps.SavingsProductsAsync(App.Api, id);
        var product = new ComboBox { Header = "Product", ItemsSource = products,
            DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
        var date = new CalendarDatePicker { Header = "Submitted On", Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        panel.Children.Add(product);
        panel.Children.Add(date);
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Open Savings Account",
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Confirm unlocks only after a product is picked; the date keeps its default of today,
        // also when it is cleared.
        product.SelectionChanged += (_, _) =>
        {
            dialog.IsPrimaryButtonEnabled = product.SelectedItem is not null;
        };
        if (!await Dialogs.ShowConfirmedAsync(dialog))
        {
            return;
        }
        // Confirm was only enabled after a product was chosen, which the cast relies on; a cleared
        // date falls back to now.
        var account = await SavingsOps.OpenSavingsAsync(App.Api, id,
            ((Option)product.SelectedItem).Id, (date.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Frame.Navigate(typeof(SavingsAccountPage), account);
    }

    // A product, the amount, and the dates the application was submitted and the
    // disbursement expected.
    private async Task ApplyForLoan()
    {
        // Loads this client's loan products. On Confirm it submits the application and navigates
        // to the returned loan account.
        var products = await LoansApi.LoanProductsAsync(App.Api, id);
        var product = new ComboBox { Header = "Product", ItemsSource = products,
            DisplayMemberPath = "Name", HorizontalAlignment = HorizontalAlignment.Stretch };
        var principal = new AmountBox { Header = "Principal (UGX)" };
        var submitted = new CalendarDatePicker { Header = "Submitted On", Date = DateTimeOffset.Now,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var disburse = new CalendarDatePicker { Header = "Expected Disbursement On",
            Date = DateTimeOffset.Now, HorizontalAlignment = HorizontalAlignment.Stretch };
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        foreach (FrameworkElement field in new FrameworkElement[] { product, principal, submitted, disburse })
        {
            panel.Children.Add(field);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Apply for Loan",
            Content = panel,
            PrimaryButtonText = "Confirm",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Picking a product fills the amount with that product's suggested default;
        // it can still be changed before confirming.
        product.SelectionChanged += async (_, _) =>
        {
            if (product.SelectedItem is Option chosen)
            {
                try
                {
                    principal.Amount = await LoansApi.DefaultPrincipalAsync(App.Api, id, chosen.Id);
                }
                catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
                {
                    Show(ex);
                }
            }
        };
        // Confirm needs a product and a principal above zero; a null Amount fails the comparison.
        void Changed() => dialog.IsPrimaryButtonEnabled =
            product.SelectedItem is not null && principal.Amount > 0;
        product.SelectionChanged += (_, _) => Changed();
        principal.TextChanged += (_, _) => Changed();
        if (!await Dialogs.ShowConfirmedAsync(dialog))
        {
            return;
        }
        // Both dates start at today, and a cleared one goes as today.
        var account = await LoansApi.ApplyForLoanAsync(App.Api, id,
            ((Option)product.SelectedItem).Id, principal.Amount!.Value,
            (submitted.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            (disburse.Date ?? DateTimeOffset.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Frame.Navigate(typeof(LoanAccountPage), account);
    }

    /// <summary>
    /// Replaces the header picture with the server's current photo; with no photo the picture is
    /// cleared, so it can be called again after uploads and deletes.
    /// </summary>
    private async Task ShowPhoto()
    {
        // Thumbnail mode: the endpoint scales the image down, so the bytes are small.
        var bytes = await ClientOps.PhotoAsync(App.Api, id, 150);
        if (bytes is null)
        {
            Photo.ProfilePicture = null;
            return;
        }
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        // The stream is disposed when the method returns, after SetSourceAsync has finished
        // reading it.
        using var stream = new System.IO.MemoryStream(bytes);
        await image.SetSourceAsync(stream.AsRandomAccessStream());
        Photo.ProfilePicture = image;
    }

    /// <summary>
    /// Limits the picker to JPEG and PNG files; returns null when the user cancels.
    /// </summary>
    private async Task<Windows.Storage.StorageFile?> PickImage()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowHandle);
        foreach (var extension in new[] { ".jpg", ".jpeg", ".png" })
        {
            picker.FileTypeFilter.Add(extension);
        }
        return await picker.PickSingleFileAsync();
    }

    private async Task UploadPhoto()
    {
        // Shared with signature upload; a cancelled pick ends here with nothing sent.
        var file = await PickImage();
        if (file is null)
        {
            return;
        }
        await ClientOps.UploadPhotoAsync(App.Api, id,
            await System.IO.File.ReadAllBytesAsync(file.Path), file.Name);
        // Reloads the header photo so the upload shows at once.
        await ShowPhoto();
    }

    // A captured frame, uploaded as the client's picture.
    private async Task CaptureImage()
    {
        // A null result means nothing was captured, and nothing is uploaded.
        var bytes = await CameraCapture.CaptureAsync(XamlRoot);
        if (bytes is null)
        {
            return;
        }
        // The captured bytes have no file, so they are sent under a fixed file name.
        await ClientOps.UploadPhotoAsync(App.Api, id, bytes, "capture.jpg");
        await ShowPhoto();
    }

    private async Task UploadSignature()
    {
        var file = await PickImage();
        if (file is null)
        {
            return;
        }
        // The signature does not appear on this page, so a dialog confirms the save instead of a
        // refresh.
        await ClientOps.UploadSignatureAsync(App.Api, id,
            await System.IO.File.ReadAllBytesAsync(file.Path), file.Name);
        await Dialogs.DoneAsync(XamlRoot, "Signature Uploaded",
            "The signature has been saved.");
    }

    private async Task DeletePhoto()
    {
        if (!await Dialogs.ConfirmAsync(XamlRoot, "Delete Photo", "Delete this customer's photo?"))
        {
            return;
        }
        await ClientOps.DeletePhotoAsync(App.Api, id);
        // Reloading after the delete clears the picture when the server no longer returns a photo.
        await ShowPhoto();
    }

    // Assigns a field officer to an unassigned client, or unassigns the current one.
    private void AddStaffAction(ClientDetails c)
    {
        // Assign or unassign is decided from the client data of this header load. LoadHeader
        // rebuilds the button after a change, so the next click sees the new state.
        var assign = c.StaffId is null;
        if (!Can(assign ? "ASSIGNSTAFF_CLIENT" : "UNASSIGNSTAFF_CLIENT"))
        {
            return;
        }
        var button = new Button { Content = assign ? "Assign Staff" : "Unassign Staff" };
        AutomationProperties.SetAutomationId(button, "ActionStaff");
        button.Click += async (_, _) =>
        {
            try
            {
                if (assign)
                {
                    var staff = await Dialogs.AskChoiceAsync(XamlRoot, $"Assign Staff to {c.DisplayName}",
                        await ClientOps.StaffOptionsAsync(App.Api, id), "Field Officer");
                    if (staff is null)
                    {
                        return;
                    }
                    await ClientOps.AssignStaffAsync(App.Api, id, staff.Value);
                }
                else
                {
                    if (!await Dialogs.ConfirmAsync(XamlRoot, "Unassign Staff",
                        $"Remove {c.FieldOfficer} as field officer of {c.DisplayName}?"))
                    {
                        return;
                    }
                    // This branch runs only when StaffId was not null, so reading Value here
                    // holds.
                    await ClientOps.UnassignStaffAsync(App.Api, id, c.StaffId!.Value);
                }
                await LoadHeader();
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                Show(ex);
            }
        };
        Actions.Children.Add(button);
    }

    /// <summary>
    /// Adds a status button that asks for a date, and a reason when reasonLabel is given, then
    /// sends the command and reloads the header.
    /// </summary>
    private void AddAction(string label, string command, string name, string? reasonLabel, string dateLabel)
    {
        var button = new Button { Content = label };
        if (reasonLabel is not null)
        {
            // Withdraw, reject and close are shown as the dangerous ones.
            var danger = new SolidColorBrush(Color.FromArgb(255, 180, 35, 24));
            button.Foreground = danger;
            button.BorderBrush = danger;
        }
        // The automation id follows the label, such as "ActionClose" or "ActionReject".
        AutomationProperties.SetAutomationId(button, "Action" + label);
        button.Click += async (_, _) =>
        {
            try
            {
                // Reasons are fetched for the command on every click, and only when the action
                // asks for one.
                var reasons = reasonLabel is null ? null : await ClientOps.ReasonsAsync(App.Api, command);
                var confirmed = await Dialogs.AskDateAsync(XamlRoot, $"{label} {name}", dateLabel, reasons, reasonLabel ?? "");
                if (confirmed is null)
                {
                    return;
                }
                // The chosen date and optional reason id go with the command; the header reload
                // then shows the new status and buttons.
                await ClientOps.CommandAsync(App.Api, id, command, confirmed.Value.Date, confirmed.Value.OptionId);
                await LoadHeader();
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                Show(ex);
            }
        };
        Actions.Children.Add(button);
    }

    // One pill per shown tab.
    private void BuildTabs()
    {
        // Cleared so a rebuild does not duplicate pills. Each pill's Tag carries its panel name
        // for ShowTab.
        Tabs.Children.Clear();
        foreach (var (header, panel) in TabList)
        {
            if (hiddenTabs.Contains(panel))
            {
                continue;
            }
            var button = new ToggleButton
            {
                Content = header,
                Tag = panel,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["TabPillStyle"],
            };
            // Each pill captures its own panel name from the foreach variable, which is fresh on
            // each iteration.
            button.Click += async (_, _) => await ShowTab(panel);
            Tabs.Children.Add(button);
        }
        // The first shown tab, not General: hiding a tab moves every later one along.
        ShowTab(TabList.First(t => !hiddenTabs.Contains(t.Panel)).Panel);
    }

    /// <summary>
    /// Checks only the pill whose Tag matches, shows only the panel with that Name, and triggers
    /// the matching list's load. The Data Tables panel is built on first view and loaded after
    /// that.
    /// </summary>
    private async Task ShowTab(string name)
    {
        foreach (var tab in Tabs.Children.OfType<ToggleButton>())
        {
            tab.IsChecked = (string)tab.Tag == name;
        }
        foreach (var panel in Panels.Children.OfType<FrameworkElement>())
        {
            panel.Visibility = panel.Name == name ? Visibility.Visible : Visibility.Collapsed;
        }
        var list = Panels.Children.OfType<RecordList>().FirstOrDefault(l => l.Name == name);
        if (list is not null)
        {
            await list.EnsureLoadedAsync();
        }
        if (name == "More")
        {
            // Built on first view.
            if (More.Content is not DatatablesPanel)
            {
                // The panel is created once and kept as the content, so returning to this tab
                // reuses it.
                More.Content = new DatatablesPanel("m_client", id);
            }
            await ((DatatablesPanel)More.Content).EnsureLoadedAsync();
        }
    }

    /// <summary>
    /// Server errors show their own message; HTTP failures and cancellations, such as timeouts, get
    /// the generic connection message.
    /// </summary>
    private void Show(Exception ex)
    {
        Problem.Message = ex is ApiException
            ? ex.Message
            : "Landedex could not be reached. Check your connection and try again.";
        Problem.IsOpen = true;
    }

    /// <summary>
    /// Skips null and empty values, so a client without an email shows no Email row at all.
    /// </summary>
    private void Add(string label, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        var pair = new StackPanel();
        pair.Children.Add(new TextBlock { Text = label, Opacity = 0.8, FontSize = 12 });
        pair.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold });
        Details.Children.Add(pair);
    }
}
