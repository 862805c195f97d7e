using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// One block of a published snapshot (a topic's or a news post's PublishedBlocksJson): what the
/// public page shows until the next publish, whatever the draft rows hold meanwhile.
/// </summary>
public sealed record PublishedBlock
{
    public int Id { get; init; }
    public ProductBlockType BlockType { get; init; }
    public string? Title { get; init; }
    public string Payload { get; init; } = string.Empty;
    public int SortOrder { get; init; }

    public static PublishedBlock FromDraft(int id, ProductBlockType blockType, string? title, string? payload, int sortOrder) => new()
    {
        Id = id,
        BlockType = blockType,
        Title = NormalizeTitle(title),
        Payload = payload ?? string.Empty,
        SortOrder = sortOrder,
    };

    /// <summary>Trimmed title; a blank one is stored as null.</summary>
    public static string? NormalizeTitle(string? title) =>
        string.IsNullOrWhiteSpace(title) ? null : title.Trim();
}
