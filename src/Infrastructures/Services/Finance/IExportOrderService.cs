using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Service xuất danh sách đơn hàng ra file Excel
    /// </summary>
    public interface IExportOrderService
    {
        /// <summary>
        /// Xuất danh sách đơn hàng ra file Excel theo điều kiện lọc
        /// </summary>
        /// <param name="model">Thông tin lọc và đường dẫn file</param>
        /// <returns>Kết quả xuất file</returns>
        Task<ExportOrderResult> ExportOrdersToExcelAsync(ExportOrderModel model);

        /// <summary>
        /// Xuất đơn hàng theo danh sách ID cụ thể
        /// </summary>
        /// <param name="orderIds">Danh sách ID đơn hàng</param>
        /// <param name="filePath">Đường dẫn lưu file</param>
        /// <returns>Kết quả xuất file</returns>
        Task<ExportOrderResult> ExportOrdersByIdsAsync(List<int> orderIds, string filePath);

        /// <summary>
        /// Xuất đơn hàng theo danh sách mã đơn hàng cụ thể
        /// </summary>
        /// <param name="orderCodes">Danh sách mã đơn hàng</param>
        /// <param name="filePath">Đường dẫn lưu file</param>
        /// <returns>Kết quả xuất file</returns>
        Task<ExportOrderResult> ExportOrdersByCodesAsync(List<string> orderCodes, string filePath);
    }
}
