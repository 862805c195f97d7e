/*
 * Request that sends one text message to a conversation, optionally as a reply; Required rejects
 * blank Content.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class SendChatMessageModel
{
    [Required]
    public int ConversationId { get; set; }

    [Required]
    public string Content { get; set; } = string.Empty;

    public int? ReplyToMessageId { get; set; }
}
