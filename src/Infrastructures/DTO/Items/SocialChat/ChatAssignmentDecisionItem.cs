/*
 * Holds one recorded assignment decision for a conversation: the staff member chosen, the rule and
 * source behind the choice, and every candidate weighed. Each candidate carries the weight and the
 * open and today counts it was judged on, plus an optional score and an exclusion reason. Each
 * enum field has a companion Str field with its display text.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

/// <summary>Hành trình phân công của một hội thoại: kết luận và lý do từng người bị loại.</summary>
public class ChatAssignmentDecisionItem
{
    public int Id { get; set; }
    public int ConversationId { get; set; }
    public int ChatChannelId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public DateTimeOffset DecidedAt { get; set; }
    /// <summary>
    /// Nullable, so a decision can be stored without a chosen staff member; ChosenStaffName then
    /// stays empty unless it is set.
    /// </summary>
    public int? ChosenStaffId { get; set; }
    public string ChosenStaffName { get; set; } = string.Empty;
    public string RuleCode { get; set; } = string.Empty;
    public string RuleStr { get; set; } = string.Empty;
    public ChatDecisionSource Source { get; set; }
    public string SourceStr { get; set; } = string.Empty;
    public bool IsDryRun { get; set; }
    public string Note { get; set; } = string.Empty;
    public List<ChatDecisionCandidateItem> Candidates { get; set; } = new();
}

public class ChatDecisionCandidateItem
{
    public int StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public decimal Weight { get; set; }
    public int OpenCount { get; set; }
    public int TodayCount { get; set; }
    /// <summary>
    /// Nullable, so a candidate can be listed with no score, alongside its exclusion reason.
    /// </summary>
    public decimal? Score { get; set; }
    public ChatCandidateExclusion ExcludedReason { get; set; }
    public string ExcludedReasonStr { get; set; } = string.Empty;
}
