/*
 * Declares the system section's list specs and the forms that create or edit their records. Each
 * form is handed one of these catalogs as an argument, which ties it to the list where its records
 * appear. C# runs static field initializers in textual order, so every catalog must stay declared
 * above the form that uses it; moving a form above its catalog would give that form a null
 * catalog. Role and Code pass both a create and an update command, while Configuration passes an
 * empty create command.
 */
namespace Landedex.Core;

/// <summary>System-section catalogs and create/edit forms.</summary>
public static class SystemForms
{
    /// <summary>
    /// The Name key joins two payload fields with "+", where the other columns read a single key.
    /// The User form below edits firstname and lastname as separate required fields.
    /// </summary>
    public static readonly CatalogSpec Users = new("Users", "users",
    [
        new CatalogColumn("Name", "firstname+lastname", CellKind.Text, 2),
        new CatalogColumn("Email", "email", CellKind.Text, 2),
        new CatalogColumn("Office", "officeName", CellKind.Text, 1.5),
        new CatalogColumn("Enabled", "enabled", CellKind.YesNo),
    ], "users/{id}", "None yet.");

    /// <summary>
    /// The third column reads the disabled flag, so Yes here means the role is switched off. This
    /// is the reverse of the Enabled column in Users. The Role form below edits only name and
    /// description.
    /// </summary>
    public static readonly CatalogSpec Roles = new("Roles", "roles",
    [
        new CatalogColumn("Name", "name", CellKind.Text, 1.5),
        new CatalogColumn("Description", "description", CellKind.Text, 3),
        new CatalogColumn("Disabled", "disabled", CellKind.YesNo),
    ], "roles/{id}", "None yet.");

    /// <summary>
    /// System Defined is display-only here, because the Code form edits nothing but the name.
    /// </summary>
    public static readonly CatalogSpec Codes = new("Codes", "codes",
    [
        new CatalogColumn("Name", "name", CellKind.Text, 2),
        new CatalogColumn("System Defined", "systemDefined", CellKind.YesNo),
    ], "codes/{id}", "None yet.");

    /// <summary>
    /// The Enabled and Value columns are the two fields the Configuration form edits. Value is
    /// shown as a Number, which matches that form's Integer field. Name is listed but has no field
    /// in the form.
    /// </summary>
    public static readonly CatalogSpec Configurations = new("Configurations", "configurations",
    [
        new CatalogColumn("Name", "name", CellKind.Text, 3),
        new CatalogColumn("Enabled", "enabled", CellKind.YesNo),
        new CatalogColumn("Value", "value", CellKind.Number),
    ], "configurations/{id}", "None yet.");

    /// <summary>
    /// Jobs are keyed by "jobId", so the detail path takes that value for {id}.
    /// </summary>
    public static readonly CatalogSpec Jobs = new("Scheduler Jobs", "jobs",
    [
        new CatalogColumn("Job", "displayName", CellKind.Text, 3),
        new CatalogColumn("Active", "active", CellKind.YesNo),
        new CatalogColumn("Next Run", "nextRunTime", CellKind.Date, 1.4),
        new CatalogColumn("Running", "currentlyRunning", CellKind.YesNo),
    ], "jobs/{id}", "None yet.", IdKey: "jobId");

    /// <summary>
    /// No IdKey is given, so detail rows open at hooks/{id} using the default id key, unlike Jobs.
    /// Only the name and the active flag are listed.
    /// </summary>
    public static readonly CatalogSpec Hooks = new("Hooks", "hooks",
    [
        new CatalogColumn("Name", "name", CellKind.Text, 2),
        new CatalogColumn("Active", "isActive", CellKind.YesNo),
    ], "hooks/{id}", "No hooks yet.");

    /// <summary>
    /// The list query returns at most 200 audit records, newest first by id; older ones are not
    /// shown.
    /// </summary>
    public static readonly CatalogSpec AuditTrails = new("Audit Trails", "audits?paged=true&limit=200&orderBy=id&sortOrder=DESC",
    [
        new CatalogColumn("Id", "id", CellKind.Number, 0.6),
        new CatalogColumn("Action", "actionName", CellKind.Text),
        new CatalogColumn("Entity", "entityName", CellKind.Text, 1.4),
        new CatalogColumn("Resource", "resourceId", CellKind.Number, 0.7),
        new CatalogColumn("Made By", "maker", CellKind.Text, 2),
        new CatalogColumn("Made On", "madeOnDate", CellKind.Date),
        new CatalogColumn("Result", "processingResult", CellKind.Text),
    ], "audits/{id}", "None yet.");

