namespace Landedex.Core;

/// <summary>Ledger permission codes, named for what they allow (a session's <c>Can</c> takes them).</summary>
public static class LandedexPermissions
{
    /// <summary>Adding a charge to a loan.</summary>
    public const string ApplyLoanCharge = "CREATE_LOANCHARGE";

    /// <summary>Paying (collecting) a loan's charge.</summary>
    public const string CollectLoanCharge = "PAY_LOANCHARGE";
}
