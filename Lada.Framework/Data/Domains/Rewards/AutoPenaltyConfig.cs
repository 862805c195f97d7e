using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Rewards;

/// <summary>
/// Cấu hình phạt tự động nộp tiền trễ. Each change writes a new version: the current one is the
/// version with no EffectiveTo.
/// </summary>
public class AutoPenaltyConfig : BaseEntityWithKey<int>
{
    public bool IsEnabled { get; set; }
    public bool IsPaused { get; set; }
    public string? PauseReason { get; set; }
    /// <summary>Giờ chốt của ngày hôm sau: money collected on a day is due by this time.</summary>
    public TimeSpan CutoffTimeNextDay { get; set; }
    public ResetPolicy ResetPolicy { get; set; }
    /// <summary>Số lần được miễn phạt tối đa trong một chu kỳ</summary>
    public int MaxAmnestyPerCycle { get; set; }
    public DateTimeOffset EffectiveFrom { get; set; }
    public DateTimeOffset? EffectiveTo { get; set; }

    public virtual ICollection<AutoPenaltyLevel> Levels { get; set; } = new List<AutoPenaltyLevel>();
}
