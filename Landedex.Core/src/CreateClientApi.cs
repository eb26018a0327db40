/*
 * Runs the create-client form against the ledger API: it loads the form's option lists, checks the
 * entered values, builds the request body and posts it. ClientTemplateAsync reads the client
 * template and uses Options to turn each JSON array into id and label pairs. If that template has
 * no document types, it fetches the identifier template as well. Validate and ValidateKin only
 * report messages, while Payload and KinPayload build the dictionaries that CreateClientAsync
 * sends without checking them again. The two administrative lookups return the levels and the
 * units of a level or under a parent.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

/// <summary>
/// Create-client workflow: template options, validation, request payload and endpoints.
/// </summary>
public static partial class CreateClientApi
{
    /// <summary>
    /// A number starting with 256 must have exactly 12 digits, so "256712345678" passes and
    /// "2567123" fails. The lookahead stops it from falling back to the second branch. Any other
    /// number has 8 to 15 digits, with a first digit of 1 to 9, so a leading 0 is rejected.
    /// </summary>
    [GeneratedRegex(@"^(256[0-9]{9}|(?!256)[1-9][0-9]{7,14})$")]
    private static partial Regex MobileNumber();

    /// <summary>
    /// Only the first character is tested. The unanchored '.*' lets anything follow it.
    /// </summary>
    [GeneratedRegex(@"^[A-z].*")]
    private static partial Regex Name();

    /// <summary>
    /// Needs exactly one @ with no whitespace on either side. "a@b" passes, while "a@b@c" and "a
    /// b@c" fail.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+$")]
    private static partial Regex EmailAddress();

    /// <summary>Template options for the create-client form.</summary>
    public static async Task<ClientTemplate> ClientTemplateAsync(this LedgerApi api, CancellationToken ct = default)
    {
        var t = await api.GetAsync("clients/template", ct);
        // Document types fall back to the identifier template when the
        // client template has none.
        var docTypes = Options(t, "allowedDocumentTypes");
        if (docTypes.Count == 0)
            docTypes = Options(await api.GetAsync("clients/0/identifiers/template", ct), "allowedDocumentTypes");

        // Family-member lists are nested one level down. When that object is missing, every family
        // list is empty rather than an error.
        IReadOnlyList<Option> FamilyOptions(string name) =>
            t.TryGetProperty("familyMemberOptions", out var family) ? Options(family, name) : Array.Empty<Option>();

        // Staff entries take their label from displayName, and every other list uses name.
        return new ClientTemplate(
            Options(t, "officeOptions"),
            Options(t, "staffOptions", "displayName"),
            Options(t, "genderOptions"),
            Options(t, "sourceOfIncomeOptions"),
            Options(t, "maritalStatusOptions"),
            docTypes,
            Options(t, "clientNonPersonMainBusinessLineOptions"),
            FamilyOptions("relationshipIdOptions"),
            FamilyOptions("genderIdOptions"),
            FamilyOptions("professionIdOptions"),
            FamilyOptions("maritalStatusIdOptions"));
    }

    /// <summary>
    /// Validates the client form. Returns label → message; empty means the form is valid.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Validate(NewClient c)
    {
        // Keys are the form labels. Assigning through the indexer keeps at most one message per
        // label.
        var errors = new Dictionary<string, string>();
        if (c.OfficeId is null) errors["Office"] = "Office is required";

        // A legal form of 1 is the person form. Any other value takes the non-person branch.
        if (c.LegalFormId == 1)
        {
            CheckName(errors, "Surname", c.Surname, required: true);
            CheckName(errors, "Given Name", c.GivenName, required: true);
            CheckName(errors, "Other Names", c.OtherNames, required: false);

            // The specify-other check runs only once a marital status is chosen, so the
            // missing-status message takes precedence.
            if (c.MaritalStatusId is null)
                errors["Marital Status"] = "Marital Status is required";
            else if (c.MaritalIsOther && string.IsNullOrWhiteSpace(c.MaritalOther))
                errors["Specify Marital Status"] = "Specify Marital Status is required";
        }
        else
        {
            CheckName(errors, "Name", c.FullName, required: true);
            if (c.BusinessLineIsOther && string.IsNullOrWhiteSpace(c.BusinessLineOther))
                errors["Specify Main Business Line"] = "Specify Main Business Line is required";
        }

        // Only null or "" fails here, and the date format is not checked.
        if (string.IsNullOrEmpty(c.DateOfBirth)) errors["Date of Birth"] = "Date of Birth is required";

        // The number is not trimmed, so " 256712345678" fails the pattern.
        if (string.IsNullOrEmpty(c.MobileNo)) errors["Mobile Number"] = "Mobile Number is required";
        else if (!MobileNumber().IsMatch(c.MobileNo)) errors["Mobile Number"] = "Enter a valid mobile number";

        // Email is optional. It must not be null, because Length is read directly, and a
        // whitespace-only value fails the pattern.
        if (c.Email.Length > 0 && !EmailAddress().IsMatch(c.Email))
            errors["Email Address"] = "Enter a valid email address";

        if (c.SourceOfIncomeId is null) errors["Source of Income"] = "Source of Income is required";
        // This runs even when no source of income is selected, so both income messages can appear
        // together.
        if (c.IncomeIsOther && string.IsNullOrWhiteSpace(c.IncomeOther))
            errors["Specify Source of Income"] = "Specify Source of Income is required";

        if (string.IsNullOrWhiteSpace(c.Address)) errors["Address Line"] = "Address Line is required";

        if (string.IsNullOrEmpty(c.SubmittedOn)) errors["Submitted On"] = "Submitted On is required";
        if (c.DocumentTypeId is null) errors["Document Type"] = "Document Type is required";
        if (string.IsNullOrWhiteSpace(c.DocumentKey)) errors["ID Number"] = "ID Number is required";

        return errors;
    }

    /// <summary>Validates one kin row. Empty list means valid.</summary>
    public static IReadOnlyList<string> ValidateKin(NewKin k)
    {
        // Messages carry no field labels and always come in this fixed field order.
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(k.FirstName)) errors.Add("Given Name is required");
        if (string.IsNullOrWhiteSpace(k.LastName)) errors.Add("Surname is required");
        if (k.Age is null) errors.Add("Age is required");
        if (k.RelationshipId is null) errors.Add("Relationship is required");
        if (k.GenderId is null) errors.Add("Gender is required");
        if (k.Email.Length > 0 && !EmailAddress().IsMatch(k.Email))
            errors.Add("Enter a valid email address");
        return errors;
    }

    /// One kin entry as a familyMembers payload.
    internal static Dictionary<string, object?> KinPayload(NewKin k)
    {
        // The required fields are always present, even when null. The optional ones are added
        // below only when they have a value.
        var body = new Dictionary<string, object?>
        {
            ["firstName"] = k.FirstName.Trim(),
            ["lastName"] = k.LastName.Trim(),
            ["age"] = k.Age,
            ["isDependent"] = k.IsDependent,
            ["relationshipId"] = k.RelationshipId,
            ["genderId"] = k.GenderId,
            ["dateFormat"] = "yyyy-MM-dd",
            ["locale"] = "en",
        };
        // Blank optional strings are left out entirely rather than sent as empty, and kept values
        // are trimmed.
        void Add(string key, string value) { if (value.Trim().Length > 0) body[key] = value.Trim(); }
        Add("middleName", k.MiddleName);
        Add("qualification", k.Qualification);
        Add("mobileNumber", k.MobileNumber);
        Add("email", k.Email);
        Add("dateOfBirth", k.DateOfBirth);
        // Unlike relationshipId and genderId, null optional ids are omitted instead of being sent
        // as null.
        if (k.ProfessionId is not null) body["professionId"] = k.ProfessionId;
        if (k.MaritalStatusId is not null) body["maritalStatusId"] = k.MaritalStatusId;
        return body;
    }

    /// <summary>
    /// Builds the client body with no validation, so an unchecked form is sent as it stands. The
    /// external id is passed through unchanged.
    /// </summary>
    internal static Dictionary<string, object?> Payload(NewClient c, string externalId)
    {
        // The date of birth and mobile number go out exactly as entered, untrimmed. The client is
        // always created inactive and non-staff, with a single identifier.
        var body = new Dictionary<string, object?>
        {
            ["officeId"] = c.OfficeId, ["legalFormId"] = c.LegalFormId,
            ["isStaff"] = false, ["active"] = false,
            ["dateOfBirth"] = c.DateOfBirth, ["mobileNo"] = c.MobileNo,
            ["sourceOfIncomeId"] = c.SourceOfIncomeId,
            ["addressFreeText"] = c.Address.Trim(),
            ["submittedOnDate"] = c.SubmittedOn,
            ["externalId"] = externalId,
            ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en",
            ["identifiers"] = new[] { new { documentTypeId = c.DocumentTypeId, documentKey = c.DocumentKey.Trim() } },
        };

        // maritalStatusId is always set for persons, even when null. Middle name and gender are
        // added only when present.
        if (c.LegalFormId == 1) // person
        {
            body["lastname"] = c.Surname.Trim();
            body["firstname"] = c.GivenName.Trim();
            body["maritalStatusId"] = c.MaritalStatusId;
            if (c.OtherNames.Trim().Length > 0) body["middlename"] = c.OtherNames.Trim();
            if (c.GenderId is not null) body["genderId"] = c.GenderId;
            if (c.MaritalIsOther) body["maritalStatusOther"] = c.MaritalOther.Trim();
        }
        else
        {
            body["fullname"] = c.FullName.Trim();
            // Non-person details get their own nested dateFormat and locale.
            var npd = new Dictionary<string, object?> { ["dateFormat"] = "yyyy-MM-dd", ["locale"] = "en" };
            if (c.IncorpNumber.Trim().Length > 0) npd["incorpNumber"] = c.IncorpNumber.Trim();
            if (c.BusinessLineId is not null) npd["mainBusinessLineId"] = c.BusinessLineId;
            if (c.BusinessLineIsOther) npd["mainBusinessLineOther"] = c.BusinessLineOther.Trim();
            body["clientNonPersonDetails"] = npd;
        }

        // A null or empty kin list leaves out familyMembers entirely. Kin rows are not validated
        // here.
        if (c.Kin is { Count: > 0 })
            body["familyMembers"] = c.Kin.Select(KinPayload).ToList();
        if (c.IncomeIsOther) body["sourceOfIncomeOther"] = c.IncomeOther.Trim();
        if (c.AdministrativeUnitId is not null) body["administrativeUnitId"] = c.AdministrativeUnitId;
        if (c.StaffId is not null) body["staffId"] = c.StaffId;
        // The email is sent untrimmed, matching what Validate checked.
        if (c.Email.Length > 0) body["emailAddress"] = c.Email;
        return body;
    }

    /// <summary>Administrative levels, ordered by level.</summary>
    public static async Task<IReadOnlyList<AdministrativeLevel>> AdministrativeLevelsAsync(
        this LedgerApi api, CancellationToken ct = default)
    {
        // Results are sorted by level number. A JSON null label becomes "", but a missing property
        // throws.
        var json = await api.GetAsync("administrativeunits/levels", ct);
        return json.EnumerateArray()
            .Select(l => new AdministrativeLevel(
                l.GetProperty("level").GetInt32(), l.GetProperty("label").GetString() ?? ""))
            .OrderBy(l => l.Level)
            .ToList();
    }

    /// Administrative units of a level, or the children of a parent when one is given.
    public static async Task<IReadOnlyList<Option>> AdministrativeUnitsAsync(
        this LedgerApi api, long? parentId, int level, CancellationToken ct = default)
    {
        // A parent id takes precedence, and level is then ignored. For example, parentId 7 with
        // level 2 requests "administrativeunits?parentId=7".
        var json = await api.GetAsync(
            parentId is null ? $"administrativeunits?level={level}" : $"administrativeunits?parentId={parentId}", ct);
        return json.EnumerateArray()
            .Select(u => new Option(u.GetProperty("id").GetInt64(), u.GetProperty("name").GetString() ?? ""))
            .ToList();
    }

    /// <summary>POST /clients — returns the new client id.</summary>
    public static async Task<long> CreateClientAsync(
        this LedgerApi api, NewClient client, string externalId, CancellationToken ct = default)
    {
        var response = await api.PostAsync("clients", Payload(client, externalId), ct);
        // falls back to resourceId when the response has no clientId
        if (response.TryGetProperty("clientId", out var id)) return id.GetInt64();
        // If neither property is present, GetProperty throws KeyNotFoundException.
        return response.GetProperty("resourceId").GetInt64();
    }

    /// <summary>One options list from a JSON array property.</summary>
    private static IReadOnlyList<Option> Options(
        JsonElement source, string name, string label = "name")
    {
        // A missing or non-array property yields an empty list. ClientTemplateAsync relies on that
        // to detect missing document types.
        if (!source.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<Option>();
        // Each entry must have an id, or GetProperty throws. A missing label becomes "".
        return arr.EnumerateArray()
            .Select(o => new Option(
                o.GetProperty("id").GetInt64(),
                o.TryGetProperty(label, out var l) ? l.GetString() ?? "" : ""))
            .ToList();
    }

    private static void CheckName(
        Dictionary<string, string> errors, string label, string value, bool required)
    {
        var v = value.Trim();
        // An empty optional name adds nothing. A non-empty name is checked only against the
        // first-character pattern.
        if (v.Length == 0 && required) errors[label] = label + " is required";
        else if (v.Length > 0 && !Name().IsMatch(v)) errors[label] = label + " must start with a letter";
    }
}
