/*
 * One driver salary level: a score range with separate probation and official pay amounts.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Bậc lương lái xe theo điểm đánh giá.
/// </summary>
public class DriverSalaryScale : BaseEntityWithKey<Guid>
{
    public int Level { get; set; }
    public string? LevelName { get; set; }
    /// <summary>
    /// Bounds of the evaluation score that places a driver on this level.
    /// </summary>
    public decimal MinScore { get; set; }
    public decimal MaxScore { get; set; }
    public decimal ProbationSalary { get; set; }
    public decimal OfficialSalary { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}
