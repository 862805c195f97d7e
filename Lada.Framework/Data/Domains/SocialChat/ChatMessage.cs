using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A message of a conversation, inbound from the customer or outbound from staff (or echoed back by the platform).</summary>
public class ChatMessage : BaseEntityWithKey<int>
{
    public int ConversationId { get; set; }
    public ChatConversation Conversation { get; set; }
    public ChatMessageDirection Direction { get; set; }
    public ChatContentType ContentType { get; set; }
    public string? Content { get; set; }
    public string? AttachmentUrl { get; set; }
    public string? AttachmentSystemPath { get; set; }
    /// <summary>Why the platform file could not be archived; set once the file is gone, so it is not tried again.</summary>
    public string? AttachmentArchiveError { get; set; }
    public string? ExternalMessageId { get; set; }
    public string? ReplyToExternalMessageId { get; set; }
    public string? SenderName { get; set; }
    public int? SenderStaffId { get; set; }
    public string? ExternalSenderAdminId { get; set; }
    public string? CustomerReactionEmoji { get; set; }
    public string? StaffReactionEmoji { get; set; }
    public int? StaffReactionByStaffId { get; set; }
    public DateTimeOffset SentAt { get; set; }
    public DateTimeOffset? PlatformEchoAt { get; set; }
    public ChatDeliveryStatus DeliveryStatus { get; set; }
    public string? FailureReason { get; set; }
}
