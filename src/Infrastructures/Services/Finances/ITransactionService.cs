using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Read-only queries over wallet transactions: listing, detail, statistics and balance history.
/// </summary>
public interface ITransactionService
{
    #region Transaction

    /// <summary>
    /// Lấy danh sách giao dịch cho ví của user hiện tại
    /// </summary>
    Task<TransactionSearchResult> SearchWalletTransactions(SmartTableParam param, int userId);

    /// <summary>
    /// Lấy chi tiết giao dịch theo ID, chỉ lấy giao dịch thuộc ví của user hiện tại
    /// </summary>
    Task<TransactionDetailResult> GetTransactionDetail(Guid transactionId, int userId);

    /// <summary>
    /// Thống kê giao dịch theo ví và khoảng thời gian
    /// </summary>
    Task<TransactionStatisticsResult> GetTransactionStatistics(int walletId, int userId, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null);

    /// <summary>
    /// Dùng để vẽ lịch sử số dư ví theo thời gian (withdraw trừ tiền, deposit hoặc transfer in sẽ cộng tiền)
    /// </summary>
    Task<WalletBalanceHistoryResult> GetWalletBalanceHistory(int walletId, int userId, DateTimeOffset? startDate = null, DateTimeOffset? endDate = null);

    #endregion
}
