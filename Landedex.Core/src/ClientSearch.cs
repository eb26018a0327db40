namespace Landedex.Core;

/// <summary>
/// Filters behind the Clients page — narrow to an office, a status, or a date range, and search.
/// </summary>
public sealed record ClientFilters(
    long OfficeId = -1,
    int Status = -1,
    string Search = "",
    string FromDate = "",
    string ToDate = "");

/// <summary>One client in a search result.</summary>
public sealed record ClientRow(
    long ClientId,
    string CustomerNo,
    string Name,
    string IdNo,
    string MobileNo,
    string Status,
    string Office,
    string SubmittedDate);

/// <summary>A page of clients and the total count.</summary>
public sealed record ClientPage(IReadOnlyList<ClientRow> Rows, long Total);
