using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Một tiêu chí đánh giá lái xe và điểm tối đa.
/// </summary>
public class EvaluationCriteria : BaseEntityWithKey<Guid>
{
    public Guid GroupId { get; set; }
    public string? Name { get; set; }
    public decimal MaxScore { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public virtual EvaluationCriteriaGroup? Group { get; set; }
}
