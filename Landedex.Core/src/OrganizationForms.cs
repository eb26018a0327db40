/*
 * Describes the organization setup lists and forms as data rather than code. Each catalog gives a
 * title, the API path the list is read from, columns that pair a heading with a row key, cell kind
 * and optional width, a route template containing {id}, and an empty-list message. Each form names
 * its fields and points back to its catalog, and the create and update codes sit beside that link.
 */
namespace Landedex.Core;

/// <summary>Office, employee, and setup library catalogs and create/edit forms.</summary>
public static class OrganizationForms
{
    /// <summary>
    /// Shared by the Offices, Payment Types, Funds and Tellers catalogs, so a change to this
    /// column's heading, key or width 2 reaches all four.
    /// </summary>
    static readonly CatalogColumn Name = new("Name", "name", CellKind.Text, 2);

    /// <summary>
    /// Columns given no width number, such as Opening Date, take whatever default CatalogColumn
    /// supplies.
    /// </summary>
    public static readonly CatalogSpec Offices = new("Offices", "offices",
    [
        Name,
        new CatalogColumn("Parent Office", "parentName", CellKind.Text, 1.5),
        new CatalogColumn("External Id", "externalId", CellKind.Text, 1),
        new CatalogColumn("Opening Date", "openingDate", CellKind.Date),
    ], "offices/{id}", "None yet.");

    /// <summary>
    /// The list path carries a status=all query, so unlike the other catalogs it differs from the
    /// staff/{id} route prefix; names come from displayName rather than name.
    /// </summary>
    public static readonly CatalogSpec Employees = new("Employees", "staff?status=all",
    [
        new CatalogColumn("Name", "displayName", CellKind.Text, 2),
        new CatalogColumn("Office", "officeName", CellKind.Text, 1.5),
        new CatalogColumn("Loan Officer", "isLoanOfficer", CellKind.YesNo),
        new CatalogColumn("Mobile Number", "mobileNo", CellKind.Text),
        new CatalogColumn("Active", "isActive", CellKind.YesNo),
    ], "staff/{id}", "None yet.");

    public static readonly CatalogSpec PaymentTypes = new("Payment Types", "paymenttypes",
    [
        Name,
        new CatalogColumn("Description", "description", CellKind.Text, 2),
        new CatalogColumn("Cash Payment", "isCashPayment", CellKind.YesNo),
        new CatalogColumn("Position", "position", CellKind.Number),
    ], "paymenttypes/{id}", "None yet.");

    public static readonly CatalogSpec Funds = new("Funds", "funds",
    [
        Name,
        new CatalogColumn("External Id", "externalId", CellKind.Text, 1),
    ], "funds/{id}", "No funds yet.");

    public static readonly CatalogSpec Tellers = new("Tellers", "tellers",
    [
        Name,
        new CatalogColumn("Office", "officeName", CellKind.Text, 1.5),
        new CatalogColumn("Status", "status", CellKind.Text),
        new CatalogColumn("Start Date", "startDate", CellKind.Date),
    ], "tellers/{id}", "No tellers yet.");

    /// <summary>
    /// Rows here key their name as criteriaName, and IdKey points at criteriaId as the row's id
    /// field.
    /// </summary>
    public static readonly CatalogSpec ProvisioningCriteria = new("Provisioning Criteria", "provisioningcriteria",
    [
        new CatalogColumn("Name", "criteriaName", CellKind.Text, 2),
        new CatalogColumn("Created By", "createdBy", CellKind.Text, 1.5),
    ], "provisioningcriteria/{id}", "None yet.", IdKey: "criteriaId");

    /// <summary>
    /// Dotted keys such as campaignType.value read the value field nested inside each row's
    /// campaignType object.
    /// </summary>
    public static readonly CatalogSpec SmsCampaigns = new("SMS Campaigns", "smscampaigns",
    [
        new CatalogColumn("Name", "campaignName", CellKind.Text, 2),
        new CatalogColumn("Type", "campaignType.value", CellKind.Text),
        new CatalogColumn("Trigger", "triggerType.value", CellKind.Text),
        new CatalogColumn("Status", "campaignStatus.value", CellKind.Text),
    ], "smscampaigns/{id}", "None yet.");

    public static readonly CatalogSpec EmailCampaigns = new("Email Campaigns", "email/campaign",
    [
        new CatalogColumn("Name", "campaignName", CellKind.Text, 2),
        new CatalogColumn("Subject", "emailSubject", CellKind.Text, 2),
        new CatalogColumn("Status", "campaignStatus.value", CellKind.Text),
    ], "email/campaign/{id}", "None yet.");

    /// <summary>
    /// Locale: true appears only on this form and Employee, the two with Date fields; the parent
    /// office is an optional choice drawn from the allowedParents options.
    /// </summary>
    public static readonly FormSpec Office = new("Office", "Office", "offices",
    [
        new FieldSpec("Office", "name", "Office Name", FieldKind.Text, true),
        new FieldSpec("Office", "parentId", "Parent Office", FieldKind.Choice, false, Options: "allowedParents"),
        new FieldSpec("Office", "openingDate", "Opening Date", FieldKind.Date, true),
        new FieldSpec("Office", "externalId", "External Id", FieldKind.Text),
    ], Offices, "CREATE_OFFICE", "UPDATE_OFFICE", Locale: true);

    /// <summary>
    /// Office, both names and joining date are required; isActive defaults to true through Default:
    /// true, while isLoanOfficer has no default.
    /// </summary>
    public static readonly FormSpec Employee = new("Employee", "Employee", "staff",
    [
        new FieldSpec("Employee", "officeId", "Office", FieldKind.Choice, true, Options: "@offices"),
        new FieldSpec("Employee", "firstname", "First Name", FieldKind.Text, true),
        new FieldSpec("Employee", "lastname", "Last Name", FieldKind.Text, true),
        new FieldSpec("Employee", "mobileNo", "Mobile Number", FieldKind.Text),
        new FieldSpec("Employee", "externalId", "External Id", FieldKind.Text),
        new FieldSpec("Employee", "joiningDate", "Joining Date", FieldKind.Date, true),
        new FieldSpec("Employee", "isLoanOfficer", "Is Loan Officer", FieldKind.Bool),
        new FieldSpec("Employee", "isActive", "Active", FieldKind.Bool, Default: true),
    ], Employees, "CREATE_STAFF", "UPDATE_STAFF", "", Locale: true);

    /// <summary>
    /// Position is a required Integer field, matching the Number cell kind of its catalog column.
    /// </summary>
    public static readonly FormSpec PaymentType = new("Payment Type", "Payment Type", "paymenttypes",
    [
        new FieldSpec("Payment Type", "name", "Payment Type", FieldKind.Text, true),
        new FieldSpec("Payment Type", "description", "Description", FieldKind.Text),
        new FieldSpec("Payment Type", "isCashPayment", "Is Cash Payment", FieldKind.Bool),
        new FieldSpec("Payment Type", "position", "Position", FieldKind.Integer, true),
    ], PaymentTypes, "CREATE_PAYMENTTYPE", "UPDATE_PAYMENTTYPE", "");

    /// <summary>
    /// The two fields match the two columns of the Funds catalog.
    /// </summary>
    public static readonly FormSpec Fund = new("Fund", "Fund", "funds",
    [
        new FieldSpec("Fund", "name", "Fund Name", FieldKind.Text, true),
        new FieldSpec("Fund", "externalId", "External Id", FieldKind.Text),
    ], Funds, "CREATE_FUND", "UPDATE_FUND", "");
}
