/*
 * Maps surveys between the ledger's JSON and Survey records, in both directions. SurveyAsync
 * fetches a survey and Read turns it into a record, with the helpers S, Day and Seq putting
 * defaults in place of missing or mistyped fields. Going the other way, Validate checks the user's
 * input and Body builds the dictionary that SaveSurveyAsync posts or puts. Body expects Validate
 * to have passed first, because it parses each answer value with int.Parse. Activation is a
 * separate command call, and the Surveys spec describes the survey list's columns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Landedex.Core;

/// <summary>
/// A survey - its validity window, its questions and their answers. Activation is a command of its own.
/// </summary>
public sealed record Survey(
    long Id, string Key, string Name, string CountryCode, string Description,
    DateTime? ValidFrom, DateTime? ValidTo, IReadOnlyList<SurveyQuestion> Questions)
{
    /// <summary>Whether a survey's window covers a given day.</summary>
    public bool ActiveOn(DateTime today) =>
        ValidFrom is { } from && ValidTo is { } to && today.Date >= from.Date && today.Date <= to.Date;
}

/// <summary>Reading and writing surveys.</summary>
public static class SurveysApi
{
    /// <summary>One survey, with its questions, in order.</summary>
    public static async Task<Survey> SurveyAsync(this LedgerApi api, long id)
        => Read(await api.GetAsync($"surveys/{id}?template=true"));

    /// <summary>
    /// A missing id becomes 0 and missing text fields become "". Questions and answers are sorted
    /// by sequenceNo, and any without one sort as 0. Because OrderBy is stable, those unnumbered
    /// items keep their JSON order ahead of the numbered ones. A string answer value is kept as is,
    /// while any other kind keeps its raw JSON text, so the number 3 becomes "3". An absent value
    /// becomes "".
    /// </summary>
    internal static Survey Read(JsonElement s) => new(
        s.TryGetProperty("id", out var id) ? id.GetInt64() : 0,
        S(s, "key"), S(s, "name"), S(s, "countryCode"), S(s, "description"),
        Day(s, "validFrom"), Day(s, "validTo"),
        s.TryGetProperty("questionDatas", out var qs) && qs.ValueKind == JsonValueKind.Array
            ? qs.EnumerateArray().OrderBy(x => Seq(x)).Select(x => new SurveyQuestion(
                S(x, "key"), S(x, "text"), S(x, "description"),
                x.TryGetProperty("responseDatas", out var rs) && rs.ValueKind == JsonValueKind.Array
                    ? rs.EnumerateArray().OrderBy(Seq).Select(y => new SurveyResponse(
                            S(y, "text"),
                            y.TryGetProperty("value", out var v)
                                ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText())
                                : ""))
                        .ToList()
                    : new List<SurveyResponse>()))
                .ToList()
            : new List<SurveyQuestion>());

    /// <summary>What's wrong with a survey before it's written; empty when it's fine.</summary>
    public static IReadOnlyList<string> Validate(string key, string name, string country,
        IReadOnlyList<SurveyQuestion> questions)
    {
        // Every check runs, so the caller gets all problems at once rather than only the first.
        var problems = new List<string>();
        if (key.Trim().Length == 0) problems.Add("Key is required.");
        if (name.Trim().Length == 0) problems.Add("Name is required.");
        // The pattern allows an empty string or two letters with surrounding spaces, and the
        // length test then rejects a blank one. So " ug " passes, and Body trims and upper-cases
        // it to "UG".
        if (!Regex.IsMatch(country, @"^\s*([A-Za-z]{2})?\s*$") || country.Trim().Length == 0)
            problems.Add("Country Code is two letters, such as UG.");
        if (questions.Any(q => q.Key.Trim().Length == 0 || q.Text.Trim().Length == 0))
            problems.Add("Every question needs a key and text.");
        // A question with no answers fails. Values such as "-12" or " 7 " pass, but "12345" and
        // "1.5" fail. The four-digit limit keeps the later int.Parse in Body within range.
        if (questions.Any(q => q.Responses.Count == 0 ||
                               q.Responses.Any(r => r.Text.Trim().Length == 0 ||
                                                    !Regex.IsMatch(r.Value, @"^\s*-?\d{1,4}\s*$"))))
            problems.Add("Every answer needs text and a whole-number value of up to four digits.");
        // An empty list means the input is fine to pass on to Body.
        return problems;
    }

    /// <summary>The survey's JSON, questions in their sequence.</summary>
    public static Dictionary<string, object?> Body(string key, string name, string country, string description,
        IReadOnlyList<SurveyQuestion> questions) => new()
    {
        ["key"] = key.Trim(),
        ["name"] = name.Trim(),
        ["countryCode"] = country.Trim().ToUpperInvariant(),
        ["description"] = description.Trim(),
        ["questionDatas"] = questions.Select((q, i) => (object)new Dictionary<string, object?>
        {
            // sequenceNo is the question's one-based position in the list, so the list order is
            // what gets saved, and Read restores it from these numbers.
            ["key"] = q.Key.Trim(), ["text"] = q.Text.Trim(), ["description"] = q.Description.Trim(),
            ["sequenceNo"] = i + 1,
            ["responseDatas"] = q.Responses.Select((r, j) => (object)new Dictionary<string, object?>
            {
                // int.Parse throws on values Validate would reject, so Validate must run before
                // Body.
                ["text"] = r.Text.Trim(), ["value"] = int.Parse(r.Value.Trim()),
                ["sequenceNo"] = j + 1,
            }).ToArray(),
        }).ToArray(),
    };

    /// <summary>Saves a survey - created, or put to <paramref name="id"/>. Returns its id.</summary>
    public static async Task<long> SaveSurveyAsync(this LedgerApi api, long? id,
        Dictionary<string, object?> body)
    {
        // When an id is given, the body replaces that survey; without one, a new survey is
        // created.
        JsonElement response = id is long i ? await api.PutAsync($"surveys/{i}", body)
                                            : await api.PostAsync("surveys", body);
        // If the reply has no numeric resourceId, the given id is returned, or 0 for a create.
        return response.TryGetProperty("resourceId", out var r) && r.ValueKind == JsonValueKind.Number
            ? r.GetInt64() : (id ?? 0);
    }

    /// <summary>Activates or deactivates a survey.</summary>
    public static Task SurveyCommandAsync(this LedgerApi api, long id, bool activate)
        => api.PostAsync($"surveys/{id}?command={(activate ? "activate" : "deactivate")}",
                         new Dictionary<string, object?>());

    /// <summary>
    /// A missing or non-numeric sequenceNo counts as 0. GetInt32 throws for a number that isn't a
    /// whole Int32.
    /// </summary>
    private static int Seq(JsonElement e) =>
        e.TryGetProperty("sequenceNo", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;

    /// <summary>
    /// A day comes either as a three-element [year, month, day] array or as a string parsed with
    /// the invariant culture. Any other form, or an unparsable string, gives null.
    /// </summary>
    private static DateTime? Day(JsonElement e, string n) =>
        !e.TryGetProperty(n, out var v) ? null
        : v.ValueKind == JsonValueKind.Array && v.GetArrayLength() == 3
            ? new DateTime(v[0].GetInt32(), v[1].GetInt32(), v[2].GetInt32())
        : v.ValueKind == JsonValueKind.String &&
          DateTime.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d
        : null;

    /// <summary>
    /// A non-object element, or a property that is absent or isn't a string, gives "" rather than
    /// null.
    /// </summary>
    private static string S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // -- catalog --

    /// <summary>Surveys.</summary>
    public static readonly CatalogSpec Surveys = new(
        Title: "Surveys", Endpoint: "surveys",
        Columns:
        [
            new("Name", "name", CellKind.Text, 2),
            new("Key", "key", CellKind.Text, 1.2),
            new("Description", "description", CellKind.Text, 2.5),
            new("Country", "countryCode", CellKind.Text, 0.8),
        ],
        Detail: "surveys/{id}", Empty: "No surveys yet.", IdKey: "id");
}
