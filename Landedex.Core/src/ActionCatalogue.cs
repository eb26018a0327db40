namespace Landedex.Core;

/// <summary>A button's presentation: which group it opens under, the Font Awesome icon for it, and whether it is destructive.</summary>
public sealed record ActionSpec(string Group, string Icon, bool Danger = false);

/// <summary>A button found on a screen, with its presentation already resolved.</summary>
public sealed record PlacedAction(string Label, ActionSpec Spec);

/// <summary>
/// How the actions-menu is shaped for each kind of record.
///
/// <para>The buttons are placed into groups a person can choose from in a fixed sequence. A button the
/// catalogue does not know is placed in a fallback group, so it is not dropped.</para>
///
/// <para>The catalogue entries are a superset: they name buttons the configuration does not always carry,
/// which is fine, because only the ones found on a record are ever shown.</para>
/// </summary>
public static class RecordActions
{
    /// <summary>
    /// Places each distinct label under its group, in the given order. Groups left empty are not returned.
    /// </summary>
    public static IReadOnlyList<(string, IReadOnlyList<PlacedAction>)> Group(
        IEnumerable<string> labels, IReadOnlyDictionary<string, ActionSpec> catalog,
        IReadOnlyList<string> order, string fallback)
    {
        // Each name in order must appear once, since ToDictionary throws on a repeated key. The
        // fallback must also be one of the names in order, otherwise byGroup[fallback] below
        // throws KeyNotFoundException as soon as a label has to fall back.
        var byGroup = order.ToDictionary(g => g, _ => new List<PlacedAction>());
        // Distinct compares labels exactly, so "Close" and "close" both stay. Within a group,
        // labels keep the order of their first appearance in the input.
        foreach (var label in labels.Distinct())
        {
            // A label missing from the catalogue gets the fallback group and the "ellipsis" icon,
            // and is never marked as Danger. A known label whose group is not in order also lands
            // in the fallback list, but it keeps its own spec, so its Group field still names the
            // group it was declared with.
            var spec = catalog.TryGetValue(label, out var known) ? known : new ActionSpec(fallback, "ellipsis");
            (byGroup.TryGetValue(spec.Group, out var list) ? list : byGroup[fallback]).Add(new PlacedAction(label, spec));
        }
        // The result follows the sequence in order, not the sequence of the labels. For example,
        // the labels "Disburse", "Foo", "Approve" with the Loan catalogue, LoanGroups and fallback
        // "Documents" give Application [Approve], then Payments [Disburse], then Documents [Foo].
        // Every g has an entry because byGroup was built from the same list.
        return order.Where(g => byGroup[g].Count > 0)
                    .Select(g => (g, (IReadOnlyList<PlacedAction>)byGroup[g]))
                    .ToList();
    }

