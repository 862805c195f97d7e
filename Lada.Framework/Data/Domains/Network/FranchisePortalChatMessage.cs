using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Một tin nhắn giữa khách và trợ lý AI của cổng.</summary>
public class FranchisePortalChatMessage : BaseEntityWithKey<int>
{
    public int AccessCodeId { get; set; }
    public int? VisitId { get; set; }
    public FranchisePortalChatRole Role { get; set; }
    public string Content { get; set; } = string.Empty;
    public FranchisePortalChatStatus Status { get; set; }

    /// <summary>The question an assistant message answers.</summary>
    public int? AnswerToId { get; set; }
    public string? Model { get; set; }
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public int? LatencyMs { get; set; }
    public DateTimeOffset At { get; set; }
}
