namespace Landedex.Core;

using System.Text.Json;

/// <summary>Read-only loan queries backed directly by the Fineract client endpoints no other
/// view triggers — guarantors, collateral, delinquency history, tranches/term variations, and
/// the original (pre-modification) schedule.</summary>
public static class LoanDetailsApi
{
    /// <summary>Drops empty/whitespace values, so fields only show when the underlying value
    /// actually exists (e.g. tranche principal, which can legitimately be absent).</summary>
    private static IReadOnlyList<KeyValuePair<string, string?>> Fields(
        params (string Label, string? Value)[] f) =>
        f.Where(x => !string.IsNullOrWhiteSpace(x.Value))
         .Select(x => new KeyValuePair<string, string?>(x.Label, x.Value))
         .ToList();

    /// <summary>A decimal 'Number' field (e.g. money amounts) formatted as a money figure,
    /// or null when the key is absent/not a number.</summary>
    private static string? Money(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal().ToString("N0")
            : null;

    /// <summary>A Fineract date value formatted for display. Null when the key is absent or
    /// JSON null (the API echoes every field even when it has no value).</summary>
    private static string? Date(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null ? Display.Date(v) : null;

    /// <summary>A record's own `id`, or 0 when it has none.</summary>
    private static long Id(JsonElement e)
        => e.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0;

    /// <summary>
    /// A string property's value, or "" when the element isn't an object or the key is absent, null
    /// or not a string; callers can concatenate and check Length without null tests.
    /// </summary>
    private static string? S(JsonElement e, string n)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    /// <summary>GET /v1/loans/{id}/guarantors — every guarantor on the loan, with removed
    /// ones tagged as such.</summary>
    public static async Task<IReadOnlyList<RecordCard>> GuarantorsAsync(this LedgerApi api, long loanId)
    {
        // Anything other than an array, such as an error object, yields an empty list rather than
        // throwing.
        var root = await api.GetAsync($"loans/{loanId}/guarantors");
        if (root.ValueKind != JsonValueKind.Array) return new List<RecordCard>();
        // A guarantor removed from the loan isn't deleted from Fineract; `status` false marks
        // that, and such entries are shown with a "Removed" tag.
        return root.EnumerateArray().Select(g =>
        {
            // With both names missing this trims to "", and the card falls back to the "Guarantor"
            // title.
            var n = (S(g, "firstname") + " " + S(g, "lastname")).Trim();
            return new RecordCard(
                n.Length > 0 ? n : "Guarantor",
                g.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.False
                    ? new[] { "Removed" } : Array.Empty<string>(),
                Fields(("Type", g.TryGetProperty("guarantorType", out var ty) ? S(ty, "value") : null),
                      ("Relationship", g.TryGetProperty("clientRelationshipType", out var r) ? S(r, "name") : null),
                      ("Mobile Number", Display.Phone(S(g, "mobileNumber")))),
                Id(g),
                "");
        }).ToList();
    }

    /// <summary>GET /v1/loans/{id}/guarantors/template — the relationship types offered for
    /// this loan's product (e.g. "mother", "friend").</summary>
    public static async Task<IReadOnlyList<Option>> GuarantorRelationshipsAsync(this LedgerApi api, long loanId)
    {
        // Unlike the other list queries, this one assumes an object reply and an array under the
        // key; each entry must carry a numeric id, or GetProperty/GetInt64 throws.
        var root = await api.GetAsync($"loans/{loanId}/guarantors/template");
        return root.TryGetProperty("allowedClientRelationshipTypes", out var l)
            ? l.EnumerateArray()
               .Select(o => new Option(o.GetProperty("id").GetInt64(), S(o, "name")))
               .ToList()
            : new List<Option>();
    }

    /// <summary>POST /v1/loans/{id}/guarantors. Without Savings+Amount it's a free-standing
    /// personal guarantee; with both it pledges that client's savings account instead — the
    /// caller passes whatever its own eligibility/limit check (see
    /// <see cref="GuarantorPledge"/>) decided to use.</summary>
    public static Task AddGuarantorAsync(this LedgerApi api, long loanId, long clientId,
        long? relationshipId, long? savingsId = null, long? amount = null)
    {
        // guarantorTypeId 1 is sent for every guarantor added here, with entityId naming the
        // client; "locale" accompanies the numeric amount below.
        var fields = new Dictionary<string, object?>
        {
            ["guarantorTypeId"] = 1, ["entityId"] = clientId, ["locale"] = "en",
        };
        if (relationshipId is { } rel) fields["clientRelationshipTypeId"] = rel;
        // Savings and amount are sent only as a pair; if either is null, both are left out and the
        // request is sent without a pledge.
        if (savingsId is { } acc && amount is { } amt)
        {
            fields["savingsId"] = acc;
            fields["amount"] = amt;
        }
        return api.PostAsync($"loans/{loanId}/guarantors", fields);
    }

    /// <summary>Decides what the Add-guarantor sheet offers a prospective guarantor: the
    /// savings accounts they could pledge (with each active account's live balance), their
    /// still-open guarantees elsewhere, and how many of their own loans are in arrears.</summary>
    public static async Task<GuarantorPledge> GuarantorPledgeAsync(this LedgerApi api, long loanId, long clientId)
    {
        // Three independent reads, awaited one after another; any failure aborts the whole pledge
        // lookup.
        var template = await api.GetAsync($"loans/{loanId}/guarantors/accounts/template?clientId={clientId}");
        var accounts = await api.GetAsync($"clients/{clientId}/accounts");
        var obligees = await api.GetAsync($"clients/{clientId}/obligeedetails");
        return Pledge(template, accounts, obligees);
    }

    /// <summary>
    /// Pure over the three replies, so it can be exercised without the network; every missing or
    /// mis-shaped section degrades to an empty list, zero or false.
    /// </summary>
    internal static GuarantorPledge Pledge(JsonElement template, JsonElement accounts, JsonElement obligees)
    {
        // Balances of active savings accounts only, keyed by account id; a linking option whose id
        // isn't here gets a null balance rather than 0.
        var byId = new Dictionary<long, decimal>();
        decimal liveTotal = 0m;
        if (accounts.TryGetProperty("savingsAccounts", out var sav) && sav.ValueKind == JsonValueKind.Array)
            foreach (var account in sav.EnumerateArray().Where(a => a.TryGetProperty("status", out var st)
                                                                    && st.TryGetProperty("active", out var act)
                                                                    && act.ValueKind == JsonValueKind.True))
            {
                // A missing or non-numeric balance counts as 0 but still registers the account as
                // active.
                var bal = account.TryGetProperty("accountBalance", out var v) && v.ValueKind == JsonValueKind.Number
                          ? v.GetDecimal() : 0m;
                // Accounts without an id all collapse onto key 0, so the last one wins in the map
                // while each still adds to liveTotal.
                byId[Id(account)] = bal;
                liveTotal += bal;
            }
        // The linking options decide which accounts are offered; the balance map only annotates
        // them. E.g. options {5, 9} with active balances {5: 200000} give 5 → 200000 and 9 → null.
        var opts = template.TryGetProperty("accountLinkingOptions", out var linking) && linking.ValueKind == JsonValueKind.Array
            ? linking.EnumerateArray()
               .Select(a =>
               {
                   var id = Id(a);
                   return new PledgeAccount(id,
                       (S(a, "productName") + " " + S(a, "accountNo")).Trim(),
                       byId.TryGetValue(id, out var balance) ? balance : (decimal?)null);
               })
               .ToList()
            : new List<PledgeAccount>();
        // Guarantees this client has given that are not yet fully released.
        var owing = obligees.ValueKind == JsonValueKind.Array
            ? obligees.EnumerateArray().Where(g => Amount(g, "guaranteeAmount") > Amount(g, "amountReleased")).ToList()
            : new List<JsonElement>();
        // Counts only loans whose inArrears is literally true; absent or false entries are not
        // counted.
        int loansInArrears = accounts.TryGetProperty("loanAccounts", out var loanAccounts)
                                && loanAccounts.ValueKind == JsonValueKind.Array
            ? loanAccounts.EnumerateArray().Count(l => l.TryGetProperty("inArrears", out var ia)
                                                    && ia.ValueKind == JsonValueKind.True)
            : 0;
        // Records whether the template carried a linking-options array at all, separating "no
        // accounts offered" from "template lacked the section".
        bool pledgeHeld = template.TryGetProperty("accountLinkingOptions", out var oc)
                   && oc.ValueKind == JsonValueKind.Array;
        // Outstanding per guarantee is guaranteeAmount minus amountReleased; e.g. 500000 pledged
        // with 200000 released contributes 300000. Fully released ones were filtered out above, so
        // each term is positive.
        return new GuarantorPledge(opts, owing.Count, owing.Sum(g => Amount(g, "guaranteeAmount") - Amount(g, "amountReleased")), loansInArrears, liveTotal, pledgeHeld);
    }

    /// <summary>
    /// Fineract keeps the record and marks it with status false, which GuarantorsAsync shows as
    /// "Removed".
    /// </summary>
    public static Task RemoveGuarantorAsync(this LedgerApi api, long loanId, long guarantorId)
        => api.DeleteAsync($"loans/{loanId}/guarantors/{guarantorId}");

    /// <summary>GET /v1/loans/{id}/collaterals — items/assets pledged against the loan.</summary>
    public static async Task<IReadOnlyList<RecordCard>> CollateralAsync(this LedgerApi api, long loanId)
    {
        var root = await api.GetAsync($"loans/{loanId}/collaterals");
        if (root.ValueKind != JsonValueKind.Array) return new List<RecordCard>();
        return root.EnumerateArray().Select(c =>
        {
            // A typed collateral takes its name from type.name; only without a type does the
            // item's own name apply. S returns "" when either is missing, giving the "Collateral"
            // title.
            var n = c.TryGetProperty("type", out var ty)
                ? S(ty, "name") : S(c, "name");
            return new RecordCard(
                n is { Length: > 0 } ? n : "Collateral",
                Array.Empty<string>(),
                Fields(("Value (UGX)", Money(c, "value")), ("Description", S(c, "description"))),
                Id(c),
                "");
        }).ToList();
    }

    /// <summary>GET /v1/loans/{id}/delinquencytags — every threshold the loan's crossed (and
    /// whether it's since been lifted back below it). Each `delinquencyRange` is itself
    /// a full object — the category name lives on its own `classification` field.</summary>
    public static async Task<IReadOnlyList<RecordCard>> DelinquencyHistoryAsync(this LedgerApi api, long loanId)
    {
        var root = await api.GetAsync($"loans/{loanId}/delinquencytags");
        if (root.ValueKind != JsonValueKind.Array) return new List<RecordCard>();
        return root.EnumerateArray().Select(d =>
            new RecordCard(
                d.TryGetProperty("delinquencyRange", out var r) ? S(r, "classification") : "Delinquency",
                Array.Empty<string>(),
                Fields(("Added On", Date(d, "addedOnDate")),
                      ("Lifted On", Date(d, "liftedOnDate"))),
                Id(d),
                "")).ToList();
    }

    /// <summary>GET /v1/loans/{id}?associations=multiDisburseDetails,loanTermVariations — both
    /// fetched in one request; missing associations come back as empty lists.</summary>
    public static async Task<(IReadOnlyList<RecordCard> Tranches, IReadOnlyList<RecordCard> Variations)> LoanExtrasAsync(this LedgerApi api, long loanId)
    {
        var root = await api.GetAsync($"loans/{loanId}?associations=multiDisburseDetails,loanTermVariations");
        var tranches = root.TryGetProperty("disbursementDetails", out var md) && md.ValueKind == JsonValueKind.Array
            ? md.EnumerateArray().Select(t =>
            {
                // Date returns null when the expected date is absent, leaving the title as
                // "Tranche " with a trailing space.
                var n = "Tranche " + Date(t, "expectedDisbursementDate");
                return new RecordCard(
                    n,
                    t.TryGetProperty("actualDisbursementDate", out var ad)
                    && ad.ValueKind != JsonValueKind.Null ? new[] { "Disbursed" } : Array.Empty<string>(),
                    Fields(("Principal (UGX)", Money(t, "principal")),
                          ("Disbursed On", Date(t, "actualDisbursementDate"))),
                    Id(t),
                    "");
            }).ToList()
            : new List<RecordCard>();
        // Variations without a termType get a generic title; a termType without a string value
        // gives "".
        var variations = root.TryGetProperty("loanTermVariations", out var lv) && lv.ValueKind == JsonValueKind.Array
            ? lv.EnumerateArray().Select(v =>
                new RecordCard(
                    v.TryGetProperty("termType", out var t) ? S(t, "value") : "Term Variation",
                    Array.Empty<string>(),
                    Fields(("Applies From", Date(v, "termVariationApplicableFrom")),
                          ("Value", v.TryGetProperty("decimalValue", out var dv) && dv.ValueKind == JsonValueKind.Number
                              ? dv.GetDecimal().ToString("#,##0.##########") : null),
                          ("Date Value", Date(v, "dateValue"))),
                    Id(v),
                    "")).ToList()
            : new List<RecordCard>();
        return (tranches, variations);
    }

    /// <summary>GET /v1/loans/{id}?associations=originalSchedule — the schedule as first
    /// disbursed, before any restructure replaced it; same period shape as
    /// <c>repaymentSchedule.periods</c>.</summary>
    public static async Task<IReadOnlyList<RecordCard>> OriginalScheduleAsync(this LedgerApi api, long loanId)
    {
        var root = await api.GetAsync($"loans/{loanId}?associations=originalSchedule");
        // A reply without an original schedule, e.g. a never-restructured loan, yields no cards.
        if (!root.TryGetProperty("originalSchedule", out var os)
            || os.ValueKind != JsonValueKind.Object
            || !os.TryGetProperty("periods", out var periods))
            return Array.Empty<RecordCard>();
        return periods.EnumerateArray()
            .Where(p => p.TryGetProperty("period", out _))
            .Select(p => new RecordCard(
                $"Instalment {p.GetProperty("period").GetInt32()}, {Date(p, "dueDate")}",
                Array.Empty<string>(),
                Fields(("Principal (UGX)", Money(p, "principalDue")),
                      ("Interest (UGX)", Money(p, "interestDue")),
                      ("Total (UGX)", Money(p, "totalDueForPeriod"))),
                p.GetProperty("period").GetInt32(),
                ""))
            .ToList();
    }

    /// <summary>A numeric field as a decimal, or 0 when the key is absent/not a number.</summary>
    internal static decimal Amount(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDecimal() : 0m;
}
