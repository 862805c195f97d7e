/*
 * Input for one staff member's membership in a chat channel, with a role, an optional weight and
 * an active flag.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class ChatChannelStaffModel
{
    public int Id { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Thiếu kênh chat.")]
    public int ChatChannelId { get; set; }

    [Range(1, int.MaxValue, ErrorMessage = "Thiếu nhân viên.")]
    public int StaffId { get; set; }

    public ChatChannelRole ChannelRole { get; set; } = ChatChannelRole.Member;

    /// <summary>
    /// A null value skips the range check; otherwise the bounds are inclusive, so 0.1 and 3 pass
    /// and 0.05 fails.
    /// </summary>
    [Range(0.1, 3, ErrorMessage = "Trọng số phải nằm trong khoảng 0,1 đến 3,0.")]
    public decimal? WeightOverride { get; set; }

    public bool IsActive { get; set; } = true;
}
