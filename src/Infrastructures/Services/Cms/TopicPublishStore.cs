using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// Cổng dữ liệu Publish cho handler.
/// Tách khỏi handler để khẳng định được bằng unit test (mock store).
/// </summary>
public interface ITopicPublishStore
{
    /// <summary>
    /// Ghi snapshot xuất bản của topic.
    /// </summary>
    Task<bool> SavePublishedAsync(int topicId, string? publishedBlocksJson, DateTimeOffset publishedAt, int userId, string userName);

    /// <summary>
    /// Xoá các link preview đã hết hạn của topic và tạo link preview mới.
    /// </summary>
    Task AddPreviewLinkAsync(int topicId, string tokenHash, DateTimeOffset expiresAt, DateTimeOffset now, int userId, string userName);
}

public partial class TopicPublishStore : ITopicPublishStore
{
    private readonly IRepository<Topic> _topicRepository;
    private readonly IRepository<TopicPreviewLink> _previewLinkRepository;

    public TopicPublishStore(IRepository<Topic> topicRepository, IRepository<TopicPreviewLink> previewLinkRepository)
    {
        _topicRepository = topicRepository;
        _previewLinkRepository = previewLinkRepository;
    }

    /// <summary>
    /// Ghi snapshot xuất bản của topic.
    /// </summary>
    public async Task<bool> SavePublishedAsync(int topicId, string? publishedBlocksJson, DateTimeOffset publishedAt, int userId, string userName)
    {
        var topic = await _topicRepository.Query().FirstOrDefaultAsync(t => t.Id == topicId);
        if (topic == null) return false;

        topic.PublishedBlocksJson = publishedBlocksJson;
        topic.PublishedAt = publishedAt;
        topic.PublishedBy = userId;
        topic.PublishedByUserName = userName;
        topic.UpdateCommonInt(userId, userName);
        return await _topicRepository.UpdateAsync(topic) > 0;
    }

    /// <summary>
    /// Xoá các link preview đã hết hạn của topic và tạo link preview mới.
    /// </summary>
    public async Task AddPreviewLinkAsync(int topicId, string tokenHash, DateTimeOffset expiresAt, DateTimeOffset now, int userId, string userName)
    {
        // Xoá các link preview đã hết hạn của topic.
        await _previewLinkRepository.QueryAll()
            .Where(l => l.TopicId == topicId && l.ExpiresAt <= now)
            .ExecuteDeleteAsync();

        var link = new TopicPreviewLink
        {
            TopicId = topicId,
            TokenHash = tokenHash,
            ExpiresAt = expiresAt
        };
        // Audit fields are set from the caller before the insert; the now argument is used only
        // for the cleanup.
        link.UpdateCommonInt(userId, userName);
        await _previewLinkRepository.InsertAsync(link);
    }
}
