using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// One block of a published snapshot (a topic's or an internal news post's), frozen from the draft
/// block it came from. The snapshot is stored as JSON on the host (<c>PublishedBlocksJson</c>).
/// </summary>
public sealed record PublishedBlock(int Id, ProductBlockType BlockType, string? Title, string Payload, int SortOrder)
{
    /// <summary>
    /// Freezes a draft block: the title is normalised and a missing payload becomes empty, so two
    /// drafts that differ only there publish the same content.
    /// </summary>
    public static PublishedBlock FromDraft(int id, ProductBlockType blockType, string? title, string? payload, int sortOrder)
        => new(id, blockType, NormalizeTitle(title), payload ?? string.Empty, sortOrder);

    /// <summary>Trimmed title; blank means no title (null).</summary>
    public static string? NormalizeTitle(string? title)
        => string.IsNullOrWhiteSpace(title) ? null : title.Trim();
}
