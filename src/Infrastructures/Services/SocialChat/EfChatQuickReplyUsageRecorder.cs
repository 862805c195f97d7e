using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Ghi nhận lượt dùng mẫu nhắn tin nhanh.
/// </summary>
public sealed class EfChatQuickReplyUsageRecorder : IChatQuickReplyUsageRecorder
{
    /// <summary>
    /// The count is bumped in the database itself, so two agents using one reply at once both
    /// count.
    /// </summary>
    private readonly IRepository<ChatQuickReply> _quickReplyRepository;

    public EfChatQuickReplyUsageRecorder(IRepository<ChatQuickReply> quickReplyRepository)
    {
        _quickReplyRepository = quickReplyRepository;
    }

    public Task RecordUseAsync(int quickReplyId, DateTimeOffset usedAt)
        => _quickReplyRepository.Query()
            .Where(q => q.Id == quickReplyId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(q => q.UseCount, q => q.UseCount + 1)
                .SetProperty(q => q.LastUsedAt, usedAt));
}
