using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// One answer of a criterion and its score; a numeric answer picks the option whose
/// [MinValue, MaxValue] range holds it (a null bound is open).
/// </summary>
public class PremiseScoringOption : BaseEntityWithKey<int>
{
    public int CriteriaId { get; set; }
    public PremiseScoringCriteria? Criteria { get; set; }
    public string Label { get; set; } = "";
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public int Score { get; set; }
    public int DisplayOrder { get; set; }
}
