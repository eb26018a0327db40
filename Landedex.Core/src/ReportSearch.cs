using System.Text.Json;
using static Landedex.Core.ClientsApi;
using static Landedex.Core.SavingsApi;

namespace Landedex.Core;

/// <summary>
/// The generalised search mechanism. Fineract reports declare their parameters with an `R_` prefix; unsupplied
/// ones fail as compiled user expressions ("s0 = null"), so every parameter is sent - blank filters take an
/// empty that suits their type. Result totals come from the report's Count sibling. Nothing here knows what any
/// particular report looks like: a search is one SearchSpec value, and this engine does the rest.
/// </summary>
public static class ReportSearch
{
    /// <summary>Runs a search: one page of rows, and the total match count from the Count report.</summary>
    public static async Task<SearchResult> RunSearchAsync(this LedgerApi api, SearchSpec spec, IReadOnlyDictionary<string, string> values,
        int page, int pageSize, CancellationToken ct = default)
    {
        // The offset is page times pageSize, so page is zero-based. For example, page 2 with
        // pageSize 25 asks for rows 50 to 74. The two requests are started together and run at the
        // same time, so a page costs one round trip of waiting, not two.
        var rows = api.GetAsync($"runreports/{Uri.EscapeDataString(spec.Report)}?{Query(spec, values, pageSize, page * pageSize)}", ct);
        // The Count sibling is called with the same filters as the page, so its total matches the
        // rows the user is paging through. It is always called with offset 0 and the fixed cap of
        // 5000 because it returns a single row holding the total, and paging it would skip that
        // row. Its name is the report name plus " Count", so every report this engine runs must
        // have a sibling named that way.
        var count = api.GetAsync($"runreports/{Uri.EscapeDataString(spec.Report + " Count")}?{Query(spec, values, 5000, 0)}", ct);
        // Both tasks are awaited before either Result is read, so the Result reads that follow
        // never block. If either request fails, the whole search fails and no partial page is
        // returned.
        await Task.WhenAll(rows, count);
        // The total is read from the first row's total_count. A missing column, a value that does
        // not parse as a long, or an empty Count table gives 0, because FirstOrDefault on an empty
        // sequence of long returns 0. ToString on the JsonElement covers both a number and a
        // quoted string.
        var total = Table(count.Result).Select(r => r.TryGetValue("total_count", out var c) && long.TryParse(c.ToString(), out var n) ? n : 0).FirstOrDefault();
        // The total is only a count of matches, not the rows themselves. With the defaults above
        // it can be larger than this page's row count, and also larger than the 5000 rows an
        // export brings back.
        return new SearchResult(Table(rows.Result), total);
    }

    /// <summary>The whole result set as a downloaded spreadsheet or PDF.</summary>
    public static Task<byte[]> ExportSearchAsync(this LedgerApi api, SearchSpec spec, IReadOnlyDictionary<string, string> values, bool pdf, CancellationToken ct = default)
        => api.DownloadAsync($"runreports/{Uri.EscapeDataString(spec.Report)}?{(pdf ? "exportPDF" : "exportExcel")}=true&{Query(spec, values, 5000, 0)}", ct);

    /// <summary>The query string: the spec's filters with their blanks, then the fixed parameters.</summary>
    internal static string Query(SearchSpec spec, IReadOnlyDictionary<string, string> values, int maxResults, int offset)
        => string.Join("&", spec.Filters.Select(f => f.Param + "=" + Uri.EscapeDataString(values.TryGetValue(f.Param, out var v) && v.Trim().Length > 0 ? v.Trim() : f.Empty))
            .Concat(spec.Fixed.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}"))
            .Append($"R_maxResults={maxResults}").Append($"R_offsetRows={offset}"));

    /// <summary>A cashier's transaction history: every movement of cash dated to them - load/unload in and out, with balances.</summary>
    public static SearchSpec CashierTransactions(long cashierId, string currency) => new(
        "Cashier Transactions", "Cashier Transactions Search",
        [
            new("From Date", "R_startDate", FilterKind.Date, DaysAgo: 30),
            new("To Date", "R_endDate", FilterKind.Date, DaysAgo: 0),
            new("Cash Type", "R_cashType", FilterKind.Choice, "", [("", "All"), ("Allocate Cash", "Allocate Cash"), ("Settle Cash", "Settle Cash"), ("Cash In", "Cash In"), ("Cash Out", "Cash Out")]),
        ],
        [
            new("Date", "transaction_date", ColumnKind.Date, 0.9),
            new("Type", "transaction_type", ColumnKind.Text),
            new("Account No", "account_no", ColumnKind.Text, 1.2),
            new("Customer", "client_name", ColumnKind.Text, 1.5, Bold: true),
            new("Amount", "amount", ColumnKind.Money),
            new("Narration", "narration", ColumnKind.Text, 2),
        ], "transaction_date", "Cashier Transactions")
    { Fixed = new Dictionary<string, string> { ["R_cashierId"] = cashierId.ToString(), ["R_currencyCode"] = currency } };

