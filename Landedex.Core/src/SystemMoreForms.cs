namespace Landedex.Core;

/// <summary>The rest of System.</summary>
public static class SystemMoreForms
{
    /// <summary>A scheduled job.</summary>
    public static readonly FormSpec Job = new(
        Title: "Scheduler Job", "Scheduler Job", UpdatePermission: "UPDATE_SCHEDULER",
        Endpoint: "jobs", Single: false,
        Fields:
        [
            new FieldSpec("Job", "displayName", "Job Name", FieldKind.Text, Required: true),
            new FieldSpec("Job", "cronExpression", "Cron Expression", FieldKind.Text,
                          Required: true),
            new FieldSpec("Job", "active", "Active", FieldKind.Bool)
        ],
        Catalog: SystemForms.Jobs);

    /// <summary>An entry on the Reports page.</summary>
    public static readonly FormSpec Report = new(
        Title: "Report", "Report",
        Endpoint: "reports", Single: false,
        Fields:
        [
            new FieldSpec("Report", "reportName", "Report Name", FieldKind.Text, Required: true),
            // reportType says how the result is shown; reportSubType is the
            // chart style, offered only for charts.
            new FieldSpec("Report", "reportType", "Report Type", FieldKind.Code,
                          FixedCodes: ["Table", "Chart", "SMS"],
                          Fixed:
                          [
                              new Option(0, "Table"),
                              new Option(1, "Chart"),
                              new Option(2, "SMS")
                          ],
                          Required: true, Default: "Table"),
            new FieldSpec("Report", "reportSubType", "Chart Type", FieldKind.Code,
                          FixedCodes: ["Bar", "Pie"],
                          Fixed: [new Option(0, "Bar"), new Option(1, "Pie")],
                          When: f => f.TryGetValue("reportType", out var v) &&
                                          v is string s && s == "Chart"),
            new FieldSpec("Report", "reportCategory", "Category", FieldKind.Text),
            new FieldSpec("Report", "description", "Description", FieldKind.Text),
            new FieldSpec("Report", "useReport", "Show In The Reports List",
                          FieldKind.Bool, Default: true),
            new FieldSpec("Report", "reportSql", "SQL", FieldKind.Text, Required: true)
        ],
        Catalog: SystemForms.SystemReports,
        CreatePermission: "CREATE_REPORT", UpdatePermission: "UPDATE_REPORT");
}
