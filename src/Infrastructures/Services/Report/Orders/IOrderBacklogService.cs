#region USING

using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

#endregion

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Orders;

/// <summary>
/// Service đơn tồn đọng.
/// </summary>
public interface IOrderBacklogService
{
    /// <summary>
    /// Báo cáo == Tổng hợp đơn tồn đọng.
    /// </summary>
    Task<OrderBacklogResult> GetBacklogSummaryAsync(SmartTableParam param);

    /// <summary>
    /// Báo cáo == Tổng hợp đơn tồn đọng theo ĐẠI LÝ.
    /// </summary>
    Task<OrderBacklogByAgencyResult> GetBacklogSummaryByAgencyAsync(SmartTableParam param);

    /// <summary>
    /// Báo cáo == Tổng hợp đơn tồn đọng == Chi tiết đơn.
    /// </summary>
    Task<OrderBacklogDetailResult> GetBacklogDetailAsync(SmartTableParam param);
}
