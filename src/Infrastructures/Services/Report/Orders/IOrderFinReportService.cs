using Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Orders;

/// <summary>
/// Service Tài Chính — Thu Chuyển khoản.
/// Gồm 3 báo cáo đối chiếu chuyển khoản ngân hàng:
/// theo nhân viên, theo khách hàng, và chi tiết đơn hàng.
/// </summary>
public interface IOrderFinReportService
{
    /// <summary>
    /// Báo cáo == Tài Chính — Thu Chuyển khoản == theo nhân viên sale.
    /// </summary>
    Task<SmartTableResult<BankTransferSummaryBySaleResult>> GetBankTransferSummaryBySaleAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Tổng dòng cuối (grand total) của báo cáo theo nhân viên sale.
    /// </summary>
    Task<BankTransferSummaryBySaleTotalsResult> GetBankTransferSummaryBySaleTotalsAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo == Tài Chính — Thu Chuyển khoản == theo khách hàng.
    /// </summary>
    Task<SmartTableResult<BankTransferSummaryByCustomerResult>> GetBankTransferSummaryByCustomerAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Tổng dòng cuối (grand total) của báo cáo theo khách hàng.
    /// </summary>
    Task<BankTransferSummaryByCustomerTotalsResult> GetBankTransferSummaryByCustomerTotalsAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo == Tài Chính — Thu Chuyển khoản == chi tiết đơn hàng.
    /// </summary>
    Task<SmartTableResult<BankTransferOrderDetailResult>> GetBankTransferOrdersDetailAsync(SmartTableParam param, int userId);
}
