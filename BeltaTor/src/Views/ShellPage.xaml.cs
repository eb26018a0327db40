using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Landedex.Core;

namespace BeltaTor.Views;

/// <summary>
/// The signed-in app: a NavigationView sidebar whose top-level pages open
/// with the section tabs of each page drawn beneath it.
/// </summary>
public sealed partial class ShellPage : Page
{
    public sealed record PageEntry(string Title, string Module, string Tag, string? Tab);

    public static ShellPage Current { get; private set; } = null!;

    public ShellPage()
    {
        this.InitializeComponent();
        // Current is replaced by each newly built shell, so after a sign-out and sign-in it refers
        // to the newest instance.
        Current = this;
        // With no session the pane title falls back to "Menu", and the Services item is hidden
        // because the null comparison is not true.
        Nav.PaneTitle = App.Api.Session?.OfficeName ?? "Menu";
        // Setting the selection here raises OnSelect, which loads the dashboard into the frame, so
        // the shell never opens empty.
        Nav.SelectedItem = DashboardItem;
        ServicesItem.Visibility = App.Api.Session?.Can("READ_SUBSCRIPTION") == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Selects top-level item by tag, opening its landing page.</summary>
    public void Go(string tag)
    {
        var item = Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>()
            .FirstOrDefault(i => (string?)i.Tag == tag);
        if (item == null)
            return;
        // SignOut is let through even when already selected, so Go("SignOut") always reaches the
        // assignment. Re-selecting the same item raises no SelectionChanged, though.
        if (Nav.SelectedItem == item && tag != "SignOut")
            return;
        Nav.SelectedItem = item;
    }

    /// <summary>
    /// Opens an account in its real page. Loan and share accounts have
    /// dedicated pages; deposits share the deposit account page,
    /// parameterised by kind; everything else opens as a savings account.
    /// </summary>
    public static void OpenAccount(Frame frame, string kind, long id)
    {
        // An id of 0 means there is no record to open, so nothing is navigated and the current
        // page stays.
        if (id == 0)
            return;
        switch (kind)
        {
            case "Loan":
                frame.Navigate(typeof(LoanAccountPage), id);
                break;
            case "FixedDeposit":
                frame.Navigate(typeof(DepositAccountPage),
                    new DepositRef(DepositKind.Fixed, id));
                break;
            case "RecurringDeposit":
                frame.Navigate(typeof(DepositAccountPage),
                    new DepositRef(DepositKind.Recurring, id));
                break;
            case "Shares":
                frame.Navigate(typeof(RecordPage), new RecordRef("share", id));
                break;
            default:
                frame.Navigate(typeof(SavingsAccountPage), id);
                break;
        }
    }

    /// <summary>
    /// Opens an entity (from a report or task) in its own page: client and group
    /// open the client/group pages; account kinds route to their account page.
    /// </summary>
    public static void OpenEntity(Frame frame, string entity, long id)
    {
        if (id == 0)
            return;
        // Matching is case-insensitive, so "Loan" and "loan" route alike. An entity that matches
        // no case is silently ignored and the frame stays where it is.
        switch (entity.ToLowerInvariant())
        {
            case "client":
            case "clientidentifier":
                frame.Navigate(typeof(ClientViewPage), id);
                break;
            case "group":
                frame.Navigate(typeof(RecordPage), new RecordRef("group", id));
                break;
            case "center":
            case "centre":
                frame.Navigate(typeof(RecordPage), new RecordRef("centre", id));
                break;
            case "loan":
                OpenAccount(frame, "Loan", id);
                break;
            case "share":
            case "shareaccount":
                OpenAccount(frame, "Shares", id);
                break;
            case "fixeddeposit":
            case "fixeddepositaccount":
                OpenAccount(frame, "FixedDeposit", id);
                break;
            case "recurringdeposit":
            case "recurringdepositaccount":
                OpenAccount(frame, "RecurringDeposit", id);
                break;
            case "saving": case "savingsaccount": case "savings":
                OpenAccount(frame, "Savings", id);
                break;
        }
    }

    /// <summary>Opens a client in the Clients module.</summary>
    public void OpenClient(long clientId)
    {
        // First throws if no "Clients" item exists, so this relies on the menu markup keeping that
        // tag.
        var item = Nav.MenuItems.OfType<NavigationViewItem>()
            .First(i => (string?)i.Tag == "Clients");
        if (Nav.SelectedItem != item)
            Nav.SelectedItem = item;
        ModuleFrame.Navigate(typeof(ClientViewPage), clientId);
    }

    /// <summary>Global transaction search: open the record in its own page.</summary>
    public void OpenRecord(string kind, long id)
    {
        // Picks the sidebar module that should look selected for the record. Any kind that is not
        // client, loan or a savings or deposit kind falls to "Shares and Groups", which covers
        // groups, centres and shares.
        var module = kind == "client" ? "Clients"
            : kind == "loan" ? "Loans"
            : kind is "savingsaccount" or "fixeddeposit" or "recurringdeposit" ? "Savings"
            : "Shares and Groups";
        var item = Nav.MenuItems.OfType<NavigationViewItem>()
            .FirstOrDefault(i => (string?)i.Tag == module);
        // Changing the selection raises OnSelect, which navigates the frame to the module landing
        // first. OpenEntity then navigates over it, so this order is what leaves the record page
        // on top.
        if (item != null && Nav.SelectedItem != item)
            Nav.SelectedItem = item;
        // The kind goes to OpenEntity as given, and OpenEntity lower-cases it. A kind that
        // OpenEntity does not know still selects "Shares and Groups" but then opens nothing past
        // the landing.
        OpenEntity(ModuleFrame, kind, id);
    }

    /// <summary>
    /// The global search across a module's pages. A search must never destroy
    /// the screen the user was on, so it always opens in a page of its own,
    /// and is navigated directly rather than selected in the nav — selecting it
    /// would both replace the foreground frame and leave the nav pointing one
    /// page off the one open.
    /// </summary>
    public void ShowSearch(string text)
    {
        // Clearing the selection means that picking any sidebar item afterwards, even the one last
        // used, registers as a change and navigates.
        Nav.SelectedItem = null;
        ModuleFrame.Navigate(typeof(GlobalSearchPage), text);
    }

    /// <summary>
    /// Every page the sidebar offers — top-level entries and their section
    /// tabs — flattened to the searchable catalogue behind global search.
    /// Built from the menu the office is actually shown, so permission and
    /// feature flags hide the same pages here as in the sidebar. A page's own
    /// nested tabs ride along with it.
    /// </summary>
    public IReadOnlyList<PageEntry> Pages()
    {
        var pages = new List<PageEntry>();
        foreach (var item in Nav.MenuItems.Concat(Nav.FooterMenuItems)
                                  .OfType<NavigationViewItem>())
        {
            // Collapsed items such as Services without READ_SUBSCRIPTION are left out, so search
            // offers only what the sidebar shows.
            if (item.Visibility != Visibility.Visible)
                continue;
            if (item.Tag is not string tag || tag == "SignOut")
                continue;
            var title = item.Content as string ?? tag;
            pages.Add(new PageEntry(title, title, tag, null));
            // A tab whose title equals its module's title is skipped so the catalogue never holds
            // two identical entries. For example, a module titled "Savings" with a "Savings" tab
            // would add only the top-level entry.
            foreach (var tab in ModuleTabs(tag) ?? Array.Empty<ModuleTab>())
                if (tab.Title != title)
                    pages.Add(new PageEntry(tab.Title, title, tag, tab.Title));
        }
        return pages;
    }

    /// <summary>
    /// Opens a page from the catalogue — selecting its top-level entry, and on
    /// to its tab, the same as picking it in the sidebar.
    /// </summary>
    public void OpenPage(PageEntry page)
    {
        // First throws for a tag not in the menu. Entries from Pages() always carry a menu tag.
        var item = Nav.MenuItems.Concat(Nav.FooterMenuItems).OfType<NavigationViewItem>()
            .First(i => (string?)i.Tag == page.Tag);
        // Must be set before the selection changes below, because OnSelect reads pendingTab
        // synchronously while handling the new selection.
        pendingTab = page.Tab;
        // When the item is already selected, setting SelectedItem again raises no
        // SelectionChanged, so OnSelect would never run and the tab would never open.
        if (Nav.SelectedItem == item)
        {
            // Already on this page's module, so there is no landing to select
            // its tab through — show it directly instead.
            var tabs = ModuleTabs(page.Tag);
            if (tabs != null)
            {
                ModuleFrame.Navigate(typeof(TabsPage), new TabsRef(tabs, page.Tab));
                pendingTab = null;
                return;
            }
        }
        // For a module without tabs the landing is already open, so the pending tab is cleared
        // here and a later selection does not pick it up.
        if (Nav.SelectedItem == item)
            pendingTab = null;        // No tabs — the page itself is the search.
        else
            Nav.SelectedItem = item;
    }

    /// <summary>
    /// pendingSearch and pendingTab carry a value into OnSelect, since a selection change cannot
    /// take a parameter. OnSelect clears each one once it is used.
    /// </summary>
    string? pendingSearch;
    string? pendingTab;
    public void SearchClients(string text)
    {
        var clients = Nav.MenuItems.OfType<NavigationViewItem>()
            .First(i => (string?)i.Tag == "Clients");
        // Already on Clients, selecting again raises no event, so the frame is navigated directly
        // with the search text.
        if (Nav.SelectedItem == clients)
            ModuleFrame.Navigate(typeof(ClientsPage), text);
        else
        {
            // Set before the selection so OnSelect's "Clients" branch hands the text to
            // ClientsPage.
            pendingSearch = text;
            Nav.SelectedItem = clients;
        }
    }

    private void OnSelect(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // A cleared selection, as in ShowSearch, gives a null tag. This matches no case, and the
        // default branch then does nothing.
        var tag = (args.SelectedItem as NavigationViewItem)?.Tag as string;
        if (tag == "SignOut")
        {
            // Ends the session before the sign-in screen replaces the shell.
            App.Api.SignOut();
            App.Window.ShowSignIn();
            return;
        }
        switch (tag)
        {
            case "Dashboard":
                ModuleFrame.Navigate(typeof(DashboardPage));
                break;
            case "Clients":
                ModuleFrame.Navigate(typeof(ClientsPage), pendingSearch);
                pendingSearch = null;
                break;
            case "Loans":
                ModuleFrame.Navigate(typeof(LoansPage));
                break;
            case "My Till":
                ModuleFrame.Navigate(typeof(MyTillPage));
                break;
            case "Collection Sheet":
                ModuleFrame.Navigate(typeof(CollectionSheetPage));
                break;
            case "Notifications":
                ModuleFrame.Navigate(typeof(NotificationsPage));
                break;
            case "Profile":
                ModuleFrame.Navigate(typeof(ProfilePage));
                break;
            case "Settings":
                ModuleFrame.Navigate(typeof(SettingsPage));
                break;
            case "Reports":
                ModuleFrame.Navigate(typeof(ReportsPage));
                break;
            default:
                // A top-level page opens its module landing in the Pages tabs
                // control; other modules wait for their landing definitions.
                if (tag is not null && ModuleTabs(tag) is { } tabs)
                {
                    // pendingTab selects the starting tab. When it is null the first tab in the
                    // list opens, which is the module's default list.
                    ModuleFrame.Navigate(typeof(TabsPage), new TabsRef(tabs, pendingTab));
                    pendingTab = null;
                }
                else if (tag is not null)
                    ModuleFrame.Navigate(typeof(NotAvailablePage), tag);
                break;
        }
    }

    /// <summary>
    /// Every variant a module offers, grouped into Pages tabs: the module's
    /// default list opens as the first tab, with its sibling variants beside it.
    /// </summary>
    public static IReadOnlyList<ModuleTab>? ModuleTabs(string tag) => tag switch
    {
        "Savings" => new List<ModuleTab>
        {
            new("Savings Accounts", typeof(SavingsPage)),
            new("Fixed Deposits", typeof(SearchPage), DepositsApi.FixedAccounts),
            new("Recurring Deposits", typeof(SearchPage), DepositsApi.RecurringAccounts),
            new("Fixed Deposit Transactions", typeof(SearchPage), DepositsApi.FixedTransactions),
            new("Recurring Deposit Transactions", typeof(SearchPage), DepositsApi.RecurringTransactions),
            new("Standing Instructions", typeof(CatalogPage), TransfersApi.StandingInstructions),
            new("Instruction History", typeof(CatalogPage), TransfersApi.StandingInstructionHistory)
        },
        "Shares and Groups" => new List<ModuleTab>(
            new[] { ReportSearch.Groups, ReportSearch.Centres,
                    ReportSearch.ShareAccounts, ReportSearch.ShareTransactions }
                .Select(s => new ModuleTab(s.Title, typeof(SearchPage), s))),
        "Services" => new List<ModuleTab>
        {
            new("Account", typeof(SubscriptionAccountPage)),
            new("Documents", typeof(SubscriptionDocumentsPage)),
            new("Service Wallet", typeof(WalletPage)),
            new("Billing", typeof(BillingPage)),
            new("Integrations", typeof(IntegrationsPage)),
            new("Insurance", typeof(InsurancePage)),
            new("Support", typeof(SupportPage)),
            new("Contact", typeof(ContactPage)),
            new("Announcements", typeof(AnnouncementsPage)),
            new("Brand & Communications", typeof(BrandingPage))
        },
        "Tasks" => new List<ModuleTab>(
            new[] { TasksApi.CheckerInbox, TasksApi.ClientApproval,
                    TasksApi.LoanApproval, TasksApi.LoanDisbursal, TasksApi.Reschedules }
                .Select(s => new ModuleTab(s.Title, typeof(TaskListPage), s))),
        "System" => new List<ModuleTab>(
            new[] { SystemForms.Users, SystemForms.Roles, SystemForms.MakerChecker,
                    SystemForms.AuditTrails, SystemForms.Codes, SystemForms.Configurations,
                    SystemForms.Jobs, SystemForms.Hooks, SurveysApi.Surveys,
                    SystemForms.SystemReports, SystemForms.AccountNumberPreferences }
                .Select(s => new ModuleTab(s.Title, typeof(CatalogPage), s))
                .Append(new ModuleTab("Data Tables", typeof(DataTablesPage))))
           .Concat(new[]
            {
                new ModuleTab("Role Permissions", typeof(TogglesPage), TogglesApi.RolePermissions),
                new ModuleTab("Maker Checker Setup", typeof(TogglesPage), TogglesApi.MakerChecker),
                new ModuleTab("External Events", typeof(TogglesPage), TogglesApi.ExternalEvents),
                new ModuleTab("External Services", typeof(ExternalServicesPage)),
                new ModuleTab("Templates", typeof(TemplatesPage)),
                new ModuleTab("Entity Mapping", typeof(EntityMappingPage))
            }).ToList(),
        "Organization" => new List<ModuleTab>(
            new[] { OrganizationForms.Offices, OrganizationForms.Employees,
                    OrganizationForms.PaymentTypes, OrganizationForms.Funds, OrganizationForms.Tellers,
                    OrganizationForms.ProvisioningCriteria, OrganizationForms.SmsCampaigns,
                    OrganizationForms.EmailCampaigns,
                    MoreForms.Holidays, MoreForms.AdhocQueries }
                .Select(s => new ModuleTab(s.Title, typeof(CatalogPage), s))
           .Concat(new[]
            {
                new ModuleTab("Working Days", typeof(ProductFormPage), new FormRef(MoreForms.WorkingDays)),
                new ModuleTab("Password Preferences", typeof(ProductFormPage), new FormRef(MoreForms.PasswordPreferences)),
                new ModuleTab("Currencies", typeof(CurrenciesPage)),
                new ModuleTab("Forms and Policies", typeof(FormsPage)),
                new ModuleTab("Loan Reassignment", typeof(LoanReassignmentPage)),
                new ModuleTab("Standing Instruction History", typeof(CatalogPage), TransfersApi.StandingInstructionHistory),
                new ModuleTab("SACCO Policy", typeof(ProductFormPage), new FormRef(SaccoForms.Policy)),
                new ModuleTab("SACCO Lending and Tax", typeof(SaccoRulesPage)),
                new ModuleTab("SACCO Year End", typeof(YearEndPage)),
                new ModuleTab("Prudential Dashboard", typeof(PrudentialPage)),
                new ModuleTab("AML Reporting", typeof(AmlPage)),
                new ModuleTab(SaccoForms.Officials.Title, typeof(CatalogPage), SaccoForms.Officials),
                new ModuleTab("Entity Data Table Checks", typeof(EntityChecksPage)),
                new ModuleTab("Mobile App Settings", typeof(ProductFormPage), new FormRef(SaccoForms.MobileApp)),
                new ModuleTab("Fund Mapping", typeof(FundMappingPage)),
                new ModuleTab("Bulk Import", typeof(BulkImportPage)),
                new ModuleTab("Investors", typeof(InvestorsPage))
            })),
        "Products" => new List<ModuleTab>(
            new[] { ProductCatalog.LoanProducts, ProductCatalog.SavingsProducts,
                    ProductCatalog.FixedDepositProducts, ProductCatalog.RecurringDepositProducts,
                    ProductCatalog.ShareProducts, ProductCatalog.Charges,
                    ProductCatalog.TaxComponents, ProductCatalog.TaxGroups,
                    ProductCatalog.FloatingRates, ProductCatalog.Collaterals,
                    ProductCatalog.DelinquencyBuckets, ProductCatalog.DelinquencyRanges }
                .Select(s => new ModuleTab(s.Title, typeof(CatalogPage), s))
           .Concat(new[]
            {
                new ModuleTab("Products Mix", typeof(ProductMixPage)),
                new ModuleTab("Dividends", typeof(DividendsPage))
            })),
        "Accounting" => new List<ModuleTab>
        {
            new("Journal Entries", typeof(SearchPage), ReportSearch.JournalEntries),
            new("Chart of Accounts", typeof(ChartOfAccountsPage)),
            new("Accounting Rules", typeof(AccountingRulesPage)),
            new("Closing Entries", typeof(ClosingEntriesPage)),
            new("Activity Mappings", typeof(ActivityMappingsPage)),
            new("Periodic Accruals", typeof(AccrualsPage)),
            new("Provisioning Entries", typeof(ProvisioningPage)),
            new("Opening Balances", typeof(OpeningBalancesPage))
        },
        _ => null
    };
}
