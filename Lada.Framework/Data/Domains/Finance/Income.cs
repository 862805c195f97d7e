using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A money receipt: it goes through approval and, once approved, enters the receiver's wallet.
/// </summary>
public class Income : BaseEntityWithKey<Guid>
{
    public decimal Amount { get; set; }
    public int IncomeCategoryId { get; set; }
    public IncomeCategory IncomeCategory { get; set; }
    public string Description { get; set; }
    public string Note { get; set; }
    public IncomeStatus Status { get; set; }
    public int? ApprovedBy { get; set; }
    public int? DepositUserId { get; set; }
    public Guid? MediaId { get; set; }
    public string? RejectReason { get; set; }
    public Guid? TransactionId { get; set; }
}
