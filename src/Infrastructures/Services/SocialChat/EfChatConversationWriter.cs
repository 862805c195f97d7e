using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>EF Core adapter for <see cref="IChatConversationWriter"/>.</summary>
public sealed class EfChatConversationWriter : IChatConversationWriter
{
    /// <summary>
    /// Writes go straight to the rows (compare-and-set), inside whatever transaction the caller
    /// opened on the same repository.
    /// </summary>
    private readonly IRepository<ChatConversation> _conversationRepository;

    public EfChatConversationWriter(IRepository<ChatConversation> conversationRepository)
    {
        _conversationRepository = conversationRepository;
    }

    /// <summary>Gán người nhận chỉ khi hội thoại còn trống chủ; trả về số dòng đổi (0 là đã có người nhận trước).</summary>
    public Task<int> ClaimAsync(int conversationId, int staffId, DateTimeOffset now)
        => _conversationRepository.Query()
            .Where(c => c.Id == conversationId && c.AssignedStaffId == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.AssignedStaffId, staffId)
                .SetProperty(c => c.AssignedAt, now)
                .SetProperty(c => c.FirstResponseAt, (DateTimeOffset?)null)
                .SetProperty(c => c.QueueAlertedAt, (DateTimeOffset?)null)
                .SetProperty(c => c.UpdatedTime, now));

    public Task MarkQueueAlertedAsync(int conversationId, DateTimeOffset now)
        => _conversationRepository.Query()
            .Where(c => c.Id == conversationId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.QueueAlertedAt, now));

    public Task MarkSlaRemindedAsync(int conversationId, DateTimeOffset now)
        => _conversationRepository.Query()
            .Where(c => c.Id == conversationId)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.SlaRemindedAt, now));

    /// <summary>Nhả hội thoại quá hạn chỉ khi người giữ vẫn là <paramref name="expectedStaffId"/>; trả về số dòng đổi.</summary>
    public Task<int> ReleaseOverdueAsync(int conversationId, int expectedStaffId, DateTimeOffset now)
        => _conversationRepository.Query()
            .Where(c => c.Id == conversationId && c.AssignedStaffId == expectedStaffId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.AssignedStaffId, (int?)null)
                .SetProperty(c => c.AssignedAt, (DateTimeOffset?)null)
                .SetProperty(c => c.ReleasedAt, now)
                .SetProperty(c => c.FirstResponseAt, (DateTimeOffset?)null)
                .SetProperty(c => c.SlaRemindedAt, (DateTimeOffset?)null)
                .SetProperty(c => c.SlaBreachCount, c => c.SlaBreachCount + 1)
                .SetProperty(c => c.UpdatedTime, now));
}
