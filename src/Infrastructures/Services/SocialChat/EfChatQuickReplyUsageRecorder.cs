using Soldevel.BackEnd.Common;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Ghi nhận lượt dùng mẫu nhắn tin nhanh.
/// </summary>
public sealed class EfChatQuickReplyUsageRecorder : IChatQuickReplyUsageRecorder
{
    /// <summary>
    /// Holds the quick-reply repository only; this class records no usage by itself yet and exposes
    /// no members beyond its constructor.
    /// </summary>
    private readonly IRepository<ChatQuickReply> _quickReplyRepository;

    public EfChatQuickReplyUsageRecorder(IRepository<ChatQuickReply> quickReplyRepository)
    {
        _quickReplyRepository = quickReplyRepository;
    }
}
