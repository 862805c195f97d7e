using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Wallets: listing, detail, balance adjustment and transactions.
/// </summary>
public interface IWalletService
{
    #region Wallet

    /// <summary>
    /// Lấy danh sách ví với pagination
    /// </summary>
    Task<SmartTableResult<WalletItem>> Search(SmartTableParam param);

    /// <summary>
    /// Lấy chi tiết ví theo ID
    /// </summary>
    Task<WalletDetailModel?> GetById(int id, int currentUserId);

    /// <summary>
    /// Lấy ví của user theo UserId. Tự tạo mới nếu chưa có (active).
    /// Read-only: không thay đổi số dư.
    /// </summary>
    Task<WalletDetailModel?> GetWalletByUserId(int userId, int currentUserId);

    /// <summary>
    /// Paged search over wallet transactions.
    /// </summary>
    Task<SmartTableResult<TransactionItem>> SearchTransactions(SmartTableParam param);

    /// <summary>
    /// Điều chỉnh số dư ví
    /// </summary>
    Task<BalanceAdjustmentResult> BalanceAdjustment(int walletId, BalanceAdjustmentModel model);
    /// <summary>
    /// keyword may be null.
    /// </summary>
    Task<List<WalletItem>> GetSuggestions(string? keyword);

    #endregion
}