    /// <summary>
    /// The name column reads reportName rather than name. Core Report is shown as Yes/No next to
    /// the report type and category.
    /// </summary>
    public static readonly CatalogSpec SystemReports = new("Reports", "reports",
    [
        new CatalogColumn("Name", "reportName", CellKind.Text, 3),
        new CatalogColumn("Type", "reportType", CellKind.Text),
        new CatalogColumn("Category", "reportCategory", CellKind.Text),
        new CatalogColumn("Core Report", "coreReport", CellKind.YesNo),
    ], "reports/{id}", "None yet.");

    /// <summary>
    /// Both columns use dotted keys to read the value member of nested objects, the same way the
    /// SMS campaign columns do. With no name column, a row is told apart only by its account type
    /// and prefix type.
    /// </summary>
    public static readonly CatalogSpec AccountNumberPreferences = new("Account Number Preferences", "accountnumberformats",
    [
        new CatalogColumn("Account Type", "accountType.value", CellKind.Text, 2),
        new CatalogColumn("Prefix Type", "prefixType.value", CellKind.Text, 2),
    ], "accountnumberformats/{id}", "No account number preferences yet.");

    /// <summary>
    /// Capped at 200 pending tasks; IdKey names "id" explicitly, the same key the first column
    /// shows.
    /// </summary>
    public static readonly CatalogSpec MakerChecker = new("Maker Checker Tasks", "makercheckers?limit=200",
    [
        new CatalogColumn("Id", "id", CellKind.Number, 0.6),
        new CatalogColumn("Action", "actionName", CellKind.Text),
        new CatalogColumn("Entity", "entityName", CellKind.Text, 1.4),
        new CatalogColumn("Made By", "maker", CellKind.Text, 2),
        new CatalogColumn("Made On", "madeOnDate", CellKind.Date),
    ], "makercheckers/{id}", "No tasks waiting for approval.", IdKey: "id");

    /// <summary>
    /// Both fields are required, so a role cannot be saved without a description.
    /// </summary>
    public static readonly FormSpec Role = new("Role", "Role", "roles",
    [
        new FieldSpec("Role", "name", "Name", FieldKind.Text, true),
        new FieldSpec("Role", "description", "Description", FieldKind.Text, true),
    ], Roles, "CREATE_ROLE", "UPDATE_ROLE", "");

    /// <summary>
    /// A single required field. The CREATE_CODE and UPDATE_CODE commands are written out literally,
    /// unlike the group form builder, which derives its update command from the noun.
    /// </summary>
    public static readonly FormSpec Code = new("Code", "Code", "codes",
    [
        new FieldSpec("Code", "name", "Code Name", FieldKind.Text, true),
    ], Codes, "CREATE_CODE", "UPDATE_CODE", "");

    /// <summary>
    /// The create command is empty, so a configuration can only be updated through this form, never
    /// created; only enabled and value are editable.
    /// </summary>
    public static readonly FormSpec Configuration = new("Configuration", "Configuration", "configurations",
    [
        new FieldSpec("Configuration", "enabled", "Enabled", FieldKind.Bool),
        new FieldSpec("Configuration", "value", "Value", FieldKind.Integer),
    ], Configurations, "", "UPDATE_CONFIGURATION", "");

    /// <summary>
    /// Passes no Template, unlike the other system forms (which pass "" and load none): a new
    /// user loads users/template, whose allowedOffices and availableRoles fill the pickers.
    /// </summary>
    public static readonly FormSpec User = new("User", "User", "users",
    [
        new FieldSpec("User", "firstname", "First Name", FieldKind.Text, true),
        new FieldSpec("User", "lastname", "Last Name", FieldKind.Text, true),
        new FieldSpec("User", "email", "Email", FieldKind.Text, true),
        new FieldSpec("User", "phoneNumber", "Phone Number", FieldKind.Text),
        new FieldSpec("User", "officeId", "Office", FieldKind.Choice, true, Options: "allowedOffices"),
        new FieldSpec("User", "roles", "Roles", FieldKind.Ids, true, Options: "availableRoles+selectedRoles", Read: "selectedRoles"),
        new FieldSpec("User", "passwordNeverExpires", "Password Never Expires", FieldKind.Bool),
    ], Users, "CREATE_USER", "UPDATE_USER");
}
