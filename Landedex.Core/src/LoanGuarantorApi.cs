using System.Globalization;

namespace Landedex.Core;

/// <summary>
/// One account of a guarantor's: its id, its name and its balance, where known.
/// Money is decimal, the way the backend sends it.
/// </summary>
public sealed record PledgeAccount(
    long Id,
    string Name,
    decimal? Balance)
{
    /// <summary>The account under its name and balance.</summary>
    public string Label => Balance is { } b ? $"{Name} · UGX {b.ToString("N0", CultureInfo.InvariantCulture)}" : Name;
}

/// <summary>
/// What the one guarantor of a loan has pledged against it: the accounts that hold the pledge and
/// the guarantor's own standing. <see cref="PledgeHeld"/> is true unless given otherwise.
/// </summary>
public sealed record GuarantorPledge(
    IReadOnlyList<PledgeAccount> Accounts,
    int Guarantees,
    decimal Guaranteed,
    int LoansInArrears,
    decimal Savings,
    bool PledgeHeld = true);
