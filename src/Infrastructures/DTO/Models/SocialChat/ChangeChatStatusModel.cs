/*
 * Request body that sets one chat conversation to a new ChatConversationStatus value.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class ChangeChatStatusModel
{
    [Required]
    public int ConversationId { get; set; }

    [Required]
    public ChatConversationStatus Status { get; set; }
}
