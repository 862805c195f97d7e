using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A messenger page or official account whose conversations come into the back office; tokens are stored encrypted.</summary>
public class ChatChannel : BaseEntityWithKey<int>
{
    public SocialPlatform Platform { get; set; }
    public string ExternalChannelId { get; set; }
    public string Name { get; set; }
    public string? AvatarUrl { get; set; }
    public string? AccessTokenEnc { get; set; }
    public string? RefreshTokenEnc { get; set; }
    public DateTimeOffset? TokenExpiredAt { get; set; }
    public DateTimeOffset? AuthorizedAt { get; set; }
    public DateTimeOffset? LastRefreshedAt { get; set; }
    public bool IsActive { get; set; }
    public int? AgencyId { get; set; }
    public ChatAssignmentMode AssignmentMode { get; set; }
}
