using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>The record of one distribution decision: the candidates weighed and the staff chosen.</summary>
public class ChatAssignmentDecision : BaseEntityWithKey<int>
{
    public int ConversationId { get; set; }
    public int ChatChannelId { get; set; }
    public int? ChosenStaffId { get; set; }
    public ChatDecisionSource Source { get; set; }
    public string? RuleCode { get; set; }
    public string? CandidatesJson { get; set; }
    public bool IsDryRun { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset DecidedAt { get; set; }
}
