/*
 * Stores a saved chat reply with title, content, optional shortcut and image, scope and optional
 * owner, plus an active flag, display order and usage count with last use time.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A canned reply, personal (OwnerUserId) or shared by the account.</summary>
public class ChatQuickReply : BaseEntityWithKey<int>
{
    public ChatQuickReplyScope Scope { get; set; }
    /// <summary>
    /// Nullable, so a reply may have no owner.
    /// </summary>
    public int? OwnerUserId { get; set; }
    public string? Shortcut { get; set; }
    public string Title { get; set; }
    public string Content { get; set; }
    public string? ImageUrl { get; set; }
    public string? ImageSystemPath { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public int UseCount { get; set; }
    public DateTimeOffset? LastUsedAt { get; set; }
}
