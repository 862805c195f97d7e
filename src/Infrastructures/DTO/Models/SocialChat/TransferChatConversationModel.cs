/*
 * Request that moves a chat conversation to another staff member, recording a reason code and a
 * note.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class TransferChatConversationModel
{
    [Required]
    public int ConversationId { get; set; }

    /// <summary>
    /// Required cannot reject 0 here, because a non-nullable int is never null.
    /// </summary>
    [Required]
    public int ToStaffId { get; set; }

    [Required]
    public ChatReleaseReason Reason { get; set; }

    /// <summary>Mô tả lý do — Bắt buộc ≥ 1 ký tự.</summary>
    [Required]
    [MaxLength(500)]
    public string Note { get; set; } = string.Empty;
}
