/*
 * Request handing one staff member's chat duties to another staff member, with a note.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class ChatPresenceDelegateModel
{
    /// <summary>
    /// The range starts at 1, so 0 or a missing value fails validation.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Thiếu người đang phụ trách.")]
    public int FromStaffId { get; set; }

    /// <summary>0 = ủy quyền tạm ngưng</summary>
    public int ToStaffId { get; set; }

    [MaxLength(255, ErrorMessage = "Ghi chú tối đa 255 ký tự.")]
    public string Note { get; set; } = string.Empty;
}
