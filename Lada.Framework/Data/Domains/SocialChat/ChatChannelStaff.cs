using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A staff member's membership of a channel; LeftAt is set when the membership ends.</summary>
public class ChatChannelStaff : BaseEntityWithKey<int>
{
    public int ChatChannelId { get; set; }
    public ChatChannel ChatChannel { get; set; }
    public int StaffId { get; set; }
    public ChatChannelRole ChannelRole { get; set; }
    public bool IsActive { get; set; }
    public decimal? WeightOverride { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset? JoinedAt { get; set; }
    public DateTimeOffset? LeftAt { get; set; }
}
