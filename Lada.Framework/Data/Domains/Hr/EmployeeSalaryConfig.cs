/*
 * Holds one employee's salary settings for the span from EffectiveFrom to an optional EffectiveTo.
 * These cover the salary mode, base salary and social insurance, shift hours and kip figures, a
 * default score, commission type and rates with CommissionTiers, fixed allowances and dependent
 * count. DriverEvaluationId can tie the config to a driver evaluation.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Cấu hình lương của một nhân viên trong một khoảng hiệu lực.
/// </summary>
public class EmployeeSalaryConfig : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public SalaryMode SalaryMode { get; set; }
    public decimal BaseSalary { get; set; }
    public bool HasSocialInsurance { get; set; }
    public decimal SocialInsuranceAmount { get; set; }
    public DateTime EffectiveFrom { get; set; }
    /// <summary>
    /// A null EffectiveTo leaves the span open-ended.
    /// </summary>
    public DateTime? EffectiveTo { get; set; }
    public Guid? DriverEvaluationId { get; set; }
    public int StandardShiftHours { get; set; }
    public decimal KipFactor { get; set; }
    public decimal KipPrice { get; set; }
    public decimal DefaultScorePercent { get; set; }
    public string? Note { get; set; }
    public CommissionType CommissionType { get; set; }
    public decimal CommissionRate { get; set; }
    public decimal TeamCommissionRate { get; set; }
    public decimal LunchAllowance { get; set; }
    public decimal PhoneAllowance { get; set; }
    public decimal TransportAllowance { get; set; }
    public int DependentCount { get; set; }
    public virtual User? User { get; set; }
    public virtual DriverEvaluation? DriverEvaluation { get; set; }
    /// <summary>
    /// The list starts out empty rather than null, so tiers can be added without a null check.
    /// </summary>
    public virtual ICollection<SalesCommissionTier> CommissionTiers { get; set; } = new List<SalesCommissionTier>();
}
