using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>
/// Per-user settings kept beside the Identity row: the manager the user reports to, how much data
/// the user may see, and the salary advance and responsibility deposit figures.
/// </summary>
public class UserPreference : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public virtual User? User { get; set; }

    public int? ManagerId { get; set; }
    public virtual User? Manager { get; set; }

    public DataAccessScope DataAccessScope { get; set; }

    public decimal SalaryAdvance { get; set; }
    public decimal ResponsibilityDepositLimit { get; set; }
    public decimal ResponsibilityDepositPaid { get; set; }
    public decimal ResponsibilityDepositMonthly { get; set; }
    public DateTimeOffset? LastPaymentTime { get; set; }
}
