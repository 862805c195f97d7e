/*
 * Request body naming one chat conversation and the staff member it should be assigned to.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class AssignChatConversationModel
{
    [Required]
    public int ConversationId { get; set; }

    public int? AssignedStaffId { get; set; }
}
