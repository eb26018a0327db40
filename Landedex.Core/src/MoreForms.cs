namespace Landedex.Core;

/// <summary>
/// The next tier of forms and their list reports: holiday, working days (a weekly recurrence made of
/// seven weekday toggles), floating rate, collateral, delinquency range and bucket, password preferences,
/// ad hoc query, account-number preference, and teller.
/// </summary>
public static class MoreForms
{
    /// <summary>A floating base rate.</summary>
    public static readonly FormSpec FloatingRate = new("Floating Rate", "Floating Rate", "floatingrates",
        new[]
        {
            new FieldSpec("Floating Rate", "name", "Name", FieldKind.Text, true),
            new FieldSpec("Floating Rate", "isBaseLendingRate", "Is Base Lending Rate", FieldKind.Bool),
            new FieldSpec("Floating Rate", "isActive", "Active", FieldKind.Bool, Default: true),
        },
        ProductCatalog.FloatingRates, "CREATE_FLOATINGRATE", "UPDATE_FLOATINGRATE");

    /// <summary>Collateral (loan security) product.</summary>
    public static readonly FormSpec Collateral = new("Collateral", "Collateral", "collateral-management",
        new[]
        {
            new FieldSpec("Collateral", "name", "Name", FieldKind.Text, true),
            new FieldSpec("Collateral", "quality", "Quality", FieldKind.Text, true),
            new FieldSpec("Collateral", "unitType", "Unit Type", FieldKind.Text, true),
            new FieldSpec("Collateral", "basePrice", "Base Price", FieldKind.Money, true),
            new FieldSpec("Collateral", "pctToBase", "Percentage To Base (%)", FieldKind.Decimal, true),
            new FieldSpec("Collateral", "currency", "Currency", FieldKind.Code, true, Options: "options", Default: "UGX"),
        },
        ProductCatalog.Collaterals, "CREATE_COLLATERAL_PRODUCT", "UPDATE_COLLATERAL_PRODUCT", Template: "collateral-management/template",
        Locale: true);

    /// <summary>A delinquency range (age band).</summary>
    public static readonly FormSpec DelinquencyRange = new("Delinquency Range", "Delinquency Range",
        "delinquency/ranges",
        new[]
        {
            new FieldSpec("Range", "classification", "Classification", FieldKind.Text, true),
            new FieldSpec("Range", "minimumAgeDays", "Days From", FieldKind.Integer, true),
            new FieldSpec("Range", "maximumAgeDays", "Days Till", FieldKind.Integer),
        },
        ProductCatalog.DelinquencyRanges, "CREATE_DELINQUENCY_RANGE", "UPDATE_DELINQUENCY_RANGE",
        Locale: true);

    /// <summary>A delinquency bucket grouping ranges.</summary>
    public static readonly FormSpec DelinquencyBucket = new("Delinquency Bucket", "Delinquency Bucket",
        "delinquency/buckets",
        new[]
        {
            new FieldSpec("Bucket", "name", "Name", FieldKind.Text, true),
            new FieldSpec("Bucket", "ranges", "Delinquency Ranges", FieldKind.Ids, true,
                Options: "@delinquency/ranges"),
        },
        ProductCatalog.DelinquencyBuckets, "CREATE_DELINQUENCY_BUCKET", "UPDATE_DELINQUENCY_BUCKET");

    /// <summary>Holidays offices may have; the list is scoped to one office.</summary>
    public static readonly CatalogSpec Holidays = new("Holidays", "holidays?officeId=1",
        new[]
        {
            new CatalogColumn("Name", "name", CellKind.Text, 2),
            new CatalogColumn("From", "fromDate", CellKind.Date),
            new CatalogColumn("To", "toDate", CellKind.Date),
            new CatalogColumn("Rescheduled To", "repaymentsRescheduledTo", CellKind.Date),
            new CatalogColumn("Status", "status.value"),
        },
        Detail: "holidays/{id}", Empty: "No holidays yet.");

    /// <summary>A holiday. Repayments rescheduled to is shown only when scheduling moves them.</summary>
    public static readonly FormSpec Holiday = new("Holiday", "Holiday", "holidays",
        new[]
        {
            new FieldSpec("Holiday", "name", "Name", FieldKind.Text, true),
            new FieldSpec("Holiday", "fromDate", "From Date", FieldKind.Date, true),
            new FieldSpec("Holiday", "toDate", "To Date", FieldKind.Date, true),
            new FieldSpec("Holiday", "reschedulingType", "Repayment Scheduling", FieldKind.Choice, true,
                Options: "options"),
            new FieldSpec("Holiday", "repaymentsRescheduledTo", "Repayments Rescheduled To", FieldKind.Date, true,
                When: v => v.Id("reschedulingType") == 2),
            new FieldSpec("Holiday", "description", "Description", FieldKind.Text),
            new FieldSpec("Holiday", "offices", "Offices", FieldKind.Ids, true, Options: "@offices"),
        },
        Holidays, "CREATE_HOLIDAY", "UPDATE_HOLIDAY",
        Template: "holidays/template", Locale: true,
        Shape: (body, _) =>
        {
            // Only an office list held as long[] is reshaped. Each id becomes an object, so [1, 5]
            // is sent as [{officeId:1},{officeId:5}]. A value of any other type is sent unchanged.
            if (body.TryGetValue("offices", out var offices) && offices is long[] ids)
                body["offices"] = ids.Select(i => (object)(new { officeId = i })).ToArray();
            return body;
        });

