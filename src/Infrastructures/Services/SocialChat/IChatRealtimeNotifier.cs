using Lada.Framework.Data.Domains.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Đẩy thay đổi hội thoại tới trình duyệt của nhân viên.
/// </summary>
public interface IChatRealtimeNotifier
{
    /// <summary>
    /// Implementations are called after the data change has been saved.
    /// </summary>
    Task ConversationUpdatedAsync(ChatConversation conversation);

    Task MessageReceivedAsync(ChatConversation conversation, ChatMessage message);

    Task DeliveryUpdatedAsync(ChatMessage message);

    /// <summary>
    /// Called when a staff member's permissions change, so their realtime rooms can be dropped.
    /// </summary>
    Task ScopeChangedAsync(int userId);

    Task ChannelScopeChangedAsync(int chatChannelId);
}
