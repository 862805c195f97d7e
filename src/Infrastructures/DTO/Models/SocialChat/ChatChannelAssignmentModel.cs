using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Sets how conversations in a channel are assigned; defaults to Manual.
/// </summary>
public class ChatChannelAssignmentModel
{
    [Range(1, int.MaxValue, ErrorMessage = "Thiếu kênh chat.")]
    public int ChatChannelId { get; set; }

    /// <summary>
    /// null = dùng đại lý của kênh; có giá trị = quyền chuyển trò chuyện sang đại lý khác.
    /// </summary>
    public int? AgencyId { get; set; }

    public ChatAssignmentMode AssignmentMode { get; set; } = ChatAssignmentMode.Manual;
}
