/*
 * Builds the group and centre edit form specifications through one helper, so both share the same
 * name, external id and staff fields.
 */
namespace Landedex.Core;

/// <summary>Group and centre edit forms.</summary>
public static class GroupForms
{
    /// <summary>
    /// The noun labels each field and, upper-cased, forms the update code: "Center" yields
    /// UPDATE_CENTER.
    /// </summary>
    static FormSpec Edit(string noun, string path, CatalogSpec catalog) => new(noun, noun, path,
    [
        new FieldSpec(noun, "name", "Name", FieldKind.Text, true),
        new FieldSpec(noun, "externalId", "External Id", FieldKind.Text),
        new FieldSpec(noun, "staffId", "Staff", FieldKind.Choice, false, Options: "staffOptions"),
    ], catalog, "", "UPDATE_" + noun.ToUpperInvariant(), "");

    public static readonly FormSpec GroupEdit = Edit("Group", "groups", new CatalogSpec("Groups", "groups", [], null, "None yet."));
    public static readonly FormSpec CentreEdit = Edit("Center", "centers", new CatalogSpec("Centres", "centers", [], null, "None yet."));
}
