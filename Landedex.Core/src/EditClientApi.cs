using System.Text.Json;

namespace Landedex.Core;

/// <summary>The editable subset of a client profile (<c>ClientData</c> on the API side) — the same
/// five-tab shape as the new-client form. For a Person (<c>legalFormId</c> 1) names, gender and
/// marital status are domain-coded ids; for an Entity (2) FullName plus the incorporation number
/// and business line under <c>clientNonPersonDetails</c> are used. Dates are ISO yyyy-MM-dd (the
/// profile read returns date arrays). <c>LegalFormId</c> is carried because the API requires it on
/// the write even though changing a client's form isn't something this UI does.</summary>
public sealed record ClientForEdit(
    long Id,
    string DisplayName,
    long LegalFormId,
    string Surname, string GivenName, string OtherNames, string FullName,
    string DateOfBirth, long? GenderId,
    long? StaffId,
    string MobileNo, string Email,
    long? SourceOfIncomeId, string IncomeOther,
    long? MaritalStatusId, string MaritalOther,
    string Address,
    string? SubmittedOn = null, string IncorpNumber = "", long? BusinessLineId = null, string BusinessLineOther = "");

public static class EditClientApi
{
    /// <summary>Loads one client for the edit screen, including the profile (template, so the bank's
    /// attached additional data sections ride along) so the domain codes resolve: the source-of-income
    /// id, marital-status id and address live in <c>clientProfile</c>.</summary>
    public static async Task<ClientForEdit> ClientForEditAsync(this LedgerApi api, long id, CancellationToken ct = default)
    {
        var clientId = id;
        var c = await api.GetAsync($"clients/{id}?template=true&staffInSelectedOfficeOnly=true", ct);
        return Read(clientId, c);
    }

    /// <summary>
    /// The id is taken from the caller rather than the response, so the record always carries the
    /// id that was requested.
    /// </summary>
    internal static ClientForEdit Read(long id, JsonElement c)
    {
        // Domain-coded fields live in the additional-data section (clientProfile) on this bank
        var profile = c.TryGetProperty("clientProfile", out var p) && p.ValueKind is JsonValueKind.Object ? p : (JsonElement?)null;
        // Without a clientProfile object these fall back to "" and null, so a client with no
        // profile section loads with blank income, marital status and address instead of failing.
        string PS(string name) => profile is { } x ? S(x, name) : "";
        long? PN(string name) => profile is { } x ? N(x, name) : null;
        return new ClientForEdit(
            id,
            S(c, "displayName"),
            Nested(c, "legalForm") ?? 1L,
            S(c, "lastname"), S(c, "firstname"), S(c, "middlename"), S(c, "fullname"),
            c.TryGetProperty("dateOfBirth", out var d) && d.ValueKind is JsonValueKind.Array
                ? $"{d[0].GetInt32():D4}-{d[1].GetInt32():D2}-{d[2].GetInt32():D2}"
                : null,
            Nested(c, "gender"), N(c, "staffId"),
            S(c, "mobileNo"), S(c, "emailAddress"),
            PN("sourceOfIncomeId"), PS("sourceOfIncomeOther"),
            PN("maritalStatusId"), PS("maritalStatusOther"),
            PS("addressFreeText"),
            Timeline(c), Entity(c, "incorpNumber"), EntityId(c), Entity(c, "mainBusinessLineOther"));
    }

    /// <summary>Reuses the create form's rules; the create-only fields get placeholder values.
    /// "Other" income/marital are checked as text when chosen.</summary>
    public static IReadOnlyDictionary<string, string> Validate(ClientForEdit e, bool incomeIsOther, bool maritalIsOther)
        => CreateClientApi.Validate(new NewClient(
            1L, e.Surname, e.GivenName, e.OtherNames, e.DateOfBirth ?? "",
            e.GenderId, e.StaffId, e.MobileNo, e.Email, e.SourceOfIncomeId, e.MaritalStatusId,
            e.Address, "-", 1L, "-", e.LegalFormId, e.FullName, "", null,
            "", false, incomeIsOther, e.IncomeOther, maritalIsOther, e.MaritalOther));

