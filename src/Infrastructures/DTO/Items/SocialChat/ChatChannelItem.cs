/*
 * Describes one connected social-platform channel for display: its platform and external id, its
 * token state, its owning agency, its assignment mode and how many staff it has. Token state is
 * given only as flags and timestamps, never as token strings.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

public class ChatChannelItem
{
    public int Id { get; set; }
    public SocialPlatform Platform { get; set; }
    public string PlatformStr { get; set; } = string.Empty;
    public string ExternalChannelId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public bool HasAccessToken { get; set; }
    public bool HasRefreshToken { get; set; }
    public DateTimeOffset? TokenExpiredAt { get; set; }
    /// <summary>
    /// Carried as a stored flag beside TokenExpiredAt rather than computed from it, so whoever
    /// fills the item must keep the two consistent.
    /// </summary>
    public bool IsTokenExpired { get; set; }
    public DateTimeOffset? AuthorizedAt { get; set; }
    public DateTimeOffset? LastRefreshedAt { get; set; }
    public bool IsActive { get; set; }
    public int? AgencyId { get; set; }
    public string AgencyName { get; set; } = string.Empty;
    public ChatAssignmentMode AssignmentMode { get; set; }
    public string AssignmentModeStr { get; set; } = string.Empty;
    public int StaffCount { get; set; }
}
