using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>One span of a staff member's effective status; ToTime is empty while it lasts, ExpiresAt when it ends by itself.</summary>
public class ChatAgentPresenceLog : BaseEntityWithKey<int>
{
    public int StaffId { get; set; }
    public ChatAgentStatus Status { get; set; }
    public DateTimeOffset FromTime { get; set; }
    public DateTimeOffset? ToTime { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public ChatPresenceSource Source { get; set; }
    public int? ActorUserId { get; set; }
    public string? Note { get; set; }
}
