namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// Ghi trực tiếp vào UiBlockPublished / UiBlockPreviewLink, tách khỏi EF DbContext
/// vì các bảng UI block là SQL thuần (Dapper + @p0/@p1), không phải entity EF.
/// </summary>
public interface ITopicPublishStore
{
    /// <summary>
    /// The bool reports whether the row was written.
    /// </summary>
    Task<bool> SavePublishedAsync(int topicId, string publishedBlocksJson, DateTimeOffset publishedAt, int userId, string userName);
    /// <summary>
    /// Only the token hash is stored; the caller works out expiresAt and passes now so both use the
    /// same clock.
    /// </summary>
    Task AddPreviewLinkAsync(int topicId, string tokenHash, DateTimeOffset expiresAt, DateTimeOffset now, int userId, string userName);
}
