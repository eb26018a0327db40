/*
 * Positional records describe a provisioning run, with its journal-posted flag and reserved
 * amount, and single lines carrying office, product, category, reserved, liability and expense
 * values.
 */
namespace Landedex.Core;

public sealed record ProvisioningRun(
    long Id,
    string CreatedBy,
    string CreatedDate,
    bool JournalEntriesPosted,
    decimal Reserved);

public sealed record ProvisioningLine(
    string Office,
    string Product,
    string Category,
    decimal Reserved,
    string Liability,
    string Expense);
