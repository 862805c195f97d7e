using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Bậc hoa hồng theo doanh số trong cấu hình lương.
/// </summary>
public class SalesCommissionTier : BaseEntityWithKey<Guid>
{
    public Guid SalaryConfigId { get; set; }
    public decimal MinRevenue { get; set; }
    public decimal? MaxRevenue { get; set; }
    public decimal CommissionRate { get; set; }
    public int SortOrder { get; set; }
    public virtual EmployeeSalaryConfig? SalaryConfig { get; set; }
}
