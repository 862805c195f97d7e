using System;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Áp dụng tạm ngưng cho nhân viên.
/// </summary>
public class ChatPresenceSuspendModel
{
    /// <summary>
    /// Must be at least 1, so 0 is rejected.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Thiếu nhân viên.")]
    public int StaffId { get; set; }

    /// <summary>Null = vô thời hạn</summary>
    public DateTimeOffset? SuspendedUntil { get; set; }

    [MaxLength(255, ErrorMessage = "Lý do tối đa 255 ký tự.")]
    public string Note { get; set; } = string.Empty;
}
