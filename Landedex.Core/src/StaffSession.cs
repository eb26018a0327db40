using System;
using System.Collections.Generic;

namespace Landedex.Core
{
    /// <summary>
    /// Permissions is the only source for Can and CanRunReport, and the lookups are exact string
    /// matches, so grant names must match in case and spelling.
    /// </summary>
    public sealed record StaffSession(
        string AuthKey,
        string Tenant,
        long UserId,
        string DisplayName,
        string Email,
        string OfficeName,
        IReadOnlySet<string> Permissions,
        bool MustRenewPassword,
        // Display-only role names. Permission checks still flow
        // through Permissions.
        IReadOnlyList<string> Roles,
        string? RefreshToken = null,
        DateTimeOffset AccessExpiresAt = default)
    {
        /// <summary>
        /// ALL_FUNCTIONS_READ and REPORTING_SUPER_USER grant nothing here, only in CanRunReport.
        /// </summary>
        public bool Can(string permission) =>
            Permissions.Contains("ALL_FUNCTIONS") || Permissions.Contains(permission);

        /// <summary>
        /// A user with ALL_FUNCTIONS, ALL_FUNCTIONS_READ,
        /// REPORTING_SUPER_USER, or READ_{REPORT_NAME} can run the
        /// report.
        /// </summary>
        public bool CanRunReport(string reportName) =>
            Permissions.Contains("ALL_FUNCTIONS") ||
            Permissions.Contains("ALL_FUNCTIONS_READ") ||
            Permissions.Contains("REPORTING_SUPER_USER") ||
            Permissions.Contains("READ_" + reportName);
    }
}
