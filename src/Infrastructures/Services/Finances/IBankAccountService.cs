using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Interface cho service quản lý tài khoản ngân hàng
    /// </summary>
    public interface IBankAccountService
    {
        /// <summary>
        /// Tìm kiếm danh sách tài khoản ngân hàng theo filter.
        /// </summary>
        Task<SmartTableResult<BankAccountItem>> Search(SmartTableParam param);

        /// <summary>
        /// Lấy thông tin chi tiết của 1 tài khoản ngân hàng.
        /// </summary>
        Task<BankAccountDetailModel?> GetById(int id);

        /// <summary>
        /// Thêm mới hoặc cập nhật tài khoản ngân hàng.
        /// </summary>
        Task<BaseResult> CreateOrUpdate(BankAccountModel model);

        /// <summary>
        /// Xóa tài khoản ngân hàng (Soft Delete).
        /// </summary>
        Task<BaseResult> Delete(int id);

        /// <summary>
        /// Tìm kiếm danh sách lịch sử giao dịch với filter.
        /// </summary>
        Task<SmartTableResult<BankTransactionItem>> SearchTransactions(SmartTableParam param);

        /// <summary>
        /// Import lịch sử giao dịch từ file Excel sao kê ngân hàng.
        /// </summary>
        Task<BankStatementImportResult> ImportBankStatement(BankStatementImportModel model, int userId, string userName);

        /// <summary>
        /// Lấy danh sách tài khoản ngân hàng đang hoạt động (Status = true).
        /// </summary>
        Task<List<BankAccountItem>> GetActiveAccounts();

        /// <summary>
        /// Tìm kiếm lịch sử import sao kê ngân hàng với filter.
        /// </summary>
        Task<SmartTableResult<BankStatementImportItem>> SearchImportHistory(SmartTableParam param);
        
        /// <summary>
        /// Cập nhật số dư tài khoản ngân hàng.
        /// </summary>
        /// <param name="accountId">ID tài khoản</param>
        /// <param name="newBalance">Số dư mới</param>
        /// <returns>Kết quả cập nhật</returns>
        Task<BaseResult> UpdateBalance(int accountId, decimal newBalance);

        /// <summary>
        /// Cập nhật số dư tài khoản ngân hàng (có thông tin người cập nhật)
        /// </summary>
        Task<BaseResult> UpdateBalance(int accountId, decimal newBalance, int updatedBy, string updatedByUserName);

        /// <summary>
        /// Lấy tài khoản ngân hàng phù hợp để tính QR cho chuyển khoản cước shipper.
        /// Ưu tiên 1: kết hợp cấu hình cha/con theo nguồn tiền (DriverPaymentBank).
        /// Ưu tiên 2: khớp chính xác tokens riêng của tài khoản con (payment.short_name).
        /// Fallback: tài khoản HO của ngân hàng.
        /// </summary>
        /// <param name="amount">Số tiền cần nộp (để tính nguồn tiền + orderCode)</param>
        /// <param name="addInfo">Nội dung chuyển khoản (để tính preferredAccountNo)</param>
        Task<DepositBankAccountResult?> GetDepositBankAccountForDriver(decimal? amount = null, string? addInfo = null);
    }
}