    /// <summary>A batch job's run history - each version that ran, when, and whether it succeeded.</summary>
    public static SearchSpec JobHistory(long jobId) => new(
        "Job Run History", "Scheduler Job History Search",
        [
            new("From Date", "R_startDate", FilterKind.Date, DaysAgo: 30),
            new("To Date", "R_endDate", FilterKind.Date, DaysAgo: 0),
            new("Status", "R_status", FilterKind.Choice, "", [("", "All"), ("Success", "Success"), ("Failed", "Failed")]),
        ],
        [
            new("Version", "version", ColumnKind.Number, 0.7),
            new("Started", "start_time", ColumnKind.Text, 1.4),
            new("Ended", "end_time", ColumnKind.Text, 1.4),
            new("Status", "status", ColumnKind.Text, 0.8),
            new("Run Type", "run_type", ColumnKind.Text),
            new("Error", "error", ColumnKind.Text, 2.5),
        ], "version", "Job Run History")
    { Fixed = new Dictionary<string, string> { ["R_jobId"] = jobId.ToString() } };

    /// <summary>One cell, formatted by its kind.</summary>
    public static string Cell(Dictionary<string, JsonElement> row, SearchColumn c)
        => row.TryGetValue(c.Column, out var v) ? c.Kind switch
        {
            ColumnKind.Money => Ugx(v),
            ColumnKind.Date => Display.Date(v),
            _ => v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "",
        } : "";

    /// <summary>A row's value for a named column, empty if absent - the stable key, in any column type.</summary>
    public static string RowKey(Dictionary<string, JsonElement> row, string column)
        => row.TryGetValue(column, out var v) ? v.ToString() : "";

    /// <summary>A row's numeric key, 0 if absent - the id of whatever the column names (loan_account_id, share_account_id, savings_account_id).</summary>
    public static long RowId(Dictionary<string, JsonElement> row, string column)
        => row.TryGetValue(column, out var v) && long.TryParse(v.ToString(), out var n) ? n : 0;

    /// <summary>The movement-history filter row every ledger account tab shares: dates, office, type, and the narrowing boxes.</summary>
    private static SearchFilter[] TransactionFilters(IReadOnlyList<(string Value, string Label)> types, bool accrualsAndReversed = true) =>
    [
        new("From Date", "R_startDate", FilterKind.Date, DaysAgo: 30),
        new("To Date", "R_endDate", FilterKind.Date, DaysAgo: 0),
        Office,
        new("Transaction Type", "R_transactionType", FilterKind.Choice, "-1", types),
        new("Account No", "R_accountNo", FilterKind.Text),
        new("Min Amount", "R_minAmount", FilterKind.Amount, "-1"),
        new("Max Amount", "R_maxAmount", FilterKind.Amount, "-1"),
        new("Client Name", "R_clientName", FilterKind.Text),
        new("Transaction ID", "R_transactionId", FilterKind.Text),
        .. accrualsAndReversed ? AccrualAndReversedFilters : [],
    ];

    /// <summary>
    /// Declared after TransactionFilters but above the static readonly specs that use it. Static
    /// field initializers run in text order, so Groups, ShareAccounts, Centres and JournalEntries,
    /// all placed below, see this value and not null. Moving it beneath any of them would put a
    /// null filter into that spec. AccrualAndReversedFilters comes after Groups, ShareAccounts,
    /// Centres and JournalEntries, which do not use it, but before SavingsTransactions and
    /// LoanTransactions, which reach it through TransactionFilters; moving it below those would hit
    /// the same null at the spread.
    /// </summary>
    private static readonly SearchFilter Office = new("Office", "R_officeId", FilterKind.Office, "-1");

