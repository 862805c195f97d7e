/*
 * Records one span in which a conversation was assigned to a staff member. It holds why the span
 * began and ended, whether it was automatic, whether read access is kept, and the acting user.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>One span of a conversation's assignment to a staff member; ReleasedAt closes it.</summary>
public class ChatConversationAssignment : BaseEntityWithKey<int>
{
    public int ConversationId { get; set; }
    public ChatConversation Conversation { get; set; }
    public int StaffId { get; set; }
    public DateTimeOffset AssignedAt { get; set; }
    public DateTimeOffset? ReleasedAt { get; set; }
    public ChatAssignReason AssignReason { get; set; }
    public ChatReleaseReason? ReleaseReason { get; set; }
    public bool IsAuto { get; set; }
    public bool KeepReadAccess { get; set; }
    public int? ActorUserId { get; set; }
    public string? Note { get; set; }
}
