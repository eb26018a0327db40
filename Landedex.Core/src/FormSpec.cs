using System.Text.Json;

namespace Landedex.Core;

/// <summary>
/// One create/edit screen for a REST resource, as inert data: <see cref="ProductForms"/> loads,
/// reads, validates and saves it, and the desktop's product form page renders it.
/// </summary>
/// <param name="Title">The screen's heading: "Create "/"Edit " + Title, or Title alone on a single-record screen.</param>
/// <param name="Entity">The noun the save confirmation names, e.g. "Loan Product Created".</param>
/// <param name="Endpoint">The resource path: POST here to create, PUT <c>{Endpoint}/{id}</c> to edit, and GET
/// <c>{Endpoint}/{id}?template=true</c> to load a record.</param>
/// <param name="Fields">The inputs, in the order they are shown.</param>
/// <param name="Catalog">The list the form belongs to; a created record is opened from it.</param>
/// <param name="CreatePermission">The permission needed to create; "" when records cannot be created here.</param>
/// <param name="UpdatePermission">The permission needed to edit; "" when records cannot be edited here.</param>
/// <param name="Template">The GET path of a new record's template: null loads <c>{Endpoint}/template</c>,
/// "" loads none (an empty object stands in). On an edit or a single-record screen a non-empty
/// Template is also loaded and its keys fill those the record lacks.</param>
/// <param name="Single">A standing single record: the screen loads and PUTs <see cref="Endpoint"/> itself, with no id.</param>
/// <param name="Locale">Whether the body carries <c>"locale":"en"</c>, which the ledger needs to parse numbers and dates.</param>
/// <param name="OnRead">Adjusts the values read from a record, after every field has been read.</param>
/// <param name="Shape">Rewrites (or replaces) the body before it is sent; a null result keeps the body as built.</param>
/// <param name="Companion">Fields saved through a resource of their own, after the record is saved.</param>
public sealed record FormSpec(
    string Title,
    string Entity,
    string Endpoint,
    IReadOnlyList<FieldSpec> Fields,
    CatalogSpec? Catalog = null,
    string CreatePermission = "",
    string UpdatePermission = "",
    string? Template = null,
    bool Single = false,
    bool Locale = false,
    Action<FormValues, JsonElement>? OnRead = null,
    Func<Dictionary<string, object?>, FormValues, Dictionary<string, object?>?>? Shape = null,
    FormCompanion? Companion = null);

/// <summary>One input of a <see cref="FormSpec"/>.</summary>
/// <param name="Section">The heading the field is shown under; fields group by their section's first occurrence.</param>
/// <param name="Key">The wire key, and the key of the field's value in <see cref="FormValues"/>.</param>
/// <param name="Label">The caption, also used in validation messages.</param>
/// <param name="Kind">How the field is edited, and the type of its value.</param>
/// <param name="Required">Whether a value is needed; checked only while <paramref name="When"/> holds.</param>
/// <param name="Options">Where the picklist comes from: a key into the template (<c>a+b</c> joins arrays,
/// <c>x.*</c> joins every array of an object), an <c>@path</c> fetched on its own, or for an
/// <see cref="FieldKind.Account"/> field the account type (<c>{type}AccountOptions</c>).</param>
/// <param name="MaxLength">The longest text allowed, after trimming.</param>
/// <param name="Default">The value (a boxed long, decimal, bool or string) used when the record has none.</param>
/// <param name="Read">The dotted path the value is read from in a loaded record, when it is not <paramref name="Key"/>.</param>
/// <param name="Fixed">Literal options, used instead of the template's.</param>
/// <param name="FixedCodes">Literal wire codes; a <see cref="FieldKind.Code"/> field pairs them index for index
/// with the <paramref name="Fixed"/> labels.</param>
/// <param name="When">Whether the field is shown for the current values; a hidden field is neither validated nor sent.</param>
public sealed record FieldSpec(
    string Section,
    string Key,
    string Label,
    FieldKind Kind,
    bool Required = false,
    string? Options = null,
    int? MaxLength = null,
    object? Default = null,
    string? Read = null,
    IReadOnlyList<Option>? Fixed = null,
    IReadOnlyList<string>? FixedCodes = null,
    Func<FormValues, bool>? When = null);

/// <summary>
/// A form's current values, by field key (ordinal, case-sensitive): a string for Text and Code, a
/// long for Integer (read from a record; the desktop's number box gives a whole decimal), a decimal
/// for Decimal and Money, a bool for Bool, a long id for Choice and Account, a
/// <c>List&lt;long&gt;</c> for Ids and Charges, a <see cref="DateTime"/> for Date, or null.
/// </summary>
public sealed class FormValues : Dictionary<string, object?>
{
    /// <summary>An empty set of values.</summary>
    public FormValues() : base(StringComparer.Ordinal) { }

    /// <summary>The id held under <paramref name="key"/>: a long, an int or a whole decimal; else null.</summary>
    public long? Id(string key) => (TryGetValue(key, out var value) ? value : null) switch
    {
        long l => l,
        int i => i,
        decimal d when d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue => (long)d,
        _ => null,
    };

    /// <summary>Whether <paramref name="key"/> holds <c>true</c>; anything else, or nothing, is false.</summary>
    public bool Is(string key) => TryGetValue(key, out var value) && value is true;
}

/// <summary>
/// Fields of a form that are kept by a resource of their own rather than the record's: the engine
/// leaves <see cref="Keys"/> out of the record's body, fills them with <see cref="Read"/> after
/// an edit's record is read, and calls <see cref="Save"/> once the record has an id.
/// </summary>
/// <param name="Keys">The field keys the companion reads and saves.</param>
/// <param name="Read">Fills the companion's keys for the record with the given id.</param>
/// <param name="Save">Saves the companion's keys for the record with the given id.</param>
public sealed record FormCompanion(
    IReadOnlyList<string> Keys,
    Func<LedgerApi, long, FormValues, Task> Read,
    Func<LedgerApi, long, FormValues, Task> Save);