    /// <summary>
    /// Working days: the seven weekday toggles collapse into the recurrence string on submit, read back
    /// from it on load. The standing working-day record is updated.
    /// </summary>
    public static readonly FormSpec WorkingDays;

    /// <summary>
    /// The order of Days and DayNames must stay in step. The field for Days[i] is labelled
    /// DayNames[i], and this order also fixes the BYDAY order on submit.
    /// </summary>
    private static readonly string[] Days = { "MO", "TU", "WE", "TH", "FR", "SA", "SU" };
    private static readonly string[] DayNames = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    /// <summary>
    /// Password preferences: a lone validation-policy choice over the single standing record;
    /// validationPolicyId comes back from that record.
    /// </summary>
    public static readonly FormSpec PasswordPreferences;

    /// <summary>Tellers.</summary>
    public static readonly FormSpec Teller;

    /// <summary>An account-number preference.</summary>
    public static readonly FormSpec AccountNumberPreference;

    /// <summary>Ad hoc queries.</summary>
    public static readonly CatalogSpec AdhocQueries;

    /// <summary>Ad hoc query; per-table field capabilities are not modelled.</summary>
    public static readonly FormSpec AdhocQuery;

    /// <summary>
    /// All the forms after FloatingRate through Holiday are assigned here, in the static
    /// constructor. Each one must be assigned before it is used; a form given another form's
    /// catalog, such as AdhocQuery with AdhocQueries, comes after it.
    /// </summary>
    static MoreForms()
    {
        // The seven weekday Bool fields are built first, keyed by their two-letter codes. OnRead
        // and Shape rely on these same keys.
        var fields = new List<FieldSpec>();
        fields.AddRange(Days.Select((d, i) => new FieldSpec("Working Days", d, DayNames[i], FieldKind.Bool)));
        fields.Add(new FieldSpec("Repayments", "repaymentRescheduleType", "Payment Due On Non-Working Days",
            FieldKind.Choice, true, Options: "repaymentRescheduleOptions"));
        fields.Add(new FieldSpec("Repayments", "extendTermForDailyRepayments",
            "Extend The Term For Loans With Daily Repayments", FieldKind.Bool));
        fields.Add(new FieldSpec("Repayments", "extendTermForRepaymentsOnHolidays",
            "Extend The Term For Repayments On Holidays", FieldKind.Bool));
        // The working-day record is a standing one. Its create permission is empty and only
        // UPDATE_WORKINGDAYS is given, and its catalog has no columns.
        WorkingDays = new FormSpec("Working Days", "Working Days", "workingdays", fields,
            new CatalogSpec("Working Days", "workingdays", Array.Empty<CatalogColumn>(), Empty: "None yet."),
            "", "UPDATE_WORKINGDAYS",
            Template: "workingdays/template", Locale: true, Single: true,
            OnRead: (v, record) =>
            {
                // Toggle each weekday on from the recurrence string, BYDAY part ('FREQ=WEEKLY;
                // INTERVAL=1;BYDAY=MO,TU').
                var recurrence = record.TryGetProperty("recurrence", out var r) ? r.GetString() ?? "" : "";
                // Takes the segment after "BYDAY=" and splits it on commas. Example:
                // "FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,TU" gives ["MO","TU"]. A missing or null
                // recurrence, or one with no BYDAY part, gives an empty array, so every weekday
                // loads as off and nothing throws.
                var byDays = recurrence.Split(';').FirstOrDefault(p => p.StartsWith("BYDAY=", StringComparison.Ordinal))?.Substring(6).Split(',') ?? Array.Empty<string>();
                // Every one of the seven toggles is always assigned, so a day missing from the
                // record is set to false rather than keeping an earlier value. Matching is exact
                // and case-sensitive, so "mo" would not turn Monday on.
                foreach (var d in Days) v[d] = byDays.Contains(d);
            },
            Shape: (body, v) =>
            {
                // The weekday toggles are form-only keys named by their codes ("MO" and so on).
                // They are removed so that only the recurrence string carries the days to the
                // server.
                foreach (var d in Days) body.Remove(d);
                // Days are written in the fixed Monday-to-Sunday order of Days, whatever order
                // they were toggled in. With no days on, the string ends in "BYDAY=" with nothing
                // after it. Example: Monday and Friday on gives
                // "FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,FR".
                body["recurrence"] = "FREQ=WEEKLY;INTERVAL=1;BYDAY=" + string.Join(",", Days.Where(v.Is));
                return body;
            });

        // There is a single standing record with no create permission. The chosen policy is sent
        // as validationPolicyId.
        PasswordPreferences = new FormSpec("Password Preferences", "Password Preferences", "passwordpreferences",
            new[] { new FieldSpec("Password Policy", "validationPolicyId", "Password Policy", FieldKind.Choice, true, Options: "options") },
            new CatalogSpec("Password Preferences", "passwordpreferences", Array.Empty<CatalogColumn>(), Empty: "None yet."),
            "", "UPDATE_PASSWORD_PREFERENCES",
            Template: "passwordpreferences/template", Single: true,
            OnRead: (v, record) => { if (record.TryGetProperty("id", out var idEl) && idEl.ValueKind == System.Text.Json.JsonValueKind.Number) v["validationPolicyId"] = idEl.GetInt64(); });

        // Status codes 300 and 400 are the values sent for Active and Inactive, with 300 as the
        // default. The default is given as a long (300L), unlike the int used in the Option
        // entries.
        Teller = new FormSpec("Teller", "Teller", "tellers",
            new[]
            {
                new FieldSpec("Teller", "officeId", "Office", FieldKind.Choice, true, Options: "@offices"),
                new FieldSpec("Teller", "name", "Teller Name", FieldKind.Text, true),
                new FieldSpec("Teller", "description", "Description", FieldKind.Text),
                new FieldSpec("Teller", "startDate", "Start Date", FieldKind.Date, true),
                new FieldSpec("Teller", "endDate", "End Date", FieldKind.Date),
                new FieldSpec("Teller", "status", "Status", FieldKind.Choice, true,
                    Fixed: new[] { new Option(300, "Active"), new Option(400, "Inactive") }, Default: 300L),
            },
            OrganizationForms.Tellers, "CREATE_TELLER", "UPDATE_TELLER", Locale: true,
            // The ledger reads a teller's status back as text (ACTIVE/INACTIVE) but takes it as 300/400.
            OnRead: (v, record) => { if (record.TryGetProperty("status", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String) v["status"] = st.GetString() == "INACTIVE" ? 400L : 300L; });

        AccountNumberPreference = new FormSpec("Account Number Preference", "Account Number Preference",
            "accountnumberformats",
            new[]
            {
                new FieldSpec("Preference", "accountType", "Account Type", FieldKind.Choice, true, Options: "accountTypeOptions"),
                new FieldSpec("Preference", "prefixType", "Prefix Type", FieldKind.Choice, true, Options: "prefixTypeOptions.*"),
            },
            SystemForms.AccountNumberPreferences, "CREATE_ACCOUNTNUMBERFORMAT", "UPDATE_ACCOUNTNUMBERFORMAT",
            Template: "accountnumberformats/template");

        // Each query is opened through "adhocquery/{id}". The Email column is drawn 1.6 units wide
        // and Name 2 units wide.
        AdhocQueries = new CatalogSpec("Ad Hoc Queries", "adhocquery",
            new[]
            {
                new CatalogColumn("Name", "name", CellKind.Text, 2),
                new CatalogColumn("Table", "tableName", CellKind.Text),
                new CatalogColumn("Email", "email", CellKind.Text, 1.6),
                new CatalogColumn("Active", "isActive", CellKind.YesNo),
            },
            Detail: "adhocquery/{id}", Empty: "No ad hoc queries yet.");

        // Template is passed as null, so a new query loads the default adhocquery/template, which
        // carries the "reportRunFrequencies" list the reportRunFrequency choices are taken from;
        // an edit takes that list from the record, loaded with ?template=true.
        AdhocQuery = new FormSpec("Ad Hoc Query", "Ad Hoc Query", "adhocquery",
            new[]
            {
                new FieldSpec("Query", "name", "Name", FieldKind.Text, true),
                new FieldSpec("Query", "query", "Query", FieldKind.Text, true),
                new FieldSpec("Query", "tableName", "Table Name", FieldKind.Text, true),
                new FieldSpec("Query", "tableFields", "Table Fields", FieldKind.Text, true),
                new FieldSpec("Query", "email", "Email", FieldKind.Text),
                new FieldSpec("Query", "reportRunFrequency", "Report Run Frequency", FieldKind.Choice, Options: "reportRunFrequencies"),
                new FieldSpec("Query", "reportRunEvery", "Run Every", FieldKind.Integer),
                new FieldSpec("Query", "isActive", "Active", FieldKind.Bool, Default: true),
            },
            AdhocQueries, "CREATE_ADHOC", "UPDATE_ADHOC", Template: null);
    }
}
