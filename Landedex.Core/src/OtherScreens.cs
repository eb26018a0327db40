namespace Landedex.Core;

/// <summary>AML Suspicious Reports.</summary>
/// <param name="Id">Report id.</param>
/// <param name="ReportedOn">Reported date (display).</param>
/// <param name="ClientId">The client's clientId (0 when unlinked).</param>
/// <param name="ClientName">Client's display name.</param>
/// <param name="Reason">Why it was reported.</param>
/// <param name="ReportedBy">Reporting user's display name.</param>
/// <param name="Exported">Whether this report has been exported.</param>
public sealed record SuspiciousReport(
    long Id, string ReportedOn, long ClientId, string ClientName, string Reason, string ReportedBy, bool Exported);

/// <summary>AML exports.</summary>
/// <param name="ExportedOn">Export date (display).</param>
/// <param name="Reference">Export reference.</param>
/// <param name="Transactions">Transaction count.</param>
/// <param name="Amount">Amount as served.</param>
/// <param name="ExportedBy">Exporting user's display name.</param>
public sealed record AmlExport(string ExportedOn, string Reference, long Transactions, string Amount, string ExportedBy);
