using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service interface cho chức năng quản lý bảng kê thẻ xăng
    /// </summary>
    public interface IFuelCardStatementService
    {
        /// <summary>
        /// Tìm kiếm danh sách bảng kê thẻ xăng theo điều kiện lọc
        /// </summary>
        /// <param name="param">Tham số tìm kiếm SmartTable</param>
        /// <returns>Kết quả tìm kiếm dưới dạng SmartTableResult</returns>
        Task<SmartTableResult<FuelCardStatementItem>> Search(SmartTableParam param);

        /// <summary>
        /// Lấy thông tin chi tiết của bảng kê thẻ xăng theo ID
        /// </summary>
        /// <param name="id">ID của bảng kê thẻ xăng cần lấy thông tin</param>
        /// <returns>Thông tin chi tiết bảng kê thẻ xăng, hoặc null nếu không tìm thấy</returns>
        Task<FuelCardStatementModel?> GetById(int id);

        /// <summary>
        /// Tạo mới hoặc cập nhật thông tin bảng kê thẻ xăng
        /// </summary>
        /// <param name="model">Thông tin bảng kê thẻ xăng cần lưu</param>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại kèm thông báo lỗi)</returns>
        Task<BaseResult> CreateOrUpdate(FuelCardStatementModel model);

        /// <summary>
        /// Xóa bảng kê thẻ xăng theo ID (soft delete)
        /// </summary>
        /// <param name="id">ID của bảng kê thẻ xăng cần xóa</param>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại)</returns>
        Task<BaseResult> Delete(int id);

        /// <summary>
        /// Thanh toán bảng kê (Status: Created, Overdue → Paid)
        /// </summary>
        /// <param name="model">Thông tin thanh toán</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> PayStatement(PayStatementModel model);

        /// <summary>
        /// Tự động tạo bảng kê cho kỳ giao dịch
        /// </summary>
        /// <param name="fuelCardId">ID thẻ xăng</param>
        /// <param name="periodFrom">Ngày bắt đầu kỳ</param>
        /// <param name="periodTo">Ngày kết thúc kỳ</param>
        /// <returns>Kết quả tạo bảng kê</returns>
        Task<BaseResult> GenerateStatement(int fuelCardId, System.DateTimeOffset periodFrom, System.DateTimeOffset periodTo);

        /// <summary>
        /// Nhập dư nợ cũ cho bảng kê
        /// </summary>
        /// <param name="model">Thông tin dư nợ cũ</param>
        /// <returns>Kết quả nhập dư nợ cũ</returns>
        Task<BaseResult> InitializeDebt(InitializeDebtModel model);

        /// <summary>
        /// Đối soát giao dịch với bảng kê
        /// </summary>
        /// <param name="statementId">ID bảng kê</param>
        /// <param name="transactionIds">Danh sách ID giao dịch</param>
        /// <returns>Kết quả đối soát</returns>
        Task<BaseResult> ReconcileTransactions(int statementId, List<System.Guid> transactionIds);

        /// <summary>
        /// Lấy danh sách giao dịch chưa được liên kết với bảng kê
        /// </summary>
        /// <param name="fuelCardId">ID thẻ xăng</param>
        /// <returns>Danh sách giao dịch chưa liên kết</returns>
        Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards.FuelCardTransactionItem>> GetUnlinkedTransactions(int fuelCardId);
    }
}
