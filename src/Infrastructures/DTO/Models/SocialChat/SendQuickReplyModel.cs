namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Sends a stored quick reply, optionally overriding its text.
/// </summary>
public class SendQuickReplyModel
{
    public int ConversationId { get; set; }

    /// <summary>Id row QuickReplyConversation</summary>
    public int QuickReplyId { get; set; }

    /// <summary>Override nội dung</summary>
    public string? Content { get; set; }

    /// <summary>
    /// true: kèm ảnh. false: chỉ text.
    /// </summary>
    public bool WithImage { get; set; }

    /// <summary>
    /// Null sends the reply without quoting a message.
    /// </summary>
    public int? ReplyToMessageId { get; set; }
}
