using System;
using System.Collections.Generic;
using Landedex.Core;

namespace BeltaTor.Views;

/// <summary>
/// The behaviour of a catalog which isn't fields, columns, or an endpoint.
///
/// <para>Every catalog lists, filters, sorts, pages, and deletes the same way -
/// and so do its forms. What differs is what a row says, what the form looks
/// like, who may change it, what a delete calls, and which form a row opens.
/// Those five answers, and nothing else, are what this is.</para>
///
/// <para>This is one row per catalog, and the table yields null for a catalog
/// not in it.</para>
///
/// <para><paramref name="Spec"/> and <see cref="FormArgument"/> are the two ways
/// a form is described: a product form is given a <paramref name="Spec"/>; the
/// handwritten forms are given a <see cref="FormArgument"/>.
/// <see cref="Parameter"/> resolves that.</para>
/// </summary>
public sealed record CatalogActions(
    Type Form,
    string Entity,
    string CreatePermission,
    string UpdatePermission,
    string DeletePermission,
    Func<long, System.Threading.Tasks.Task>? Delete,
    FormSpec? Spec = null)
{
    /// <summary>A second page of the same catalog: its label and its form.</summary>
    public (string Label, Type Form)? Extra { get; init; }

    /// <summary>
    /// The argument a form is opened with: what <see cref="FormArgument"/> makes
    /// of the id where there is one, else a <see cref="FormRef"/> of the
    /// catalog's <see cref="FormSpec"/> and the id, else the id alone.
    /// </summary>
    public object? Parameter(long? id) =>
        FormArgument is not null ? FormArgument(id) : (Spec is null ? id : new FormRef(Spec, id));

    /// <summary>
    /// For a form addressed by a reference of its own rather than an id alone -
    /// a survey, a hook, an SMS or email campaign, a standing instruction: what
    /// the page is handed for an id.
    /// </summary>
    public Func<long?, object?>? FormArgument { get; init; }

    /// <summary>
    /// Whether the catalog opens a form of its own.
    /// </summary>
    public bool OpensForm { get; init; }

    /// <summary>
    /// A catalog described by a spec: its form is the product form page, handed
    /// that spec.
    /// </summary>
    private static CatalogActions FromSpec(FormSpec s) => new(
        typeof(Views.ProductFormPage), s.Entity, s.CreatePermission, s.UpdatePermission, "", null, s);

    private static readonly Dictionary<CatalogSpec, CatalogActions> All = new()
    {
        [SurveysApi.Surveys] = new(typeof(Views.SurveyPage), "Survey", "CREATE_SURVEY", "UPDATE_SURVEY", "", null)
        {
            FormArgument = id => new SurveyRef(id, false), OpensForm = true
        },
        [SystemForms.Hooks] = new(typeof(Views.HookPage), "Hook", "CREATE_HOOK", "UPDATE_HOOK", "", null)
        {
            FormArgument = id => new HookRef(id, false), OpensForm = true
        },
        [OrganizationForms.SmsCampaigns] = new(typeof(Views.CampaignPage), "SMS Campaign", "CREATE_SMSCAMPAIGN", "UPDATE_SMSCAMPAIGN", "", null)
        {
            FormArgument = id => new CampaignRef(false, id, Edit: false), OpensForm = true
        },
        [OrganizationForms.EmailCampaigns] = new(typeof(Views.CampaignPage), "Email Campaign", "CREATE_EMAIL_CAMPAIGN", "UPDATE_EMAIL_CAMPAIGN", "", null)
        {
            FormArgument = id => new CampaignRef(true, id, Edit: false), OpensForm = true
        },
        [TransfersApi.StandingInstructions] = new(typeof(Views.StandingInstructionPage), "Standing Instruction", "", "UPDATE_STANDINGINSTRUCTION", "", null)
        {
            FormArgument = id => new InstructionRef(id, 0, "", false, 2), OpensForm = true
        },
        [ProductCatalog.Charges] = new(typeof(Views.ChargeFormPage), "Charge", "CREATE_CHARGE", "UPDATE_CHARGE", "DELETE_CHARGE",
            id =>ChargesApi.DeleteChargeAsync(App.Api, id)),

        // Taxes are two catalogs, each with a page of its own.
        [ProductCatalog.TaxComponents] = new(typeof(Views.TaxComponentFormPage), "Tax Component", "CREATE_TAXCOMPONENT", "UPDATE_TAXCOMPONENT", "", null),
        [ProductCatalog.TaxGroups] = new(typeof(Views.TaxGroupFormPage), "Tax Group", "CREATE_TAXGROUP", "UPDATE_TAXGROUP", "", null),

        // Products, offices, staff, payment types and funds - catalogs with product forms.
        [ProductCatalog.SavingsProducts] = FromSpec(SavingsProductForm.Spec) with
        {
            Extra = ("Joint Accounts", typeof(JointAccountsPage))
        },
        
        [ProductCatalog.LoanProducts] = FromSpec(LoanProductForm.Spec),
        [OrganizationForms.Offices] = FromSpec(OrganizationForms.Office),
        [OrganizationForms.Employees] = FromSpec(OrganizationForms.Employee),
        [OrganizationForms.PaymentTypes] = FromSpec(OrganizationForms.PaymentType) with
        {
            DeletePermission = "DELETE_PAYMENTTYPE", Delete=id => App.Api.DeleteAsync($"paymenttypes/{id}")
        },
        [OrganizationForms.Funds] = FromSpec(OrganizationForms.Fund),

        // The floating rates, collateral types, delinquency ranges and buckets, and
        // holidays.
        [ProductCatalog.FloatingRates] = FromSpec(MoreForms.FloatingRate),
        [ProductCatalog.Collaterals] = FromSpec(MoreForms.Collateral) with
        {
            DeletePermission = "DELETE_COLLATERAL_PRODUCT", Delete=id => App.Api.DeleteAsync($"collateral-management/{id}")
        },
        [ProductCatalog.DelinquencyRanges] = FromSpec(MoreForms.DelinquencyRange) with
        {
            DeletePermission = "DELETE_DELINQUENCY_RANGE", Delete=id => App.Api.DeleteAsync($"delinquency/ranges/{id}")
        },
        [ProductCatalog.DelinquencyBuckets] = FromSpec(MoreForms.DelinquencyBucket) with
        {
            DeletePermission = "DELETE_DELINQUENCY_BUCKET", Delete=id => App.Api.DeleteAsync($"delinquency/buckets/{id}")
        },
        [MoreForms.Holidays] = FromSpec(MoreForms.Holiday) with
        {
            DeletePermission = "DELETE_HOLIDAY", Delete=id => App.Api.DeleteAsync($"holidays/{id}")
        },

        // Tellers carry a Cashiers page as their second page.
        [OrganizationForms.Tellers] = FromSpec(MoreForms.Teller) with
        {
            DeletePermission = "DELETE_TELLER", Delete=id => App.Api.DeleteAsync($"tellers/{id}"),
            Extra = ("Cashiers", typeof(CashiersPage))
        },

        [SystemForms.AccountNumberPreferences] = FromSpec(MoreForms.AccountNumberPreference) with
        {
            DeletePermission = "DELETE_ACCOUNTNUMBERFORMAT", Delete=id => App.Api.DeleteAsync($"accountnumberformats/{id}")
        },
        [SaccoForms.Officials] = FromSpec(SaccoForms.Official) with
        {
            DeletePermission = "DELETE_SACCOOFFICIAL", Delete=id => App.Api.DeleteAsync($"sacco/officials/{id}")
        },
        [MoreForms.AdhocQueries] = FromSpec(MoreForms.AdhocQuery) with
        {
            DeletePermission = "DELETE_ADHOC", Delete=id => App.Api.DeleteAsync($"adhocquery/{id}")
        },

        // Roles, codes, configurations, users, jobs, reports - the system catalogs.
        // Jobs carry a history page as their second page.
        [SystemForms.Roles] = FromSpec(SystemForms.Role) with
        {
            DeletePermission = "DELETE_ROLE", Delete=id => App.Api.DeleteAsync($"roles/{id}")
        },
        [SystemForms.Codes] = FromSpec(SystemForms.Code) with
        {
            DeletePermission = "DELETE_CODE", Delete=id => App.Api.DeleteAsync($"codes/{id}")
        },
        [SystemForms.Configurations] = FromSpec(SystemForms.Configuration),
        [SystemForms.Users] = FromSpec(SystemForms.User),
        [SystemForms.Jobs] = FromSpec(SystemMoreForms.Job) with
        {
            Extra = ("View History", typeof(JobHistoryPage))
        },
        [SystemForms.SystemReports] = FromSpec(SystemMoreForms.Report) with
        {
            DeletePermission = "DELETE_REPORT",
            Delete = id => App.Api.DeleteAsync($"reports/{id}")
        },

        [ProductCatalog.FixedDepositProducts] = FromSpec(DepositProductForms.FixedDeposit),
        [ProductCatalog.RecurringDepositProducts] = FromSpec(DepositProductForms.RecurringDeposit),

        [ProductCatalog.ShareProducts] = FromSpec(ShareProductForm.Spec),
    };

    /// <summary>The entry for a catalog, or null for a catalog not in the table.</summary>
    public static CatalogActions? For(CatalogSpec spec) =>
        All.GetValueOrDefault(spec);

    /// <summary>
    /// Whether this session holds the permission; false when there is no session, and for an
    /// empty permission, which names none, so what it guards is not offered.
    /// </summary>
    public static bool Can(string permission) =>
        permission.Length > 0 && (App.Api.Session?.Can(permission) ?? false);
}
