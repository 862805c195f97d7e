/*
 * Records one scored evaluation of a driver, with per-criterion rows in Details and the salary
 * scale and base salary the total score led to.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Phiếu đánh giá lái xe; điểm quyết định bậc lương.
/// </summary>
public class DriverEvaluation : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public EvaluationType EvaluationType { get; set; }
    public int EvaluatedBy { get; set; }
    /// <summary>
    /// A percentage score; the type summary says it decides the salary grade.
    /// </summary>
    public decimal TotalScorePercent { get; set; }
    /// <summary>
    /// Both determined fields are nullable, so an evaluation may carry no chosen scale or salary.
    /// </summary>
    public Guid? DeterminedSalaryScaleId { get; set; }
    public decimal? DeterminedBaseSalary { get; set; }
    public EvaluationStatus Status { get; set; }
    public string? Note { get; set; }
    public virtual User? User { get; set; }
    public virtual DriverSalaryScale? DeterminedSalaryScale { get; set; }
    public virtual ICollection<DriverEvaluationDetail> Details { get; set; } = new List<DriverEvaluationDetail>();
}
