namespace Landedex.Core;

/// <summary>
/// A scan of a form the borrower already signed on paper, attached to a client
/// record (the "Signed forms" panel on the client profile).
/// </summary>
/// <param name="Id">The document's id.</param>
/// <param name="Name">The document's name.</param>
/// <param name="Description">The document's description, or "".</param>
/// <param name="FileName">The uploaded file's name, or "".</param>
/// <param name="Type">The document's MIME type, or "".</param>
public sealed record SignedFormCopy(long Id, string Name, string Description, string FileName, string Type)
{
    /// <summary>The name to show: the file's name; else Fineract's.</summary>
    public string Label => FileName.Length > 0 ? FileName : Name;
    /// <summary>Whether this is a PDF (so it can be shown inline).</summary>
    public bool IsPdf =>
        Type.Contains("pdf", StringComparison.OrdinalIgnoreCase) ||
        FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
}
