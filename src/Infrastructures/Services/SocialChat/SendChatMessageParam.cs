using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Yêu cầu gửi một tin nhắn ra ngoài trong hội thoại.</summary>
public class SendChatMessageParam
{
    public int ConversationId { get; set; }

    public string? Content { get; set; }

    public string? LocalImagePath { get; set; }

    public string? PublicUrl { get; set; }

    public int? ReplyToMessageId { get; set; }

    /// <summary>
    /// Defaults to Text when the caller does not set it.
    /// </summary>
    public ChatContentType ContentType { get; set; } = ChatContentType.Text;
}
