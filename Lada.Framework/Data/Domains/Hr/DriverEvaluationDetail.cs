using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Điểm của một tiêu chí trong phiếu đánh giá.
/// </summary>
public class DriverEvaluationDetail : BaseEntityWithKey<Guid>
{
    public Guid EvaluationId { get; set; }
    public Guid CriteriaId { get; set; }
    public int? Day { get; set; }
    public decimal AchievedScore { get; set; }
    public virtual DriverEvaluation? Evaluation { get; set; }
    public virtual EvaluationCriteria? Criteria { get; set; }
}
