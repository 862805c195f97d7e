using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

/// <summary>
/// Service báo cáo Kiểm soát chi phí (3 TAB: Phí ship / COD truyền thống / MCOD).
/// Phục vụ Kế toán trả Thưởng & Phạt tài xế.
/// </summary>
public interface IFinanceReportService
{
    /// <summary>
    /// Lấy báo cáo Kiểm soát chi phí trong khoảng thời gian.
    /// </summary>
    Task<CostControlReportResult> GetCostControlReportAsync(DateTimeOffset startDate, DateTimeOffset endDate);

    /// <summary>
    /// Chạy lệnh backfill PaymentsDate lịch sử.
    /// </summary>
    Task<int> BackfillPaymentsDateAsync();

    /// <summary>
    /// Báo cáo DÒNG TIỀN (Cash Flow) — Module Kế toán.
    /// viewMode: day | week | month | quarter | year | custom.
    /// </summary>
    Task<CashFlowReportResult> GetCashFlowReportAsync(DateTimeOffset startDate, DateTimeOffset endDate, string viewMode);

    /// <summary>
    /// Báo cáo "Khoản phải trả ngắn hạn" (Short-term Liability).
    /// Hỗ trợ phân trang riêng cho danh sách nợ COD.
    /// </summary>
    Task<ShortTermLiabilityResult> GetShortTermLiabilityReportAsync(int codDebtPage = 1, int codDebtPageSize = 15);

    /// <summary>
    /// Báo cáo "Tình hình công nợ phải thu khách hàng", phân trang theo khách.
    /// </summary>
    Task<CustomerArResult> GetCustomerArReportAsync(int page = 1, int pageSize = 15, int? saleId = null, int? statusGroup = null);

    /// <summary>
    /// SmartTable (Kế toán/Manager) danh sách công nợ phải thu khách hàng.
    /// </summary>
    Task<SmartTableResult<CustomerDebtItem>> SearchCustomerArAsync(SmartTableParam param);

    /// <summary>
    /// SmartTable (Manager/Kế toán) công nợ COD theo khách hàng.
    /// </summary>
    Task<SmartTableResult<CodDebtByCustomerItem>> SearchCodDebtByCustomerAsync(SmartTableParam param);

    /// <summary>
    /// Chi tiết dòng Thu phí trong khoảng.
    /// </summary>
    Task<CashFlowInflowDetailResult> GetFeeInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate);

    /// <summary>
    /// Chi tiết dòng Thu COD trong khoảng.
    /// </summary>
    Task<CashFlowInflowDetailResult> GetCodInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate);
}
