using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

/// <summary>Một dòng trong lịch sử nhận/trao/trả hội thoại của nhân viên.</summary>
public class ChatAssignmentItem
{
    /// <summary>
    /// ReleasedAt null means this staff member still holds the conversation.
    /// </summary>
    public int Id { get; set; }
    public int ConversationId { get; set; }
    public int StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public DateTimeOffset AssignedAt { get; set; }
    public DateTimeOffset? ReleasedAt { get; set; }
    public ChatAssignReason AssignReason { get; set; }
    /// <summary>
    /// Label precomputed by the producer, not derived from AssignReason here.
    /// </summary>
    public string AssignReasonStr { get; set; } = string.Empty;
    public ChatReleaseReason? ReleaseReason { get; set; }
    public string ReleaseReasonStr { get; set; } = string.Empty;
    public bool IsAuto { get; set; }
    /// <summary>
    /// Null together with IsAuto for assignments made without a user acting.
    /// </summary>
    public int? ActorUserId { get; set; }
    public string ActorUserName { get; set; } = string.Empty;
    /// <summary>true = vẫn còn quyền xem (đã được trao người khác).</summary>
    public bool KeepReadAccess { get; set; }
    public string Note { get; set; } = string.Empty;
}
