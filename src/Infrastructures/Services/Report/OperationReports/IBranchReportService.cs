using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;

/// <summary>
/// Service Báo cáo == Chi nhánh (đại lý).
/// </summary>
public interface IBranchReportService
{
    /// <summary>
    /// Báo cáo == Thống kê số tiền từng đại lý theo khoảng ngày.
    ///
    /// AgencyIds optional — nếu caller truyền thì chỉ trả
    /// đại lý được chọn; null/empty → toàn bộ.
    /// </summary>
    /// <param name="fromDate">Ngày bắt đầu.</param>
    /// <param name="toDate">Ngày kết thúc.</param>
    /// <param name="agencyIds">Danh sách ID đại lý được chọn. Null/empty = tất cả.</param>
    Task<List<AgencyRevenueStatisticsItem>> GetAgencyRevenueStatisticsAsync(
        DateTimeOffset fromDate,
        DateTimeOffset toDate,
        IReadOnlyList<int>? agencyIds = null);
}
