using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Rewards;

/// <summary>
/// Một lần nhân viên nộp tiền trễ: the money due for BusinessDate that was still outstanding at
/// DeadlineAt, the violation's number in the cycle and the config version applied.
/// </summary>
public class UserCashViolation : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public DateTime BusinessDate { get; set; }
    public DateTimeOffset DeadlineAt { get; set; }
    public decimal AmountDue { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal OutstandingAmount { get; set; }
    public int ViolationCountAtCreation { get; set; }
    public int ConfigIdApplied { get; set; }
    public ViolationStatus Status { get; set; }
}
