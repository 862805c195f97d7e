using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Kpi;

/// <summary>
/// Một bậc điểm của chính sách thưởng KPI.
/// </summary>
public class KpiBonusPolicyTier : BaseEntityWithKey<int>
{
    public int PolicyId { get; set; }
    public decimal MinScore { get; set; }
    public decimal? MaxScore { get; set; }
    public decimal? BonusAmount { get; set; }
    public decimal? BonusFactor { get; set; }
    public int SortOrder { get; set; }
    public virtual KpiBonusPolicy? Policy { get; set; }
}
