using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Nhóm tiêu chí đánh giá lái xe.
/// </summary>
public class EvaluationCriteriaGroup : BaseEntityWithKey<Guid>
{
    public string? Name { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public virtual ICollection<EvaluationCriteria> Criteria { get; set; } = new List<EvaluationCriteria>();
}
