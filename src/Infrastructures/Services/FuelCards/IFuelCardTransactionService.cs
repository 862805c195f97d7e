using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

/// <summary>
/// Fuel card statement lines: importing, reconciling against refills, payment flags and edits.
/// </summary>
public interface IFuelCardTransactionService
{
    /// <summary>
    /// Import giao dịch từ Excel
    /// </summary>
    Task<BaseResult> ImportStatementAsync(FuelCardTransactionImportModel model, CurrentUser currentUser);
    Task<SmartTableResult<FuelCardTransactionItem>> Search(SmartTableParam param, int? fuelCardId = null);
    Task<FuelCardTransactionItem?> GetByIdAsync(Guid id);

    /// <summary>
    /// Đấu nối giao dịch với bản ghi nạp xăng
    /// 1. Cập nhật RefillStatus = Approved
    /// 2. Tính toán lại DebtAmount = totalAmountPerMonth - PaidAmount
    /// 3. Nếu IsPayment = true, gán IsPaid = true
    /// </summary>
    Task<BaseResult> ReconcileWithRefillAsync(Guid transactionId, int fuelRefillId, CurrentUser currentUser);

    /// <summary>
    /// Đánh dấu giao dịch đã thanh toán vào ngân hàng
    /// Chỉ đánh dấu được khi đã đối soát (IsAdminConfirmed = true)
    /// Mặc định là chưa thanh toán (IsPaid = false)
    /// </summary>
    Task<BaseResult> MarkAsPaidToBankAsync(Guid transactionId, CurrentUser currentUser);

    #region Transaction History Import

    /// <summary>
    /// Import giao dịch từ lịch sử 70 giao dịch gần nhất (JSON response từ API)
    /// TransactionId lưu vào ReferenceCode để tránh import trùng
    /// </summary>
    Task<DTO.Results.FuelCards.FuelCardTransactionImportResult> ImportTransactionHistoryAsync(
        FuelCardTransactionHistoryImportModel model, 
        CurrentUser currentUser);

    #endregion
    Task<BaseResult> BulkDeleteAsync(List<Guid> transactionIds, CurrentUser currentUser);
    Task<BaseResult> DeleteAsync(Guid transactionId, CurrentUser currentUser);
    Task<BaseResult> UpdateAsync(FuelCardTransactionUpdateModel model, CurrentUser currentUser);
    /// <summary>
    /// Returns only lines not yet matched to a refill, for one card and one date.
    /// </summary>
    Task<List<FuelCardTransactionItem>> GetUnreconciledTransactionsByCardAndDateAsync(int fuelCardId, DateTimeOffset date);
}
