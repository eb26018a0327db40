/*
 * Plain records carrying a support ticket, its messages and their attached files; only SupportFile
 * has logic, classing a file by its content type or its name.
 */
namespace Landedex.Core;

/// <summary>One ticket in the owner's queue.</summary>
public sealed record SupportTicket(
    string Number,
    string Reference,
    string Title,
    string Status,
    string StatusKey,
    string Category,
    string ProductArea,
    string OpenedBy,
    DateTime? Created,
    DateTime? Updated,
    DateTime? Closed);

public sealed record SupportFile(long Id, long MessageId, string Name, long Size, string ContentType)
{
    /// <summary>
    /// Either test is enough, so a file passes on its name through SupportApi.ImageExtension
    /// whatever content type it came with.
    /// </summary>
    public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                           || SupportApi.ImageExtension(Name);
    /// <summary>
    /// The content type must match exactly apart from case, while the name check only looks at the
    /// ending, so "Scan.PDF" counts.
    /// </summary>
    public bool IsPdf => ContentType.Equals("application/pdf", StringComparison.OrdinalIgnoreCase)
                         || Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
}

public sealed record SupportMessage(long Id, bool FromLandedex, string Author,
    DateTime? Created, string Body, IReadOnlyList<SupportFile> Files);
