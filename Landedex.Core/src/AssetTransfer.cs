/*
 * Immutable record of one asset transfer; Pending is true only when Status is exactly "PENDING".
 */
using System.Text.Json;

namespace Landedex.Core;

public sealed record AssetTransfer(long TransferId, string Status, string OwnerExternalId, string TransferExternalId,
    string LoanAccount, string EffectiveFrom, string SettlementDate, IReadOnlyList<KeyValuePair<string, string>> Amounts)
{
    public bool Pending => Status == "PENDING";
}
