using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

/// <summary>Một nhân viên thuộc một channel (1-n) — nguồn của pool gán tự động.</summary>
public class ChatChannelStaffItem
{
    public int Id { get; set; }
    public int ChatChannelId { get; set; }
    public int StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public ChatChannelRole ChannelRole { get; set; }
    public string ChannelRoleStr { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// Null means the staff member takes the default weight in the automatic pool.
    /// </summary>
    public decimal? WeightOverride { get; set; }
    public DateTimeOffset? JoinedAt { get; set; }
    /// <summary>
    /// LeftAt set together with IsActive false would mark a staff member who left the channel.
    /// </summary>
    public DateTimeOffset? LeftAt { get; set; }
    /// <summary>Số hội thoại đang gán cho NV này (đến từ channel hiện tại).</summary>
    public int OpenConversationCount { get; set; }
}
