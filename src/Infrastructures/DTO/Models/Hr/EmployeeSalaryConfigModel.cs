/*
 * Holds one user's salary configuration: mode, base salary, social insurance, a date range whose
 * end is optional, an optional driver evaluation link, and commission and allowance fields with a
 * list of revenue tiers.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class EmployeeSalaryConfigModel
{
    public Guid? Id { get; set; }
    public int UserId { get; set; }
    public SalaryMode SalaryMode { get; set; }
    public decimal BaseSalary { get; set; }
    public bool HasSocialInsurance { get; set; }
    public decimal SocialInsuranceAmount { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public Guid? DriverEvaluationId { get; set; }
    public decimal KipFactor { get; set; }
    public decimal KipPrice { get; set; }
    public decimal DefaultScorePercent { get; set; }
    public string? Note { get; set; }

    // Sales-specific fields
    public CommissionType CommissionType { get; set; }
    public decimal CommissionRate { get; set; }
    public decimal LunchAllowance { get; set; }
    public decimal PhoneAllowance { get; set; }
    public decimal TransportAllowance { get; set; }
    public decimal TeamCommissionRate { get; set; }
    public int DependentCount { get; set; }
    /// <summary>
    /// Starts at 12 when the client omits it, while the other numeric fields start at 0.
    /// </summary>
    public int StandardShiftHours { get; set; } = 12;
    public List<SalesCommissionTierModel> CommissionTiers { get; set; } = [];
}

public class SalesCommissionTierModel
{
    public Guid Id { get; set; }
    public Guid SalaryConfigId { get; set; }
    public decimal MinRevenue { get; set; }
    /// <summary>
    /// MaxRevenue is nullable, so a tier can have no upper revenue bound; this class does not check
    /// tier order or overlap.
    /// </summary>
    public decimal? MaxRevenue { get; set; }
    public decimal CommissionRate { get; set; }
    public int SortOrder { get; set; }
}
