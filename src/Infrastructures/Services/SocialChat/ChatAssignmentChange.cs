using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// GÓI THAY ĐỔI AI-PHỤ-TRÁCH trên một hội thoại.
///
/// VÌ SAO là MỘT gói và không phải nhiều tham số: mọi lối gán/nhả đều dựng cùng một mẩu nhật ký
/// (người nhận, lý do gán, lý do nhả, người thực hiện, ghi chú) qua một chỗ duy nhất.
/// </summary>
public sealed class ChatAssignmentChange
{
    public int ConversationId { get; init; }

    /// <summary>Người được gán. <c>null</c> hoặc <c>0</c> = NHẢ không-còn-ai.</summary>
    public int? NewStaffId { get; init; }

    /// <summary>Dấu tự động: đúng khi hệ thống tự phân phối.</summary>
    public bool IsAuto { get; init; }

    /// <summary>
    /// Defaults fit an automatic assignment. A release that sets no ReleaseReason is journaled as
    /// an agent reply.
    /// </summary>
    public ChatAssignReason AssignReason { get; init; } = ChatAssignReason.Auto;
    public ChatReleaseReason ReleaseReason { get; init; } = ChatReleaseReason.AgentReply;

    /// <summary>
    /// Người THỰC HIỆN. <c>null</c> ⇔ hệ thống.
    /// </summary>
    public int? ActorUserId { get; init; }

    /// <summary>
    /// Tên của người thực hiện — ghi vào cột <c>Created/UpdatedByUserName</c> của dòng nhật ký.
    /// </summary>
    public string ActorUserName { get; init; } = string.Empty;

    /// <summary>
    /// Written to journal rows after trimming and cutting to 500 characters. Blank or
    /// whitespace-only means no note.
    /// </summary>
    public string Note { get; init; } = string.Empty;
}