    /// <summary>
    /// The body is built fresh on each call and only names the fields of the client's own legal
    /// form.
    /// </summary>
    internal static Dictionary<string, object> Payload(ClientForEdit e)
    {
        // the create rule: only what's filled goes; the API keeps untouched fields as they were
        var body = new Dictionary<string, object>
        {
            ["legalFormId"] = e.LegalFormId,
            ["mobileNo"] = e.MobileNo,
            ["emailAddress"] = e.Email.Trim(),
            ["addressFreeText"] = e.Address.Trim(),
            ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en",
            // clientNonPersonDetails is sent as an object for both legal forms
            ["clientNonPersonDetails"] = new Dictionary<string, object>(),
        };
        void Add(string key, object? value)
        {
            if (value is null) return;
            // An empty string counts as not filled, so a cleared optional field (DOB, income
            // "other" text) is left out and the API keeps the stored value rather than blanking
            // it.
            if (value is string s && s == "") return;
            body[key] = value;
        }
        Add("dateOfBirth", e.DateOfBirth); Add("submittedOnDate", e.SubmittedOn);
        Add("staffId", e.StaffId);
        Add("sourceOfIncomeId", e.SourceOfIncomeId); Add("sourceOfIncomeOther", e.IncomeOther.Trim());

        // Only legalFormId 1 is treated as a Person; any other value, not just 2, takes the Entity
        // branch and sends fullname plus clientNonPersonDetails.
        if (e.LegalFormId == 1)
        {
            // Unlike the other name fields, middlename is always sent, even when empty, so
            // clearing the other names on the form also clears them on the client.
            Add("lastname", e.Surname.Trim()); Add("firstname", e.GivenName.Trim()); body["middlename"] = e.OtherNames.Trim();
            Add("genderId", e.GenderId);
            Add("maritalStatusId", e.MaritalStatusId); Add("maritalStatusOther", e.MaritalOther.Trim());
        }
        else
        {
            Add("fullname", e.FullName.Trim());
            // The nested entity object needs its own dateFormat and locale; the top-level ones are
            // not reused for it.
            var entity = new Dictionary<string, object> { ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en" };
            if (e.IncorpNumber.Trim().Length > 0) entity["incorpNumber"] = e.IncorpNumber.Trim();
            if (e.BusinessLineId is { } businessLine) entity["mainBusinessLineId"] = businessLine;
            if (e.BusinessLineOther.Trim().Length > 0) entity["mainBusinessLineOther"] = e.BusinessLineOther.Trim();
            // This replaces the empty object set above; a Person keeps that empty object because
            // the API expects the key for both legal forms.
            body["clientNonPersonDetails"] = entity;
        }

        return body;
    }

    /// <summary>PUT of the edited client — the create endpoint's update twin.</summary>
    public static Task UpdateClientAsync(this LedgerApi api, ClientForEdit client)
        => api.PutAsync($"clients/{client.Id}", Payload(client));

    /// <summary>
    /// The submitted date arrives as a [year, month, day] array, e.g. [2023, 4, 7] becomes
    /// "2023-04-07"; any other shape gives null, and Payload then omits submittedOnDate.
    /// </summary>
    private static string? Timeline(JsonElement c)
        => c.TryGetProperty("timeline", out var t) && t.TryGetProperty("submittedOnDate", out var d) && d.ValueKind is JsonValueKind.Array
            ? $"{d[0].GetInt32():D4}-{d[1].GetInt32():D2}-{d[2].GetInt32():D2}"
            : null;
    /// <summary>
    /// A missing or non-object clientNonPersonDetails yields "", which matches the record's
    /// defaults for a Person.
    /// </summary>
    private static string Entity(JsonElement c, string name)
        => c.TryGetProperty("clientNonPersonDetails", out var e) && e.ValueKind is JsonValueKind.Object ? S(e, name) : "";
    private static long? EntityId(JsonElement c)
        => c.TryGetProperty("clientNonPersonDetails", out var e) && e.ValueKind is JsonValueKind.Object
            ? Nested(e, "mainBusinessLine") : null;

    private static string S(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// GetInt64 throws if the number has a fraction or doesn't fit in a long.
    /// </summary>
    private static long? N(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Number ? v.GetInt64() : null;
    /// <summary>
    /// Coded values such as gender and legal form arrive as objects holding an id; a bare number or
    /// string here reads as null.
    /// </summary>
    private static long? Nested(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind is JsonValueKind.Object ? N(v, "id") : null;
}
