/*
 * Defines a KPI bonus rule with score-band Tiers, an optional SalaryMode and LevelCode, a bonus
 * Mode, an active flag and a note.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Chính sách thưởng KPI theo bậc điểm.
/// </summary>
public class KpiBonusPolicy : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public SalaryMode? SalaryMode { get; set; }
    public string? LevelCode { get; set; }
    public KpiBonusMode Mode { get; set; }
    public bool IsActive { get; set; }
    public string? Note { get; set; }
    public virtual ICollection<KpiBonusPolicyTier> Tiers { get; set; } = new List<KpiBonusPolicyTier>();
}
