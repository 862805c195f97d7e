using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Service xuất Excel danh sách đối soát khách hàng
    /// </summary>
    public interface IReconciliationExcelService
    {
        /// <summary>
        /// Xuất danh sách đối soát theo tiêu chí lọc
        /// </summary>
        /// <param name="model">Tiêu chí lọc</param>
        /// <returns>Kết quả xuất Excel</returns>
        Task<ReconciliationExcelExportResult> ExportReconciliationsAsync(ReconciliationExcelExportModel model);

        /// <summary>
        /// Xuất chi tiết đối soát
        /// </summary>
        /// <param name="reconciliationId">ID đối soát</param>
        /// <param name="model">Tùy chọn xuất</param>
        /// <returns>Kết quả xuất Excel</returns>
        Task<ReconciliationExcelExportResult> ExportReconciliationDetailAsync(int reconciliationId, ReconciliationExcelExportModel model);
    }
}
