/*
 * Request removing one staff member's read access to a conversation, with a reason code and a
 * note.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class RevokeChatReadAccessModel
{
    [Required]
    public int ConversationId { get; set; }

    [Required]
    public int StaffId { get; set; }

    [Required]
    public ChatReleaseReason Reason { get; set; }

    /// <summary>
    /// Required rejects empty and whitespace-only notes as well as null.
    /// </summary>
    [Required]
    [MaxLength(500)]
    public string Note { get; set; } = string.Empty;
}
