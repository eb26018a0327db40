/*
 * Extension methods on LedgerApi that read and change a teller's cashiers through relative REST
 * paths: a per-currency cash summary, cashier cards, staff options, adding and deleting cashiers,
 * and moving cash. Readers parse the returned JsonElement leniently and drop fields that are
 * absent or of the wrong kind. Writers post dictionaries whose dates use yyyy-MM-dd together with
 * a matching dateFormat and the "en" locale.
 */
using System.Globalization;
using System.Text.Json;

namespace Landedex.Core
{
    public static class CashiersApi
    {
        public static async Task<IReadOnlyList<KeyValuePair<string, string>>> CashierSummaryAsync(this LedgerApi api, long tellerId, long cashierId, string currency)
        {
            // The currency code is escaped so that reserved characters stay inside the single
            // query value.
            var d = await api.GetAsync($"tellers/{tellerId}/cashiers/{cashierId}/summaryandtransactions?currencyCode={Uri.EscapeDataString(currency)}");

            // A missing or non-numeric field gives "". Numbers are rounded to whole units and
            // grouped in the current culture, so 12345.6 shows as "12,346" under en-US.
            string M(string n) => d.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal().ToString("N0") : "";

            // Rows with an empty value are filtered out. A zero amount still appears as "0",
            // because only missing or non-numeric fields become "".
            return new (string k, string v)[]
            {
                ("Branch", S(d, "officeName")), ("Teller", S(d, "tellerName")), ("Cashier", S(d, "cashierName")),
                ("Net Cash (" + currency + ")", M("netCash")), ("Allocation", M("sumCashAllocation")),
                ("Settlement", M("sumCashSettlement")), ("Cash In", M("sumInwardCash")), ("Cash Out", M("sumOutwardCash"))
            }.Where(x => x.v.Length > 0).Select(x => KeyValuePair.Create(x.k, x.v)).ToList();
        }

        /// <summary>
        /// Returns "" when the property is missing, is not a string, or is JSON null.
        /// </summary>
        private static string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        public static async Task<IReadOnlyList<RecordCard>> CashiersAsync(this LedgerApi api, long tellerId)
        {
            var d = await api.GetAsync($"tellers/{tellerId}/cashiers");
            // Accepts an object that wraps a "cashiers" array, or a bare array. Any other shape
            // gives an empty list.
            var arr = d.ValueKind == JsonValueKind.Object && d.TryGetProperty("cashiers", out var c) ? c : d;
            if (arr.ValueKind != JsonValueKind.Array) return new List<RecordCard>();
            return arr.EnumerateArray().Select(x =>
            {
                // Only a literal true for isFullDay adds the "Full Day" tag. From, To and
                // Description entries are dropped when null or empty. The "id" field is read with
                // GetProperty, which throws KeyNotFoundException if it is absent.
                return new RecordCard(
                    S(x, "staffName"),
                    x.TryGetProperty("isFullDay", out var f) && f.ValueKind == JsonValueKind.True ? new[] { "Full Day" } : Array.Empty<string>(),
                    new[]
                    {
                        new KeyValuePair<string, string?>("From", x.TryGetProperty("startDate", out var s) ? Display.Date(s) : null),
                        new KeyValuePair<string, string?>("To", x.TryGetProperty("endDate", out var e) ? Display.Date(e) : null),
                        new KeyValuePair<string, string?>("Description", S(x, "description"))
                    }.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => KeyValuePair.Create(p.Key, p.Value!)).ToList(),
                    x.GetProperty("id").GetInt64(),
                    "");
            }).ToList();
        }

        public static async Task<IReadOnlyList<Option>> CashierStaffAsync(this LedgerApi api, long tellerId)
        {
            var d = await api.GetAsync($"tellers/{tellerId}/cashiers/template");
            // A response without staffOptions yields an empty list. EnumerateArray throws if
            // staffOptions is present but is not an array.
            return d.TryGetProperty("staffOptions", out var s)
                ? s.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "displayName"))).ToList()
                : new List<Option>();
        }

        /// <summary>
        /// Dates are formatted as yyyy-MM-dd in the invariant (Gregorian) calendar, matching the
        /// dateFormat sent alongside.
        /// </summary>
        public static Task AddCashierAsync(this LedgerApi api, long tellerId, long staffId, DateTime from, DateTime to, bool fullDay, string description)
            => api.PostAsync($"tellers/{tellerId}/cashiers", new Dictionary<string, object?>
            {
                ["staffId"] = staffId, ["startDate"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["endDate"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["isFullDay"] = fullDay, ["description"] = description.Trim(), ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en"
            });

        /// <summary>
        /// Deletes one cashier by its id under the given teller.
        /// </summary>
        public static Task DeleteCashierAsync(this LedgerApi api, long tellerId, long cashierId) => api.DeleteAsync($"tellers/{tellerId}/cashiers/{cashierId}");

        /// <summary>
        /// The allocate flag picks the path segment: true posts to "allocate", false to "settle".
        /// The amount is a whole-number long, the note is trimmed, and the currency defaults to
        /// "UGX".
        /// </summary>
        public static Task MoveCashAsync(this LedgerApi api, long tellerId, long cashierId, bool allocate, long amount, DateTime date, string note, string currency = "UGX")
            => api.PostAsync($"tellers/{tellerId}/cashiers/{cashierId}/{(allocate ? "allocate" : "settle")}", new Dictionary<string, object?>
            {
                ["txnAmount"] = amount, ["txnDate"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["txnNote"] = note.Trim(),
                ["currencyCode"] = currency, ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en"
            });
    }
}
