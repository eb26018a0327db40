using System.Buffers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Surplus / Deficit Appropriations, maker-checker.
///
/// An appropriation takes a year's surplus and splits it between the
/// Statutory Reserve, the Share Transfer Fund, the Education Fund and a
/// dividend. The maker proposes one, the checker approves it, and only then
/// does it post.
/// </summary>
public sealed record Appropriation(
    long Id,
    string YearEnd,
    long Surplus,
    long StatutoryReserve,
    long ShareTransferFund,
    long EducationFund,
    long Dividend,
    long? ShareProductId,
    string ShareProductName,
    string Resolution,
    string Status,
    string ProposedBy,
    string PostedBy,
    string JournalTransactionId,
    long? DividendId)
{
    /// <summary>
    /// Only the exact status "POSTED" counts as posted. Every other value is labelled Proposed.
    /// </summary>
    public bool Posted => Status == "POSTED";

    public string StatusLabel => Posted ? "Posted" : "Proposed";

    // What is left after every allocation, shown so the checker sees the
    // arithmetic rather than trusts it.
    public long Retained => Surplus - StatutoryReserve - ShareTransferFund - EducationFund - Dividend;
}

/// <summary>
/// Holds the inputs for proposing a split: the reserve as a percent with a floor, and a cap on the
/// share transfer fund. AlreadyAppropriated marks a year that already has one.
/// </summary>
public sealed record AppropriationTemplate(
    string YearEnd,
    long Surplus,
    decimal StatutoryReservePercent,
    long MinimumStatutoryReserve,
    long MaximumShareTransferFund,
    bool AlreadyAppropriated,
    IReadOnlyList<Option> ShareProducts);
