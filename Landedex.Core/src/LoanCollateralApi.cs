using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

/// <summary>
/// The <b>loan collateral</b> endpoints, and the cards built from their records.
///
/// A collateral holds two shapes of record at once: the value and the type, for the card; and a
/// second detail record, keyed by the collateral, that carries the land's particulars.
/// </summary>
public static partial class LoanCollateralApi
{
    /// <summary>The type names that mark land: title, plot, house, property, mailo or kibanja.</summary>
    [GeneratedRegex("land|title|plot|house|property|mailo|kibanja", RegexOptions.IgnoreCase)]
    private static partial Regex LandType();

    /// <summary>Whether a collateral type is land, to be called a title or a plot.</summary>
    public static bool IsLand(string typeName) => LandType().IsMatch(typeName);

    /// <summary>The types a collateral may be given, and the kind of tenure and registration it may take.</summary>
    public static async Task<CollateralOptions> CollateralOptionsAsync(this LedgerApi api, long loanId)
    {
        // The template and the details are requested one after the other, not at once.
        var template = await api.GetAsync($"loans/{loanId}/collaterals/template");
        var details = await api.GetAsync($"loans/{loanId}/collateral-details");
        return Options(template, details);
    }

    internal static CollateralOptions Options(JsonElement template, JsonElement details)
    {
        // A template without an allowedCollateralTypes array gives no types; an entry without a
        // name gets an empty one, but an entry without an id throws.
        static List<Option> idNames(JsonElement e) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty("allowedCollateralTypes", out var a)
            && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(o => new Option(o.GetProperty("id").GetInt64(),
                      o.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "")).ToList()
                : [];
        // Each tenure or registration option must carry both code and label, or GetProperty
        // throws.
        static IReadOnlyList<CodeOption> codes(JsonElement e, string name) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(o => new CodeOption(o.GetProperty("code").GetString() ?? "",
                      o.GetProperty("label").GetString() ?? "")).ToList()
                : new List<CodeOption>();
        // Types come from the template, while tenure and registration choices come from the
        // details endpoint.
        return new CollateralOptions(idNames(template), codes(details, "tenureOptions"), codes(details, "registrationOptions"));
    }

    /// <summary>The collaterals a loan holds, each with a card, land particulars where given.</summary>
    public static async Task<IReadOnlyList<RecordCard>> CollateralCardsAsync(this LedgerApi api, long loanId)
    {
        var list = await api.GetAsync($"loans/{loanId}/collaterals");
        var details = await api.GetAsync($"loans/{loanId}/collateral-details");
        return Cards(list, details);
    }

