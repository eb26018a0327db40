using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// Reusable loan filters; numeric values of -1 and empty strings mean "no filter".
/// </summary>
public sealed record LoanFilters(
    long OfficeId = -1L,
    int Status = -1,
    string ClientName = "",
    string AccountNo = "",
    long MinBalance = -1L,
    long MaxBalance = -1L,
    string FromDate = "",
    string ToDate = "");

/// <summary>One loan report row.</summary>
public sealed record LoanRow(
    long LoanId,
    string AccountNo,
    string Customer,
    string Office,
    string Product,
    string Status,
    string Outstanding,
    string Submitted);

/// <summary>One paged loan report response.</summary>
public sealed record LoanPage(IReadOnlyList<LoanRow> Rows, long Total);

/// <summary>One loan repayment schedule row.</summary>
public sealed record LoanInstallment(
    string Period,
    string DueDate,
    string Principal,
    string Interest,
    string Fees,
    string Due,
    string Paid,
    string Outstanding,
    bool Complete);

/// <summary>One loan transaction row.</summary>
public sealed record LoanTransaction(
    long Id,
    string Date,
    string Type,
    string Amount,
    string Principal,
    string Interest,
    string Balance);
