using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Ví khuyến mãi của khách hàng: Balance = TotalCredited - TotalUsed.
/// </summary>
public class PromotionWallet : BaseEntityWithKey<int>
{
    public int CustomerId { get; set; }
    public virtual Customer? Customer { get; set; }
    public decimal Balance { get; set; }
    public decimal TotalCredited { get; set; }
    public decimal TotalUsed { get; set; }
    public PromotionWalletStatus Status { get; set; }
}
