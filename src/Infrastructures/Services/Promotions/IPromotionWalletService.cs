using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions;

/// <summary>
/// Customer reward wallet. CreditWallet adds points for a program and period, and DebitWallet takes
/// points to pay shipping. Both may link the change to an order and write it to the wallet log.
/// </summary>
public interface IPromotionWalletService
{
    /// <summary>
    /// Lấy danh sách ví.
    /// </summary>
    Task<SmartTableResult<PromotionWalletItem>> Search(SmartTableParam param);

    /// <summary>
    /// Lấy ví của một khách hàng theo ID.
    /// </summary>
    Task<PromotionWalletItem?> GetByCustomerId(int customerId);

    /// <summary>
    /// Lấy lịch sử biến động của ví.
    /// </summary>
    Task<SmartTableResult<PromotionWalletLogItem>> SearchLogs(SmartTableParam param, int? walletId = null);

    /// <summary>
    /// Nạp điểm thưởng vào ví khách hàng.
    /// </summary>
    Task<BaseResult> CreditWallet(int customerId, decimal amount, int? programId, int? orderId, string period, string? description);
    
    /// <summary>
    /// Trừ điểm khi khách dùng để trả phí vận chuyển.
    /// </summary>
    Task<BaseResult> DebitWallet(int customerId, decimal amount, int? orderId, string? description);
}
