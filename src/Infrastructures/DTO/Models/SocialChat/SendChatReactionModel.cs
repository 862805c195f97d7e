/*
 * Sends one emoji reaction to a message in a conversation; Emoji is capped at 32 string-length
 * units.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class SendChatReactionModel
{
    [Required]
    public int ConversationId { get; set; }

    [Required]
    public int MessageId { get; set; }

    [MaxLength(32)]
    public string Emoji { get; set; }
}