    /// <summary>Client Groups - by offices with the user's scope, by status, by name or number. No amount caps: a group has no balance.</summary>
    public static readonly SearchSpec Groups = new(
        "Groups", "Groups Search",
        [
            Office,
            new("Status", "R_status", FilterKind.Choice, "-1", [("-1", "All"), ("100", "Pending"), ("300", "Active"), ("303", "Transfer in progress"), ("304", "Transfer on hold"), ("600", "Closed")]),
            new("Name", "R_name", FilterKind.Text),
            new("Group No", "R_accountNo", FilterKind.Text),
            new("External Id", "R_externalId", FilterKind.Text),
            new("Opened From", "R_fromDate", FilterKind.Date),
            new("Opened To", "R_toDate", FilterKind.Date),
        ],
        [
            new("Group No", "group_no", ColumnKind.Text, 1.2),
            new("Name", "name", ColumnKind.Text, 2, Bold: true),
            new("External Id", "external_id", ColumnKind.Text),
            new("Status", "status", ColumnKind.Text, 0.8),
            new("Office", "office_name", ColumnKind.Text),
            new("Submitted Date", "submitted_date", ColumnKind.Date),
        ], "group_id", "Groups", "group");

    /// <summary>Share Accounts - by offices with the user's scope, by account, product, status, and total shares.</summary>
    public static readonly SearchSpec ShareAccounts = new(
        "Share Accounts", "Share Accounts Search",
        [
            Office,
            new("Status", "R_status", FilterKind.Choice, "-1", [("-1", "All"), ("100", "Submitted and pending approval"), ("200", "Approved"), ("300", "Active"), ("500", "Rejected"), ("600", "Closed")]),
            new("Client Name", "R_clientName", FilterKind.Text),
            new("Account No", "R_accountNo", FilterKind.Text),
            new("Min Shares", "R_minShares", FilterKind.Amount, "-1"),
            new("Max Shares", "R_maxShares", FilterKind.Amount, "-1"),
            new("Submitted From", "R_fromDate", FilterKind.Date),
            new("Submitted To", "R_toDate", FilterKind.Date),
        ],
        [
            new("Account No", "account_no", ColumnKind.Text, 1.2),
            new("Customer", "client_name", ColumnKind.Text, 1.6, Bold: true),
            new("Office", "office_name", ColumnKind.Text),
            new("Product", "product_name", ColumnKind.Text),
            new("Status", "status", ColumnKind.Text, 0.8),
            new("Total Shares", "total_shares", ColumnKind.Number, 0.8),
            new("Submitted", "submitted_date", ColumnKind.Date),
        ], "share_account_id", "Share Accounts", "share");

    /// <summary>Centres (Fineract's Centers) - client groupings by offices, status, name or number, dated within a range.</summary>
    public static readonly SearchSpec Centres = new(
        "Centres", "Centers Search",
        [
            Office,
            new("Status", "R_status", FilterKind.Choice, "-1", [("-1", "All"), ("100", "Pending"), ("300", "Active"), ("600", "Closed")]),
            new("Name", "R_name", FilterKind.Text),
            new("Centre No", "R_accountNo", FilterKind.Text),
            new("External Id", "R_externalId", FilterKind.Text),
            new("Opened From", "R_fromDate", FilterKind.Date),
            new("Opened To", "R_toDate", FilterKind.Date),
        ],
        [
            new("Centre No", "centre_no", ColumnKind.Text, 1.2),
            new("Name", "name", ColumnKind.Text, 2, Bold: true),
            new("External Id", "external_id", ColumnKind.Text),
            new("Status", "status", ColumnKind.Text, 0.8),
            new("Office", "office_name", ColumnKind.Text),
            new("Submitted Date", "submitted_date", ColumnKind.Date),
        ], "group_id", "Centres", "centre");

    /// <summary>Journal Entries - every debit and credit posted by office, GL account, type, or transaction id within a date range.</summary>
    public static readonly SearchSpec JournalEntries = new(
        "Journal Entries", "Journal Entries Search",
        [
            new("From Date", "R_startDate", FilterKind.Date, DaysAgo: 30),
            new("To Date", "R_endDate", FilterKind.Date, DaysAgo: 0),
            Office,
            new("GL Account", "R_glAccountId", FilterKind.Lookup, "-1", Lookup: api => AccountingApi.GlAccountOptionsAsync(api)),
            new("Entry Type", "R_entryType", FilterKind.Choice, "", [("", "All"), ("Manual", "Manual"), ("System", "System")]),
            new("Transaction ID", "R_transactionId", FilterKind.Text),
        ],
        [
            new("Entry ID", "entry_id", ColumnKind.Text, 0.6),
            new("Transaction ID", "transaction_id", ColumnKind.Text, 0.9),
            new("Date", "entry_date", ColumnKind.Date, 0.9),
            new("Office", "office_name", ColumnKind.Text),
            new("GL Code", "gl_code", ColumnKind.Text, 0.6),
            new("Account", "gl_account_name", ColumnKind.Text, 1.6, Bold: true),
            new("Type", "account_type", ColumnKind.Text, 0.7),
            new("Debit", "debit", ColumnKind.Money),
            new("Credit", "credit", ColumnKind.Money),
            new("Entry Type", "entry_type", ColumnKind.Text, 0.7),
            new("Created By", "created_by", ColumnKind.Text),
        ], "transaction_id", "Journal Entries", "journal");

