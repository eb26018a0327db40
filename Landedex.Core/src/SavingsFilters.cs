namespace Landedex.Core;

/// <summary>The filters of a savings-account list.</summary>
public sealed record SavingsFilters(
    long OfficeId = -1, int Status = -1, string AccountFor = "ALL", string ClientName = "",
    string AccountNo = "", long MinBalance = -1, long MaxBalance = -1,
    string FromDate = "", string ToDate = "");
