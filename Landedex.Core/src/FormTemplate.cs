namespace Landedex.Core;

/// <summary>
/// A form as the Account Open workflow knows one: the stock definition Fineract
/// ships, or the constituency's copy of it with its own wording.
/// </summary>
/// <param name="Id">The definition's id.</param>
/// <param name="FormType">The definition's key.</param>
/// <param name="Name">The form's name — this constituency's, where
/// it has written its own.</param>
/// <param name="Category">The group this form shows under.</param>
/// <param name="EntityType">What the form is about (<c>account</c>,
/// <c>client</c>).</param>
/// <param name="Description">What the form is for.</param>
/// <param name="Body">The body the constituency wrote, or an empty string where it
/// hasn't written one.</param>
/// <param name="Active">Whether the workflow still uses the form.</param>
/// <param name="Customised">Whether the wording is one the constituency wrote, as
/// opposed to Fineract's own form.</param>
/// <param name="Steps">Where on the account-opening pathway the form comes up;
/// <c>null</c> where none is stored, so the form never comes up.</param>
public sealed record FormTemplate(
    long Id,
    string FormType,
    string Name,
    string Category,
    string EntityType,
    string Description,
    string Body,
    bool Active,
    bool Customised,
    IReadOnlyList<string>? Steps = null)
{
    /// <summary>
    /// Whether the form comes up at the given step: only while the workflow uses
    /// the form and the step is one of its <see cref="Steps"/>.
    /// </summary>
    public bool OfferedAt(string step) => Active && Steps?.Contains(step) == true;

    /// <summary>
    /// What the form is used for: the entity type's own label where there is one,
    /// and the entity type itself where there isn't.
    /// </summary>
    public string UsedFor => FormTemplatesApi.EntityLabels.GetValueOrDefault(EntityType, EntityType);

    /// <summary>The wording's provenance: "Landedex Starter" where the constituency
    /// hasn't written the form, "Edited" where it has.</summary>
    public string Wording => Customised ? "Edited" : "Landedex Starter";

    /// <summary>Whether the form comes up in the workflow.</summary>
    public string Status => Active ? "In Use" : "Not In Use";
}