    /// <summary>
    /// Keeps the actions whose label contains the query, ignoring case. Groups left empty are dropped;
    /// a blank query returns the groups unchanged.
    /// </summary>
    public static IReadOnlyList<(string, IReadOnlyList<PlacedAction>)> Filter(
        IReadOnlyList<(string, IReadOnlyList<PlacedAction>)> groups, string query)
    {
        // A query of only spaces trims to nothing and counts as blank. A null query throws here.
        var q = query.Trim();
        // The same list instance is handed back, not a copy.
        if (q.Length == 0)
            return groups;
        // Matching is a case-insensitive substring test on the trimmed query, so "pay" matches
        // "Make Repayment" and "Prepay Loan". Groups and actions keep their order, and each
        // surviving group gets a new list.
        return groups.Select(g => (g.Item1, (IReadOnlyList<PlacedAction>)g.Item2
                         .Where(a => a.Label.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList()))
                     .Where(g => g.Item2.Count > 0)
                     .ToList();
    }

    /// <summary>The groups a loan's actions are drawn from, in order.</summary>
    public static readonly string[] LoanGroups =
    [
        "Application", "Payments", "Guarantors and Collateral",
        "Charges and Interest", "Restructure", "Close and Write Off", "Documents",
    ];

    /// <summary>The groups an account's actions are drawn from, in order.</summary>
    public static readonly string[] AccountGroups =
    [
        "Application", "Money In and Out", "Interest and Charges",
        "Holds and Blocks", "Signatories", "Close", "Documents",
    ];

    /// <summary>The groups a client's actions are drawn from, in order.</summary>
    public static readonly string[] CustomerGroups =
    [
        "Open an Account", "Customer", "Charges and Instructions", "Documents",
    ];

    /// <summary>The loan's buttons and where each sits.</summary>
    public static readonly IReadOnlyDictionary<string, ActionSpec> Loan = new Dictionary<string, ActionSpec>
    {
        // Application
        ["Approve"] = new("Application", "check-circle"),
        ["Modify Application"] = new("Application", "pen"),
        ["Assign Loan Officer"] = new("Application", "user-tie"),
        ["Undo Approval"] = new("Application", "undo", Danger: true),
        ["Reject"] = new("Application", "ban", Danger: true),
        ["Withdrawn by Client"] = new("Application", "sign-out-alt", Danger: true),
        ["Delete"] = new("Application", "trash", Danger: true),

        // Payments
        ["Disburse"] = new("Payments", "hand-holding-usd"),
        ["Make Repayment"] = new("Payments", "coins"),
        ["Repay with Mobile Money"] = new("Payments", "mobile-screen-button"),
        ["Prepay Loan"] = new("Payments", "money-bill"),
        ["Transfer Funds"] = new("Payments", "exchange"),
        ["Recovery Payment"] = new("Payments", "donate"),
        ["Goodwill Credit"] = new("Payments", "handshake"),
        ["Payout Refund"] = new("Payments", "receipt"),
        ["Merchant Issued Refund"] = new("Payments", "receipt"),
        ["Credit Balance Refund"] = new("Payments", "money-check"),
        ["Undo Disbursal"] = new("Payments", "undo", Danger: true),

        // Guarantors and collateral
        ["View Guarantors"] = new("Guarantors and Collateral", "users"),
        ["Add Guarantor"] = new("Guarantors and Collateral", "user-plus"),
        ["Create Guarantor"] = new("Guarantors and Collateral", "user-plus"),
        ["Add Collateral"] = new("Guarantors and Collateral", "shield-alt"),

        // Charges and interest
        ["Add Loan Charge"] = new("Charges and Interest", "plus-circle"),
        ["Waive Interest"] = new("Charges and Interest", "minus-circle"),
        ["Add Interest Pause"] = new("Charges and Interest", "pause"),

        // Restructure
        ["Reschedule"] = new("Restructure", "calendar-alt"),
        ["Re-Age"] = new("Restructure", "clock"),
        ["Re-Amortize"] = new("Restructure", "calculator"),

        // Close and write off
        ["Close"] = new("Close and Write Off", "lock", Danger: true),
        ["Close as Rescheduled"] = new("Close and Write Off", "lock", Danger: true),
        ["Foreclosure"] = new("Close and Write Off", "heart-broken", Danger: true),
        ["Write Off"] = new("Close and Write Off", "times-circle", Danger: true),
        ["Charge-Off"] = new("Close and Write Off", "exclamation-triangle", Danger: true),

        // Documents
        ["Export Transactions"] = new("Documents", "file-export"),
        ["Forms"] = new("Documents", "file-signature"),
    };

    /// <summary>The savings account's buttons and where each sits.</summary>
    public static readonly IReadOnlyDictionary<string, ActionSpec> Account = new Dictionary<string, ActionSpec>
    {
        // Application
        ["Approve"] = new("Application", "check-circle"),
        ["Activate"] = new("Application", "play"),
        ["Modify Application"] = new("Application", "pen"),
        ["Assign Staff"] = new("Application", "user-tie"),
        ["Unassign Staff"] = new("Application", "user-tie", Danger: true),
        ["Undo Approval"] = new("Application", "undo", Danger: true),
        ["Undo Activation"] = new("Application", "undo", Danger: true),
        ["Reject"] = new("Application", "ban", Danger: true),
        ["Withdrawn by Client"] = new("Application", "sign-out-alt", Danger: true),
        ["Delete"] = new("Application", "trash", Danger: true),

        // Money in and out
        ["Deposit"] = new("Money In and Out", "arrow-down"),
        ["Withdrawal"] = new("Money In and Out", "arrow-up"),
        ["Withdraw"] = new("Money In and Out", "arrow-up"),
        ["Deposit with Mobile Money"] = new("Money In and Out", "mobile-screen-button"),
        ["Withdraw to Mobile Money"] = new("Money In and Out", "mobile-screen-button"),
        ["Transfer Funds"] = new("Money In and Out", "exchange"),
        ["Interbank Transfer"] = new("Money In and Out", "university"),

        // Interest and charges
        ["Add Charge"] = new("Interest and Charges", "plus-circle"),
        ["Apply Annual Fees"] = new("Interest and Charges", "calendar-check"),
        ["Calculate Interest"] = new("Interest and Charges", "calculator"),
        ["Post Interest"] = new("Interest and Charges", "chart-line"),
        ["Post Interest As On"] = new("Interest and Charges", "calendar-alt"),
        ["Enable Withhold Tax"] = new("Interest and Charges", "tag"),
        ["Disable Withhold Tax"] = new("Interest and Charges", "tag"),

        // Holds and blocks
        ["Hold Amount"] = new("Holds and Blocks", "pause"),
        ["Block Account"] = new("Holds and Blocks", "lock", Danger: true),
        ["Block Deposit"] = new("Holds and Blocks", "lock", Danger: true),
        ["Block Withdrawal"] = new("Holds and Blocks", "lock", Danger: true),
        ["Unblock Account"] = new("Holds and Blocks", "lock-open"),
        ["Unblock Deposit"] = new("Holds and Blocks", "lock-open"),
        ["Unblock Withdrawal"] = new("Holds and Blocks", "lock-open"),

        // Signatories
        ["Set Up Signatories"] = new("Signatories", "user-plus"),
        ["Signatories"] = new("Signatories", "users"),
        ["Signing Instruction"] = new("Signatories", "file-signature"),

        // Close
        ["Close"] = new("Close", "lock", Danger: true),
        ["Premature Close"] = new("Close", "stop", Danger: true),

        // Documents
        ["Export Transactions"] = new("Documents", "file-export"),
        ["Forms"] = new("Documents", "file-signature"),
    };

    /// <summary>The client's buttons and where each sits.</summary>
    public static readonly IReadOnlyDictionary<string, ActionSpec> Customer = new Dictionary<string, ActionSpec>
    {
        // Open an account
        ["New Loan Account"] = new("Open an Account", "hand-holding-usd"),
        ["New Savings Account"] = new("Open an Account", "piggy-bank"),
        ["Open Joint Account"] = new("Open an Account", "users"),
        ["New Share Account"] = new("Open an Account", "chart-line"),
        ["New Recurring Deposit Account"] = new("Open an Account", "calendar-check"),
        ["New Fixed Deposits Account"] = new("Open an Account", "lock"),

        // Apply for an account, from the customer dashboard
        ["Open Savings Account"] = new("Open an Account", "piggy-bank"),
        ["Apply for Loan"] = new("Open an Account", "hand-holding-usd"),
        ["Apply for Shares"] = new("Open an Account", "chart-line"),
        ["Apply for Fixed Deposit"] = new("Open an Account", "lock"),
        ["Apply for Recurring Deposit"] = new("Open an Account", "calendar-check"),

        // The client
        ["Edit"] = new("Customer", "edit"),
        ["Assign Staff"] = new("Customer", "user-tie"),
        ["Unassign Staff"] = new("Customer", "user-tie"),
        ["Activate"] = new("Customer", "play"),
        ["Withdraw"] = new("Customer", "sign-out-alt", Danger: true),
        ["Reject"] = new("Customer", "ban", Danger: true),
        ["Reactivate"] = new("Customer", "redo"),
        ["Undo Rejection"] = new("Customer", "undo"),
        ["Transfer Client"] = new("Customer", "exchange"),
        ["Close"] = new("Customer", "lock", Danger: true),
        ["Delete"] = new("Customer", "trash", Danger: true),

        // Charges and instructions
        ["Add Charge"] = new("Charges and Instructions", "plus-circle"),
        ["Create Collateral"] = new("Charges and Instructions", "shield-alt"),
        ["Collateral"] = new("Charges and Instructions", "shield-alt"),
        ["Update Default Savings"] = new("Charges and Instructions", "piggy-bank"),
        ["Create Standing Instructions"] = new("Charges and Instructions", "sync"),
        ["View Standing Instructions"] = new("Charges and Instructions", "list"),

        // Forms and documents
        ["Forms"] = new("Documents", "file-signature"),
        ["Upload Signature"] = new("Documents", "file-signature"),
        ["Upload Photo"] = new("Documents", "user-plus"),
        ["Capture Image"] = new("Documents", "user-plus"),
        ["Delete Signature"] = new("Documents", "trash", Danger: true),
        ["Delete Photo"] = new("Documents", "trash", Danger: true),
        ["Client Screen Reports"] = new("Documents", "file-pdf"),
        ["Export Transactions"] = new("Documents", "file-export"),
        ["Report Suspicious Activity"] = new("Documents", "exclamation-triangle"),
    };
}