    internal static IReadOnlyList<RecordCard> Cards(JsonElement list, JsonElement details)
    {
        // Anything but an array, such as an error object, yields no cards.
        if (list.ValueKind != JsonValueKind.Array) return [];
        var byId = Details(details);
        return list.EnumerateArray().Select(c =>
        {
            // Every collateral must carry a numeric id, or GetInt64 throws.
            var id = c.GetProperty("id").GetInt64();
            var type = c.TryGetProperty("type", out var t) && t.TryGetProperty("name", out var n)
                ? n.GetString() ?? "Collateral" : "Collateral";
            // Where no detail record exists, d is the default JsonElement, whose ValueKind is
            // Undefined; every helper below checks for Object first, so a collateral without
            // particulars still yields a card.
            byId.TryGetValue(id, out var d);
            var tenure = Text("tenureLabel");
            // A card is "Registered" only when a registration number is present, whatever the
            // registration kind says.
            string holding = Text("registrationNumber").Length > 0 ? "Registered" : "Not Registered";
            var badges = new List<string>();
            if (tenure != null && tenure.Length > 0) badges.Add(tenure);
            badges.Add(holding);
            // A spouse's recorded consent is flagged on the card.
            if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("spouseConsent", out var s)
                && s.ValueKind == JsonValueKind.True) badges.Add("Spouse Consented");

            // The type name decides the reference label; a type such as "Freehold Title" matches,
            // so its reference reads as a title or plot number.
            var land = IsLand(type);
            var rows = new (string Key, string Value)[]
            {
                ("Market Value (UGX)", Number(c, "value")),
                ("Forced-Sale Value (UGX)", Number(d, "forcedSaleValue")),
                (land ? "Title or Plot No." : "Logbook or Serial No.", Text("reference")),
                ("Location", Text("location")),
                ("Registered Owner", Text("ownerName")),
                ("Valued On", Date("valuedOn")),
                ("Valuer", Text("valuer")),
                ("Registered As", Text("registrationKindLabel")),
                ("Registration No.", Text("registrationNumber")),
                ("Registered On", Date("registeredOn")),
                ("Description", c.TryGetProperty("description", out var desc)
                    && desc.ValueKind == JsonValueKind.String ? desc.GetString() ?? "" : ""),
            };
            // Rows with empty values are dropped, so the card shows only the particulars that were
            // given.
            var fields = rows.Where(f => f.Value.Length > 0)
                .Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).ToList();
            return new RecordCard(type, badges, fields, id);

            string Text(string name) => d.ValueKind == JsonValueKind.Object && d.TryGetProperty(name, out var x)
                && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
            // An amount reads as a whole number, written with its thousands.
            string Number(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var x)
                && x.ValueKind == JsonValueKind.Number ? x.GetDecimal().ToString("N0", CultureInfo.InvariantCulture) : "";
            // A date, sent as an array of year, month and day or as text.
            string Date(string name)
            {
                if (d.ValueKind != JsonValueKind.Object || !d.TryGetProperty(name, out var v)) return "";
                return DateText(v);
            }
        }).ToList();
    }

    /// <summary>One loan collateral, for editing: the collateral itself with its particulars to hand.</summary>
    public static async Task<CollateralRecord?> CollateralRecordAsync(this LedgerApi api, long loanId, long collateralId)
    {
        var list = await api.GetAsync($"loans/{loanId}/collaterals");
        var details = Details(await api.GetAsync($"loans/{loanId}/collateral-details"));
        // The details are fetched and parsed before this check, so both requests are made even
        // when the list is not an array.
        if (list.ValueKind != JsonValueKind.Array) return null;
        foreach (var c in list.EnumerateArray().Where(c => c.GetProperty("id").GetInt64() == collateralId))
        {
            // A missing type id reads as 0, so the record carries type 0 rather than failing.
            var type = c.TryGetProperty("type", out var t) && t.TryGetProperty("id", out var i) ? i.GetInt64() : 0;
            // the value is kept as a whole number
            var value = c.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number ? (long)v.GetDecimal() : 0;
            var description = c.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() ?? "" : "";
            return new CollateralRecord(collateralId, type, value, description,
                details.TryGetValue(collateralId, out var det) ? det : default);
        }
        return null;
    }

    /// <summary>Record a collateral with its particulars.</summary>
    public static Task AddCollateralAsync(this LedgerApi api, long loanId, CollateralInput input) =>
        api.PostAsync($"loans/{loanId}/collaterals", Body(input, editing: false));

    /// <summary>Amend a collateral's recorded particulars.</summary>
    public static Task UpdateCollateralAsync(this LedgerApi api, long loanId, long collateralId, CollateralInput input) =>
        api.PutAsync($"loans/{loanId}/collaterals/{collateralId}", Body(input, editing: true));

    /// <summary>Delete a collateral and its particulars.</summary>
    public static Task DeleteCollateralAsync(this LedgerApi api, long loanId, long collateralId) =>
        api.DeleteAsync($"loans/{loanId}/collaterals/{collateralId}");

    // The dates go as text, with the locale and the format they are written in.
    internal static Dictionary<string, object?> Body(CollateralInput i, bool editing)
    {
        // The locale and date format are sent with every body so the server reads the date strings
        // as yyyy-MM-dd.
        var body = new Dictionary<string, object?>
        {
            ["collateralTypeId"] = i.TypeId,
            ["value"] = i.Value,
            ["description"] = Text(i.Description),
            ["forcedSaleValue"] = i.ForcedSaleValue,
            ["tenure"] = Text(i.Tenure),
            ["reference"] = Text(i.Reference),
            ["location"] = Text(i.Location),
            ["ownerName"] = Text(i.OwnerName),
            ["spouseConsent"] = i.SpouseConsent,
            ["valuedOn"] = Text(i.ValuedOn),
            ["valuer"] = Text(i.Valuer),
            ["registrationKind"] = Text(i.RegistrationKind),
            ["registrationNumber"] = Text(i.RegistrationNumber),
            ["registeredOn"] = Text(i.RegisteredOn),
            ["locale"] = "en",
            ["dateFormat"] = "yyyy-MM-dd",
        };
        // Values left blank are dropped on creation and cleared on an amendment;
        // a missing spouse's consent is never sent.
        foreach (var key in body.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
        {
            // On an amendment a blank becomes an empty string so the stored value is cleared; on
            // creation it is removed. Spouse consent is removed even when editing, so a null
            // consent never overwrites a stored one.
            if (!editing || key == "spouseConsent") body.Remove(key); else body[key] = "";
        }
        return body;

        // A text particular, trimmed, or null where there is nothing to say.
        static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    /// <summary>The collateral's recorded particulars, by the collateral it belongs to.</summary>
    private static Dictionary<long, JsonElement> Details(JsonElement details) =>
        details.ValueKind == JsonValueKind.Object && details.TryGetProperty("details", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().GroupBy(d => d.GetProperty("collateralId").GetInt64()).ToDictionary(g => g.Key, g => g.First())
            : [];

    /// <summary>A date the client sends as year, month and day, or as its ISO text.</summary>
    internal static string DateText(JsonElement v) =>
        v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 3
            ? new DateTime(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32()).ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : v.ValueKind == JsonValueKind.String && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "";
}
