using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Nhả hội thoại về hàng chờ, kèm lý do.
/// </summary>
public class ReleaseChatConversationModel
{
    [Required]
    public int ConversationId { get; set; }

    [Required]
    public ChatReleaseReason Reason { get; set; }

    [Required]
    [MaxLength(500)]
    public string Note { get; set; } = string.Empty;
}
