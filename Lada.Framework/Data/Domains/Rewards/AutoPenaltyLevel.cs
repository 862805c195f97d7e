using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Rewards;

/// <summary>
/// Một mức phạt: from the FromCount-th to the ToCount-th violation in a cycle (no ToCount = and
/// above), take ActionType with PenaltyAmount.
/// </summary>
public class AutoPenaltyLevel : BaseEntityWithKey<int>
{
    public int ConfigId { get; set; }
    public virtual AutoPenaltyConfig? Config { get; set; }
    public int FromCount { get; set; }
    public int? ToCount { get; set; }
    public PenaltyActionType ActionType { get; set; }
    public decimal PenaltyAmount { get; set; }
}
