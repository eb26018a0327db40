/*
 * Maps the deposit screens onto a ledger HTTP API for two deposit kinds, fixed and recurring.
 * DepositKind supplies the endpoint path, the display noun and the recurring flag that picks the
 * few fields that differ. Search screens are described as SearchSpec values built once when the
 * type initialises. Detail reads turn the account JSON into a DepositAccount carrying fact rows,
 * transaction cards and interest chart slab cards. ActionsFor chooses the commands to offer from
 * the account's numeric status, and RunDepositActionAsync turns the chosen DepositAction into a
 * request URL and body. New applications should pass Validate before ApplicationBody builds their
 * body, because the builder unwraps nullable fields without checking them.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core;

/// Deposit accounts module - fixed and recurring (RD) deposits. The two surfaces are
/// identical apart from recurring-only fields (installment amount, RD frequency, first
/// deposit date); FixedAccounts vs RecurringAccounts and the DepositKind paths share all
/// of it instead of duplicating it.
public static class DepositsApi
{
    /// <summary>
    /// Every request body below declares this pattern as its dateFormat, so any date string a
    /// caller passes in, such as the date argument of RunDepositActionAsync, must already be
    /// written this way, for example 2024-03-07.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// The codes on the left are the values the Status filter sends, and "-1" is the All choice
    /// that matches the filter's default. ActionsFor switches on the same numbers (100, 200, 300,
    /// 800). This field must stay above FixedAccounts and RecurringAccounts: static initialisers
    /// run in textual order, and moving it below them would hand Accounts a null choice list.
    /// </summary>
    private static readonly (string, string)[] DepositStatuses =
    [
        ("-1", "All"),
        ("100", "Submitted and pending approval"),
        ("200", "Approved"), ("300", "Active"), ("303", "Transfer in progress"), ("304", "Transfer on hold"),
        ("400", "Withdrawn by applicant"), ("500", "Rejected"),
        ("600", "Closed"), ("700", "Pre-mature closure"), ("800", "Matured"),
    ];

    /// <summary>
    /// Builds one account-search description per kind. Filters, row id and most columns are shared;
    /// only the amount column and its heading differ, as the two calls just below show. The "-1"
    /// defaults on Office, Status and the balance bounds stand for "no restriction", matching the
    /// All entry in DepositStatuses.
    /// </summary>
    private static SearchSpec Accounts(DepositKind k, string amountColumn, string amountLabel) => new(
        k.Noun + " Accounts", k.Noun + " Accounts Search",
        new[]
        {
            new SearchFilter("Office", "R_officeId", FilterKind.Office, "-1"),
            new SearchFilter("Status", "R_status", FilterKind.Choice, "-1", DepositStatuses),
            new SearchFilter("Customer Name", "R_clientName", FilterKind.Text),
            new SearchFilter("Account No", "R_accountNo", FilterKind.Text),
            new SearchFilter("Min Balance", "R_minBalance", FilterKind.Amount, "-1"),
            new SearchFilter("Max Balance", "R_maxBalance", FilterKind.Amount, "-1"),
            new SearchFilter("Opened From", "R_fromDate", FilterKind.Date),
            new SearchFilter("Opened To", "R_toDate", FilterKind.Date),
        },
        new[]
        {
            new SearchColumn("Account No", "account_no", ColumnKind.Text, 1.2),
            new SearchColumn("Customer", "client_name", ColumnKind.Text, 1.6, true),
            new SearchColumn("Office", "office_name", ColumnKind.Text, 1),
            new SearchColumn("Product", "product_name", ColumnKind.Text, 1.4),
            new SearchColumn("Status", "status", ColumnKind.Text, 1),
            new SearchColumn("Balance", "account_balance", ColumnKind.Money),
            new SearchColumn(amountLabel, amountColumn, ColumnKind.Money),
            new SearchColumn("Maturity Date", "maturity_date", ColumnKind.Date),
        },
        RowId: "savings_account_id",
        ExportName: k.Noun + " Accounts",
        Open: k.IsRecurring ? "recurring" : "fixed");

    /// <summary>
    /// A fixed account shows its one-off deposit_amount in the varying column.
    /// </summary>
    public static readonly SearchSpec FixedAccounts = Accounts(DepositKind.Fixed, "deposit_amount", "Deposit Amount");
    /// <summary>
    /// A recurring account shows installment_amount instead, under the heading "Installment".
    /// </summary>
    public static readonly SearchSpec RecurringAccounts = Accounts(DepositKind.Recurring, "installment_amount", "Installment");

    /// <summary>
    /// Same idea for transaction search. Its filters and columns do not depend on the kind; only
    /// the titles, export name and the Open target do. The date pair carries DaysAgo 30 and 0, and
    /// the transaction-type choices use "-1" for All, like the status filter.
    /// </summary>
    private static SearchSpec Transactions(DepositKind k) => new(
        k.Noun + " Transactions", k.Noun + " Transactions Search",
        new[]
        {
            new SearchFilter("From Date", "R_startDate", FilterKind.Date, "", DaysAgo: 30),
            new SearchFilter("To Date", "R_endDate", FilterKind.Date, "", DaysAgo: 0),
            new SearchFilter("Office", "R_officeId", FilterKind.Office, "-1"),
            new SearchFilter("Transaction Type", "R_transactionType", FilterKind.Choice, "-1", new[]
            {
                ("-1", "All"), ("1", "Deposit"), ("2", "Withdrawal"), ("3", "Interest Posting"),
                ("7", "Pay Charge"), ("18", "Withhold Tax"),
            }),
            new SearchFilter("Account No", "R_accountNo", FilterKind.Text),
            new SearchFilter("Min Amount", "R_minAmount", FilterKind.Amount, "-1"),
            new SearchFilter("Max Amount", "R_maxAmount", FilterKind.Amount, "-1"),
            new SearchFilter("Customer Name", "R_clientName", FilterKind.Text),
            new SearchFilter("Transaction ID", "R_transactionId", FilterKind.Text),
        },
        new[]
        {
            new SearchColumn("ID", "id", ColumnKind.Text, 0.9),
            new SearchColumn("Date", "transaction_date", ColumnKind.Date, 0.9),
            new SearchColumn("Type", "transaction_type", ColumnKind.Text, 1),
            new SearchColumn("Account No", "account_no", ColumnKind.Text, 1.2),
            new SearchColumn("Customer", "client_name", ColumnKind.Text, 1.4, true),
            new SearchColumn("Office", "office_name", ColumnKind.Text, 1),
            new SearchColumn("Amount", "amount", ColumnKind.Money),
            new SearchColumn("Balance", "running_balance", ColumnKind.Money),
            new SearchColumn("Performed By", "performed_by", ColumnKind.Text, 1),
        },
        RowId: "savings_account_id",
        ExportName: k.Noun + " Transactions",
        Open: k.IsRecurring ? "recurring" : "fixed");

    /// <summary>
    /// Static fields built once from the shared Transactions template.
    /// </summary>
    public static readonly SearchSpec FixedTransactions = Transactions(DepositKind.Fixed);
    public static readonly SearchSpec RecurringTransactions = Transactions(DepositKind.Recurring);

    /// <summary>
    /// Ids 0 to 3 are the period units offered for a deposit term. ApplicationBody falls back to id
    /// 2 (labelled "Months" here) when no unit is chosen.
    /// </summary>
    public static readonly IReadOnlyList<Option> PeriodFrequencies =
    [
        new(0, "Days"), new(1, "Weeks"), new(2, "Months"), new(3, "Years"),
    ];

    // ---- Details ----

    public static async Task<DepositAccount> DepositAccountAsync(this LedgerApi api, DepositKind k, long id) =>
        Account(id, await api.GetAsync($"{k.Path}/{id}?associations=transactions&template=true"));

    /// <summary>
    /// Reads an account response into a DepositAccount. Every property is probed with
    /// TryGetProperty and a ValueKind check, so a missing or wrongly typed field gives a null or
    /// empty value instead of an exception. The id, transaction ids and Refs ids are the
    /// exceptions, because they use GetProperty.
    /// </summary>
    internal static DepositAccount Account(long id, JsonElement a)
    {
        // When status or summary is missing this yields a default (Undefined) element. S and the
        // later Object checks then treat it as absent rather than throwing.
        var status = a.TryGetProperty("status", out var s) ? s : default;
        var summary = a.TryGetProperty("summary", out var su) ? su : default;

        // Term, e.g. "12 Months" - the period and its unit are two scalars on the account
        // and the summary carries neither.
        string? term = null;
        // Example: depositPeriod 12 with depositPeriodFrequency.value "Months" gives "12 Months".
        // Without the unit object, the unit is the empty string.
        if (a.TryGetProperty("depositPeriod", out var periodEl) && periodEl.ValueKind == JsonValueKind.Number)
        {
            var unit = a.TryGetProperty("depositPeriodFrequency", out var f) ? S(f, "value") : "";
            term = $"{periodEl.GetInt32()} {unit}";
        }

        // Local formatter for top-level numbers. It uses N0, so 250000.4 shows as "250,000" under
        // a culture with comma grouping, and non-numbers come back as null. Inside this method it
        // hides the two-argument static Num.
        string? Num(string n) =>
            a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDecimal().ToString("N0")
                : null;

        string? Date(string n) => a.TryGetProperty(n, out var v) ? Display.Date(v) : null;

        // Each row whose value is null or empty is dropped by the Where below. That is why a fixed
        // account shows no Installment row and a recurring one shows no Deposit Amount row,
        // provided the response carries only its own kind's amount.
        var rows = new[]
        {
            ("Account Number", S(a, "accountNo")),
            ("Customer", S(a, "clientName")),
            ("Deposit Amount", Num("depositAmount")),
            ("Installment", Num("mandatoryRecommendedDepositAmount")),
            ("Term", term),
            ("Interest Rate",
                a.TryGetProperty("nominalAnnualInterestRate", out var ir) && ir.ValueKind == JsonValueKind.Number
                    ? $"{ir.GetDecimal():0.##}%"
                    : null),
            ("Maturity Amount", Num("maturityAmount")),
            ("Maturity Date", Date("maturityDate")),
            ("Balance", summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("accountBalance", out var bal)
                ? bal.GetDecimal().ToString("N0")
                : null),
            ("Submitted On", a.TryGetProperty("timeline", out var tl) && tl.TryGetProperty("submittedOnDate", out var sd) ? Display.Date(sd) : Date("submittedOnDate")),
        }.Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => KeyValuePair.Create(x.Item1, x.Item2)).ToList();

        // Reversed transactions are skipped; anything without a reversed flag, or with one that is
        // not true, is kept. Each card is titled "type, date", for example "Deposit, " followed by
        // the Display.Date text, and keeps only the Amount and Balance fields that are present.
        var txns = a.TryGetProperty("transactions", out var t) && t.ValueKind == JsonValueKind.Array
            ? t.EnumerateArray()
                .Where(x => !x.TryGetProperty("reversed", out var r) || r.ValueKind != JsonValueKind.True)
                .Select(x => new RecordCard(
                    (x.TryGetProperty("transactionType", out var tt) ? S(tt, "value") : "Transaction") + ", "
                    + (x.TryGetProperty("date", out var d) ? Display.Date(d) : ""),
                    [],
                    new (string, string)[]
                    {
                        ("Amount (UGX)", x.TryGetProperty("amount", out var am) ? am.GetDecimal().ToString("N0") : null),
                        ("Balance (UGX)", x.TryGetProperty("runningBalance", out var b) ? b.GetDecimal().ToString("N0") : null),
                    }.Where(q => q.Item2 != null).Select(q => KeyValuePair.Create(q.Item1, q.Item2)).ToList(),
                    x.GetProperty("id").GetInt64()))
                .ToList()
            : [];

        // DepositAmount prefers depositAmount and falls back to mandatoryRecommendedDepositAmount.
        // That matches the key ModifyBody writes for each kind, so the value can be fed back into
        // a modify request. The long cast truncates toward zero, so 1500.75 becomes 1500.
        return new DepositAccount(
            Id: id,
            AccountNo: S(a, "accountNo"),
            Product: S(a, "depositProductName"),
            ClientId: a.TryGetProperty("clientId", out var cId) ? cId.GetInt64() : 0,
            Client: S(a, "clientName"),
            Status: S(status, "value"),
            StatusCode: status.ValueKind == JsonValueKind.Object && status.TryGetProperty("id", out var sc) ? sc.GetInt32() : 0,
            Facts: rows,
            Transactions: txns,
            ClosureOptions: Refs(a, "onAccountClosureOptions"),
            SavingsAccounts: Refs(a, "savingsAccounts"))
        {
            Chart = ChartSlabs(a),
            DepositAmount = a.TryGetProperty("depositAmount", out var da) && da.ValueKind == JsonValueKind.Number
                ? (long)da.GetDecimal()
                : a.TryGetProperty("mandatoryRecommendedDepositAmount", out var rd) && rd.ValueKind == JsonValueKind.Number
                    ? (long)rd.GetDecimal()
                    : null,
            Period = a.TryGetProperty("depositPeriod", out var dp) && dp.ValueKind == JsonValueKind.Number ? dp.GetInt32() : null,
            PeriodFrequencyId = a.TryGetProperty("depositPeriodFrequency", out var df) && df.ValueKind == JsonValueKind.Object && df.TryGetProperty("id", out var dfi) ? dfi.GetInt64() : null,
        };
    }

    /// The product's interest chart as the account carries it - an unnamed slab list under
    /// its account chart, so each slab becomes a card rather than another ordered key
    /// column. A slab without an id of its own is keyed by its index.
    internal static IReadOnlyList<RecordCard> ChartSlabs(JsonElement a)
    {
        // Any break in the accountChart.chartSlabs path, whether a missing property or the wrong
        // JSON kind, means no chart, and the caller gets an empty list.
        if (!a.TryGetProperty("accountChart", out var ch)
            || ch.ValueKind != JsonValueKind.Object
            || !ch.TryGetProperty("chartSlabs", out var slabs)
            || slabs.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        // The Select overload with an index supplies i, which serves both as the fallback card id
        // and the "Slab n" title number.
        return slabs.EnumerateArray()
            .Select((s, i) =>
            {
                var freq = s.TryGetProperty("periodType", out var pf) ? S(pf, "value") : "";
                var from = Num(s, "fromPeriod");
                // Example: fromPeriod 1, toPeriod 12 and periodType "Months" give "1 - 12 Months".
                // With no toPeriod this becomes "1 - Any Months". Trim removes the trailing space
                // left when periodType is absent. A slab with no fromPeriod at index 2 is titled
                // "Slab 3".
                var title = from is null ? $"Slab {i + 1}" : $"{from} - {Num(s, "toPeriod") ?? "Any"} {freq}".Trim();
                // An amount range is shown only when its lower bound exists. For example, 0 and
                // 500000 give "0 - 500,000", and a missing upper bound gives "0 - Any".
                var amount = Num(s, "amountRangeFrom") is { } lo ? lo + " - " + (Num(s, "amountRangeTo") ?? "Any") : null;

                var rows = new (string, string?)[]
                {
                    ("Amount Range (UGX)", amount),
                    ("Interest Rate", Num(s, "annualInterestRate") is { } r ? r + "%" : null),
                    ("Description", S(s, "description")),
                }.Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => KeyValuePair.Create(x.Item1, x.Item2!)).ToList();

                // A numeric slab id wins. Otherwise the zero-based index is used, so ids stay
                // distinct only among slabs that have no id of their own.
                return new RecordCard(Title: title, Badges: [], Fields: rows,
                    Id: s.TryGetProperty("id", out var sid) && sid.ValueKind == JsonValueKind.Number ? sid.GetInt64() : i);
            })
            .ToList();
    }

    // ---- Instructions tab ----

    /// The deposit account's standing instructions, read with from-account type 2.
    public static async Task<IReadOnlyList<RecordCard>> DepositInstructionsAsync(this LedgerApi api, long clientId, long accountId)
    {
        // The request asks for at most 200 instructions in one call; no further pages are fetched.
        var page = await api.GetAsync($"standinginstructions?clientId={clientId}&fromAccountId={accountId}&fromAccountType=2&limit=200");
        // Accepts both a paged object with pageItems and a bare array. Anything else falls through
        // and yields an empty list below.
        var listed = page.ValueKind == JsonValueKind.Object && page.TryGetProperty("pageItems", out var items)
            ? items
            : page;
        return listed.ValueKind == JsonValueKind.Array
            ? listed.EnumerateArray().Select(i => new RecordCard(
                    Title: S(i, "name"),
                    Badges: i.TryGetProperty("status", out var st) ? new[] { S(st, "value") } : [],
                    Fields: new (string, string?)[]
                    {
                        ("To Account", i.TryGetProperty("toAccount", out var to) ? S(to, "accountNo") : null),
                        ("Amount (UGX)", i.TryGetProperty("amount", out var am) && am.ValueKind == JsonValueKind.Number
                            ? am.GetDecimal().ToString("N0") : null),
                        ("Valid From", i.TryGetProperty("validFrom", out var vf) ? Display.Date(vf) : null),
                        ("Valid Till", i.TryGetProperty("validTill", out var vt) ? Display.Date(vt) : null),
                    }.Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => KeyValuePair.Create(x.Item1, x.Item2!)).ToList(),
                    Id: i.GetProperty("id").GetInt64()))
                .ToList()
            : [];
    }

    // ---- Modify application ----

    /// The modify call's body. A recurring product's amount field is the installment; a
    /// fixed one's is the deposit amount.
    public static Dictionary<string, object?> ModifyBody(DepositKind k, long amount, int period, long frequencyId) => new()
    {
        [k.IsRecurring ? "mandatoryRecommendedDepositAmount" : "depositAmount"] = amount,
        ["depositPeriod"] = period,
        ["depositPeriodFrequencyId"] = frequencyId,
        ["locale"] = "en",
        ["dateFormat"] = DateFormat,
    };

    /// <summary>
    /// Sends ModifyBody with PUT to the account's own path. The amount lands under the key that
    /// matches the kind.
    /// </summary>
    public static Task ModifyDepositAsync(this LedgerApi api, DepositKind k, long id, long amount, int period, long frequencyId) =>
        api.PutAsync($"{k.Path}/{id}", ModifyBody(k, amount, period, frequencyId));

    // ---- Lifecycle actions ----

    /// The status-gated action strip - the transaction/lifecycle commands the detail view
    /// selects from the account's status.
    /// Deleting an account is only offered while it's still a pre-activation application.
    public static IReadOnlyList<DepositAction> ActionsFor(DepositKind k, int status, Func<string, bool>? can = null)
    {
        // Entity suffix appended to every permission string below, for example
        // "APPROVE_FIXEDDEPOSITACCOUNT".
        var e = k.IsRecurring ? "RECURRINGDEPOSITACCOUNT" : "FIXEDDEPOSITACCOUNT";
        // A local function, so each list that offers Add Charge gets its own instance.
        DepositAction Charge() => new("Add Charge", "charge", "", "", false, false, false, DepositActionKind.Charge,
            "CREATE_SAVINGSACCOUNTCHARGE");

        // The full set for status 100 (submitted and pending approval). Delete appears only here,
        // so it is offered only before approval.
        DepositAction[] list =
        [
            new("Approve", "approve", "approvedOnDate", "Approved On", false, false, false, DepositActionKind.Command, "APPROVE_" + e),
            new("Modify Application", "modify", "", "", false, false, false, DepositActionKind.Modify, "UPDATE_" + e),
            new("Reject", "reject", "rejectedOnDate", "Rejected On", true, false, false, DepositActionKind.Command, "REJECT_" + e),
            new("Withdrawn by Client", "withdrawnByApplicant", "withdrawnOnDate", "Withdrawn On", true, false, false, DepositActionKind.Command, "WITHDRAW_" + e),
            Charge(),
            new("Delete", "delete", "", "", true, false, false, DepositActionKind.Delete, "DELETE_" + e),
        ];

        // Statuses other than 100, 200, 300 and 800 (for example 600, closed) yield no actions. At
        // 300 only recurring accounts get Deposit and Withdrawal, and at 800 plain Close replaces
        // Premature Close.
        DepositAction[] actions = status switch
        {
            100 => list,
            200 =>
            [
                new("Activate", "activate", "activatedOnDate", "Activated On", false, false, false, DepositActionKind.Command, "ACTIVATE_" + e),
                new("Undo Approval", "undoapproval", "", "", false, false, false, DepositActionKind.Command, "APPROVALUNDO_" + e),
            ],
            300 => k.IsRecurring
                ? [
                    new("Deposit", "deposit", "transactionDate", "Transaction Date", false, false, true, DepositActionKind.Transaction, "DEPOSIT_" + e),
                    new("Withdrawal", "withdrawal", "transactionDate", "Transaction Date", false, false, true, DepositActionKind.Transaction, "WITHDRAWAL_" + e),
                    new("Premature Close", "prematureClose", "closedOnDate", "Closed On", true, true, false, DepositActionKind.Command, "PREMATURECLOSE_" + e),
                    new("Calculate Interest", "calculateInterest", "", "", false, false, false, DepositActionKind.Interest, "CALCULATEINTEREST_" + e),
                    new("Post Interest", "postInterest", "", "", false, false, false, DepositActionKind.Interest, "POSTINTEREST_" + e),
                    Charge(),
                    new("Undo Activation", "undoactivate", "", "", true, false, false, DepositActionKind.Command, "UNDOACTIVATE_" + e),
                ]
                : [
                    new("Premature Close", "prematureClose", "closedOnDate", "Closed On", true, true, false, DepositActionKind.Command, "PREMATURECLOSE_" + e),
                    new("Calculate Interest", "calculateInterest", "", "", false, false, false, DepositActionKind.Interest, "CALCULATEINTEREST_" + e),
                    new("Post Interest", "postInterest", "", "", false, false, false, DepositActionKind.Interest, "POSTINTEREST_" + e),
                    Charge(),
                    new("Undo Activation", "undoactivate", "", "", true, false, false, DepositActionKind.Command, "UNDOACTIVATE_" + e),
                ],
            800 =>
            [
                new("Close", "close", "closedOnDate", "Closed On", false, true, false, DepositActionKind.Command, "CLOSE_" + e),
                new("Calculate Interest", "calculateInterest", "", "", false, false, false, DepositActionKind.Interest, "CALCULATEINTEREST_" + e),
                new("Post Interest", "postInterest", "", "", false, false, false, DepositActionKind.Interest, "POSTINTEREST_" + e),
                Charge(),
            ],
            _ => [],
        };

        // With no permission check every action is returned. Otherwise an action with an empty
        // Permission always passes, and the rest pass only when can approves their permission
        // string.
        return can is null ? actions : actions.Where(a => a.Permission.Length == 0 || can(a.Permission)).ToList();
    }

    /// Runs an action on the account. Deposits and withdrawals go to the transactions
    /// endpoint; an interest action posts an empty body rather than the locale/date
    /// envelope every other command takes.
    public static Task RunDepositActionAsync(this LedgerApi api, DepositKind k, long id, DepositAction action, string date,
        long? amount = null, long? paymentTypeId = null, long? closureId = null, long? toSavingsAccountId = null, string note = "")
    {
        // Default envelope. The interest and undo branches below replace or clear it, so branch
        // order matters.
        var body = new Dictionary<string, object?> { ["locale"] = "en", ["dateFormat"] = DateFormat };
        // Actions with an empty DateField, such as Calculate Interest, send no date at all.
        if (action.DateField.Length > 0)
        {
            body[action.DateField] = date;
        }
        // A blank or whitespace-only note is left out instead of being sent as empty text.
        if (note.Trim().Length > 0)
        {
            body["note"] = note.Trim();
        }

        // Transaction actions must come with an amount. A null amount makes amount!.Value throw
        // InvalidOperationException before any request is made.
        if (action.Deposit)
        {
            body["transactionAmount"] = amount!.Value;
            if (paymentTypeId is { } p)
            {
                body["paymentTypeId"] = p;
            }
            // Deposits and withdrawals use the transactions sub-resource; every other command goes
            // to the account URL.
            return api.PostAsync($"{k.Path}/{id}/transactions?command={action.Command}", body);
        }

        if (action.Kind == DepositActionKind.Interest)
        {
            // Returns before the closure and undo steps, and sends a fresh empty dictionary, so
            // any date or note gathered above is discarded.
            return api.PostAsync($"{k.Path}/{id}?command={action.Command}", new Dictionary<string, object?>());
        }

        // Closure details are added only when the action asks for them and a closure option was
        // chosen. A target savings account is sent only alongside a closure id.
        if (action.AsksClosure && closureId is { } cl)
        {
            body["onAccountClosureId"] = cl;
            if (toSavingsAccountId is { } toId)
            {
                body["toSavingsAccountId"] = toId;
            }
        }

        // undoapproval/undoactivate send only the note.
        if (action.Command is "undoapproval" or "undoactivate")
        {
            // Clearing removes locale, dateFormat, date and closure fields alike, so these two
            // commands carry at most the trimmed note.
            body.Clear();
            if (note.Trim().Length > 0)
            {
                body["note"] = note.Trim();
            }
        }

        // activate goes through the savings accounts endpoint.
        return action.Command == "activate"
            ? api.PostAsync($"savingsaccounts/{id}?command=activate", body)
            : api.PostAsync($"{k.Path}/{id}?command={action.Command}", body);
    }

    /// <summary>
    /// Issues a DELETE on the account path; ActionsFor offers this only at status 100.
    /// </summary>
    public static Task DeleteDepositAsync(this LedgerApi api, DepositKind k, long id) =>
        api.DeleteAsync($"{k.Path}/{id}");

    public static async Task<IReadOnlyList<Option>> DepositProductsAsync(this LedgerApi api, DepositKind k)
    {
        // The product list comes from a kind-specific endpoint rather than k.Path.
        var arr = await api.GetAsync(k.IsRecurring ? "recurringdepositproducts" : "fixeddepositproducts");
        // Expects a JSON array; EnumerateArray throws InvalidOperationException for any other
        // kind, and each product must have an id.
        return arr.EnumerateArray()
            .Select(p => new Option(p.GetProperty("id").GetInt64(), S(p, "name")))
            .ToList();
    }

    /// Returns every problem with the new deposit, so the Save banner can list them all at
    /// once rather than one per press.
    public static IReadOnlyList<string> Validate(DepositKind k, NewDeposit d, DateTime today)
    {
        var problems = new List<string>();
        // Each check appends its own message instead of returning early, so one call reports every
        // problem.
        if (d.ProductId is null)
        {
            problems.Add("Product is required.");
        }
        // Only calendar dates are compared, so a SubmittedOn later today still passes, while
        // tomorrow fails.
        if (d.SubmittedOn.Date > today.Date)
        {
            problems.Add("Submitted On cannot be in the future.");
        }
        // The pattern catches both a missing amount and zero or negative values; for example, 0
        // and -5 both fail.
        if (d.Amount is null or <= 0)
        {
            problems.Add(k.IsRecurring ? "Recurring deposit amount must be more than zero." : "Deposit amount must be more than zero.");
        }
        if (d.Period is null or <= 0)
        {
            problems.Add("Deposit period must be more than zero.");
        }
        // Only recurring deposits need a first deposit date. ApplicationBody relies on this check
        // before it unwraps FirstDepositOn.
        if (k.IsRecurring && d.FirstDepositOn is null)
        {
            problems.Add("Expected first deposit date is required.");
        }
        // An empty list means the deposit can go to ApplicationBody without its null unwraps
        // throwing.
        return problems;
    }

    /// Builds the create-deposit body. Fixed and recurring share the call; the recurring RD
    /// adds its own installment amount and first-deposit date.
    public static Dictionary<string, object?> ApplicationBody(DepositKind k, NewDeposit d)
    {
        // ProductId and Period are unwrapped with !.Value, so calling this on a deposit that
        // failed Validate throws InvalidOperationException. Dates are formatted with the invariant
        // culture so they match DateFormat whatever the current culture is.
        var t = new Dictionary<string, object?>
        {
            ["clientId"] = d.ClientId,
            ["productId"] = d.ProductId!.Value,
            ["submittedOnDate"] = d.SubmittedOn.ToString(DateFormat, CultureInfo.InvariantCulture),
            ["depositPeriod"] = d.Period!.Value,
            ["depositPeriodFrequencyId"] = d.PeriodFrequency ?? 2L,
            ["locale"] = "en",
            ["dateFormat"] = DateFormat,
        };

        // Recurring applications store their amount under the installment key, the same key
        // ModifyBody uses for that kind.
        if (k.IsRecurring)
        {
            t["mandatoryRecommendedDepositAmount"] = d.Amount!.Value;
            t["recurringFrequency"] = d.RecurEvery;
            // With no recurring frequency type chosen, 2 is sent.
            t["recurringFrequencyType"] = d.RecurFrequency ?? 2L;
            // Always sent as false for recurring applications.
            t["isCalendarInherited"] = false;
            t["expectedFirstDepositOnDate"] = d.FirstDepositOn!.Value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
        else
        {
            t["depositAmount"] = d.Amount!.Value;
        }
        return t;
    }

    /// Submits the application, returning the created account's id.
    public static async Task<long> ApplyForDepositAsync(this LedgerApi api, DepositKind k, NewDeposit d)
    {
        var resp = await api.PostAsync(k.Path, ApplicationBody(k, d));
        // A response without resourceId yields 0, which callers get in place of an account id.
        return resp.TryGetProperty("resourceId", out var rid) ? rid.GetInt64() : 0;
    }


    /// POSTs ?command=calculatePrematureAmount with a projected close date, returning the
    /// maturity amount quoted at that date along with the deposit's closure-reason list
    /// and savings accounts.
    public static async Task<(long? Amount, IReadOnlyList<Option> ClosureOptions, IReadOnlyList<Option> SavingsAccounts)> PrematureAmountAsync(
        this LedgerApi api, DepositKind k, long id, string date)
    {
        // Asks the server to quote closing on the given date; the date string must follow
        // DateFormat.
        var resp = await api.PostAsync($"{k.Path}/{id}?command=calculatePrematureAmount",
            new Dictionary<string, object?> { ["closedOnDate"] = date, ["locale"] = "en", ["dateFormat"] = DateFormat });

        // Math.Round on a decimal uses banker's rounding, so 1000.5 becomes 1000 and 1001.5
        // becomes 1002. A missing or non-numeric amount gives null.
        long? amount = resp.TryGetProperty("maturityAmount", out var a) && a.ValueKind == JsonValueKind.Number
            ? (long)Math.Round(a.GetDecimal())
            : null;
        // The closure options and savings accounts come from this same response, so the close
        // dialog can fill its choices from one call.
        return (amount, Refs(resp, "onAccountClosureOptions"), Refs(resp, "savingsAccounts"));
    }

    /// <summary>
    /// Shared safe string read: a non-object element, a missing property or a non-string value all
    /// give "", never null.
    /// </summary>
    private static string S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Unlike the N0 formatting in Account, this keeps up to two decimals, so 7.25 gives "7.25" and
    /// 12000 gives "12,000". It is the two-argument version ChartSlabs calls.
    /// </summary>
    internal static string? Num(JsonElement s, string n) =>
        s.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal().ToString("#,0.##") : null;

    /// <summary>
    /// Each entry must carry a numeric id. Its label is the value text when that is non-empty,
    /// otherwise the accountNo, which lets closure reasons and savings accounts share this reader.
    /// </summary>
    private static IReadOnlyList<Option> Refs(JsonElement a, string n) =>
        a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
                .Select(o => new Option(o.GetProperty("id").GetInt64(),
                    S(o, "value") is { Length: > 0 } name ? name : S(o, "accountNo")))
                .ToList()
            : [];
}
