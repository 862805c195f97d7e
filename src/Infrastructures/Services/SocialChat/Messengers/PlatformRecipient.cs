using Lada.Framework.Data.Domains.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    /// <summary>Người nhận trên nền tảng, lấy từ hội thoại: mã người dùng, mã hội thoại và cờ khách ẩn danh.</summary>
    public sealed class PlatformRecipient
    {
        public string ExternalUserId { get; init; } = string.Empty;

        public string? ExternalConversationId { get; init; }

        public bool IsAnonymous { get; init; }

        public static PlatformRecipient From(ChatConversation conversation) => new()
        {
            ExternalUserId = conversation.ExternalUserId,
            ExternalConversationId = conversation.ExternalConversationId,
            IsAnonymous = conversation.IsAnonymous
        };
    }
}
