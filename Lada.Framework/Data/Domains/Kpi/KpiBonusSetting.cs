using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Mức thưởng KPI của một nhân viên trong một tháng, theo điểm của nhân viên hay đại lý.
/// </summary>
public class KpiBonusSetting : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public KpiSubjectKind ScoreSubjectKind { get; set; }
    public int ScoreSubjectId { get; set; }
    public int BonusPolicyId { get; set; }
    public decimal BaseBonusAmount { get; set; }
    public string? Note { get; set; }
    public virtual KpiBonusPolicy? BonusPolicy { get; set; }
}
