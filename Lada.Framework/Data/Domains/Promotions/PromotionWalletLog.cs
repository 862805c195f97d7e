using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Một giao dịch của ví khuyến mãi with the balance after it; ReferencePeriod names the cashback
/// period (e.g. "2026-05") it pays for.
/// </summary>
public class PromotionWalletLog : BaseEntityWithKey<int>
{
    public int PromotionWalletId { get; set; }
    public virtual PromotionWallet? PromotionWallet { get; set; }
    public PromotionWalletTransactionType TransactionType { get; set; }
    public decimal Amount { get; set; }
    public decimal BalanceAfter { get; set; }
    public int? PromotionProgramId { get; set; }
    public virtual PromotionProgram? PromotionProgram { get; set; }
    public int? OrderId { get; set; }
    public string? ReferencePeriod { get; set; }
    public string? Description { get; set; }
}
