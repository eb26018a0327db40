namespace Landedex.Core;

/// <summary>The latest observable state of a collection or payout, exactly as the ledger reports it,
/// together with the id of the external transfer created when one succeeded.</summary>
public sealed record MobileMoneyStatus(
    long Id, string Status, string? FailureReason, string? ProviderReference, long? TransactionId);

/// <summary>The screen change one poll produces, read once so the decision is testable without a
/// phone, a network or a wait.</summary>
public static class MobileMoneyWait
{
    /// <summary>How long the next poll is delayed.</summary>
    public static readonly TimeSpan Poll = TimeSpan.FromSeconds(3);

    /// <summary>The one bound the wait is held to: after this the screen stops waiting for a
    /// terminal state that may not come.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

    /// <summary>The first outcome the current observation reaches, given how long the wait has run.
    /// Any status other than <c>COMPLETED</c>, <c>FAILED</c> and <c>NEEDS_ATTENTION</c> keeps the
    /// screen waiting until <see cref="Limit"/> has passed.</summary>
    public static MobileMoneyOutcome Decide(string status, TimeSpan elapsed) => status switch
    {
        "COMPLETED" => MobileMoneyOutcome.Completed,
        "FAILED" => MobileMoneyOutcome.Failed,
        "NEEDS_ATTENTION" => MobileMoneyOutcome.NeedsAttention,
        _ when elapsed >= Limit => MobileMoneyOutcome.StillProcessing,
        _ => MobileMoneyOutcome.Waiting,
    };

    /// <summary>A payout to a recipient who has not proved the SIM is theirs is sent only on a second,
    /// explicit confirmation. A collection needs none, because nothing has been sent: the prompt on
    /// the handset is the confirmation. <paramref name="ownMsisdn"/> is the number of the SIM the
    /// operator is signed in on, which the ledger already stands behind.</summary>
    public static bool BlockedPayout(
        bool collection, MobileMoneyHolder? holder, string? msisdn, string? ownMsisdn) =>
        !collection && holder is { Verified: false } && msisdn != ownMsisdn;
}
