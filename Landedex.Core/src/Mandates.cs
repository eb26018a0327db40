/*
 * Records that System.Text.Json fills from an account's mandate data, with each property bound to
 * a camel-case JSON name. MandateData is the root: it holds the account's parties, its mandates
 * (each with its signers) and the signing instructions waiting on approval. The get-only
 * properties derive answers from those fields: the current debit mandate, whether the account is a
 * group, and whether an instruction is pending or has enough approvals.
 */
using System.Text.Json.Serialization;

namespace Landedex.Core;

/// <summary>One person who may act for the account.</summary>
public sealed record MandateSigner(
    [property: JsonPropertyName("clientId")] long ClientId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("consentedAt")] string ConsentedAt,
    [property: JsonPropertyName("evidence")] string Evidence)
{
    /// <summary>Whether a consent time has been recorded for this signer.</summary>
    public bool Consented { get => ConsentedAt.Length > 0; }
}

/// <summary>What the person running the account is allowed to do.</summary>
public sealed record AccountMandate(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("signingRule")] string SigningRule,
    [property: JsonPropertyName("requiredApprovals")] int RequiredApprovals,
    [property: JsonPropertyName("survivorship")] string Survivorship,
    [property: JsonPropertyName("evidence")] string Evidence,
    [property: JsonPropertyName("validFrom")] string ValidFrom,
    [property: JsonPropertyName("signers")] IReadOnlyList<MandateSigner> Signers)
{
    /// <summary>
    /// Recomputed on every read by passing this mandate's SigningRule and RequiredApprovals to
    /// MandatesApi.RuleLabel, so the label always follows those two values.
    /// </summary>
    public string RuleLabel { get => MandatesApi.RuleLabel(SigningRule, RequiredApprovals); }
}

/// <summary>A withdrawal the account has asked for, waiting on its signers.</summary>
public sealed record SigningInstruction(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("amount")] long? Amount,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("statusReason")] string? StatusReason,
    [property: JsonPropertyName("expiresAt")] string? ExpiresAt,
    [property: JsonPropertyName("createdAt")] string CreatedAt,
    [property: JsonPropertyName("createdBy")] string CreatedBy,
    [property: JsonPropertyName("requiredApprovals")] int RequiredApprovals,
    [property: JsonPropertyName("approvals")] int Approvals)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so a status of "pending" reads as not pending.
    /// </summary>
    public bool Pending { get => Status == "PENDING"; }
    /// <summary>
    /// Both conditions must hold. With 2 required, 2 or 3 approvals make a pending instruction
    /// ready, but an "APPROVED" instruction with 5 approvals is not. A pending instruction needing
    /// 0 approvals is ready at once.
    /// </summary>
    public bool Ready { get => Pending && Approvals >= RequiredApprovals; }
}

/// <summary>The picture: who is allowed to act now, and what is waiting on them.</summary>
public sealed record MandateData(
    [property: JsonPropertyName("accountType")] string AccountType,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("parties")] IReadOnlyList<AccountParty> Parties,
    [property: JsonPropertyName("mandates")] IReadOnlyList<AccountMandate> Mandates,
    [property: JsonPropertyName("canSetUp")] bool CanSetUp,
    [property: JsonPropertyName("maximumSignatories")] int MaximumSignatories,
    [property: JsonPropertyName("instructions")] IReadOnlyList<SigningInstruction> Instructions)
{
    /// <summary>
    /// Case-sensitive match, so only the exact text "GROUP" counts.
    /// </summary>
    public bool IsGroup { get => AccountType == "GROUP"; }
    /// <summary>
    /// Takes the first match in list order and ignores any later debit mandates. Only "REVOKED" is
    /// excluded, so any other status still qualifies. The result is null when there is no debit
    /// mandate or every one is revoked.
    /// </summary>
    public AccountMandate? Current { get => Mandates.FirstOrDefault(m => m.Operation == "DEBIT" && m.Status != "REVOKED"); }
}
