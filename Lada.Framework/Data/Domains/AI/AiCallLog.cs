using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.AI;

/// <summary>Một lần gọi mô hình AI: prompt, câu trả lời, trạng thái, model, token và thời gian.</summary>
public class AiCallLog : BaseEntityWithKey<Guid>
{
    public string? Prompt { get; set; }
    public string? Response { get; set; }
    public AiCallStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public string? AgentName { get; set; }
    public string? ToolName { get; set; }
    public string? ModelName { get; set; }
    public int? TokensUsed { get; set; }
    public decimal? EstimatedCost { get; set; }
    public long? DurationMs { get; set; }
    public Guid? ParentCallId { get; set; }
}
