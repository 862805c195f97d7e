using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// A criterion premises are scored on, with the options that give its score.
/// </summary>
public class PremiseScoringCriteria : BaseEntityWithKey<int>
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ScoringCriteriaType CriteriaType { get; set; }
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }
    public ICollection<PremiseScoringOption> Options { get; set; } = new List<PremiseScoringOption>();
}