    /// <summary>The two checkboxes the ledger account transaction searches share: interest accruals and reversed rows.</summary>
    private static readonly SearchFilter[] AccrualAndReversedFilters =
    [
        new("Show Accruals", "R_showAccruals", FilterKind.Check, "false"),
        new("Show Reversed", "R_showReversed", FilterKind.Check, "false"),
    ];

    /// <summary>A member's savings account history - deposits, withdrawals, charges, holds, with balances.</summary>
    public static readonly SearchSpec SavingsTransactions = new(
        "Savings Transactions", "Savings Transactions Search",
        TransactionFilters([
            ("-1", "All"), ("1", "Deposit"), ("2", "Withdrawal"), ("3", "Interest Posting"), ("4", "Withdrawal Fee"),
            ("5", "Annual Fee"), ("6", "Waive Charges"), ("7", "Pay Charge"), ("8", "Dividend Payout"), ("10", "Interest Accrual"),
            ("16", "Written Off"), ("17", "Overdraft Interest"), ("18", "Withhold Tax"), ("20", "Amount Hold"), ("21", "Amount Release"),
        ]),
        [
            new("ID", "id", ColumnKind.Text, 0.9),
            new("Date", "transaction_date", ColumnKind.Date, 0.9),
            new("Type", "transaction_type", ColumnKind.Text),
            new("Account No", "account_no", ColumnKind.Text, 1.2),
            new("Customer", "client_name", ColumnKind.Text, 1.4, Bold: true),
            new("Office", "office_name", ColumnKind.Text),
            new("Amount", "amount", ColumnKind.Money),
            new("Balance", "running_balance", ColumnKind.Money),
            new("Performed By", "performed_by", ColumnKind.Text),
        ], "savings_account_id", "Savings Transactions", "savings");

    /// <summary>A member's loan account history - disbursements, repayments, accruals, charges, with the loan balance.</summary>
    public static readonly SearchSpec LoanTransactions = new(
        "Loan Transactions", "Loan Transactions Search",
        TransactionFilters([
            ("-1", "All"), ("1", "Disbursement"), ("2", "Repayment"), ("4", "Waive Interest"), ("5", "Repayment at Disbursement"),
            ("6", "Write Off"), ("8", "Recovery Repayment"), ("9", "Waive Charges"), ("10", "Accrual"), ("16", "Refund"),
            ("17", "Charge Payment"), ("23", "Goodwill Credit"), ("24", "Charge Refund"), ("25", "Chargeback"), ("26", "Charge Adjustment"),
            ("27", "Charge-off"), ("28", "Down Payment"),
        ]),
        [
            new("ID", "id", ColumnKind.Text, 0.9),
            new("Date", "transaction_date", ColumnKind.Date, 0.9),
            new("Type", "transaction_type", ColumnKind.Text),
            new("Account No", "account_no", ColumnKind.Text, 1.2),
            new("Customer", "client_name", ColumnKind.Text, 1.4, Bold: true),
            new("Office", "office_name", ColumnKind.Text),
            new("Amount", "amount", ColumnKind.Money),
            new("Loan Balance", "outstanding_balance", ColumnKind.Money),
            new("Performed By", "performed_by", ColumnKind.Text),
        ], "loan_account_id", "Loan Transactions", "loan");

    /// <summary>A member's share ledger - applications, purchases, redemptions, change of mind, with share counts.</summary>
    public static readonly SearchSpec ShareTransactions = new(
        "Share Transactions", "Share Transactions Search",
        TransactionFilters([
            ("-1", "All"), ("100", "Applied"), ("300", "Approved"), ("400", "Rejected"),
            ("500", "Purchased"), ("600", "Redeemed"), ("700", "Charge Payment"),
        ], accrualsAndReversed: false),
        [
            new("ID", "id", ColumnKind.Text, 0.9),
            new("Date", "transaction_date", ColumnKind.Date, 0.9),
            new("Type", "transaction_type", ColumnKind.Text),
            new("Account No", "account_no", ColumnKind.Text, 1.2),
            new("Customer", "client_name", ColumnKind.Text, 1.4, Bold: true),
            new("Office", "office_name", ColumnKind.Text),
            new("Shares", "total_shares", ColumnKind.Number, 0.7),
            new("Amount", "amount", ColumnKind.Money),
        ], "share_account_id", "Share Transactions", "share");
}
