using System;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Input cho endpoint DiffDistributionReplay
/// </summary>
public class ChatDistributionReplayModel
{
    /// <summary>
    /// Required cannot fail on a non-nullable DateTimeOffset; an omitted date binds as the default.
    /// </summary>
    [Required(ErrorMessage = "Chưa chọn ngày bắt đầu")]
    public DateTimeOffset From { get; set; }

    [Required(ErrorMessage = "Chưa chọn ngày kết thúc")]
    public DateTimeOffset To { get; set; }

    /// <summary>Để 0 nếu replay tất cả kênh; có giá trị để lọc 1 kênh</summary>
    public int ChatChannelId { get; set; }
}
