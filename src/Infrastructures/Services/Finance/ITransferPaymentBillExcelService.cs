using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Service xuất Excel cho phiếu bàn giao khách hàng
    /// </summary>
    public interface ITransferPaymentBillExcelService
    {
        /// <summary>
        /// Xuất danh sách phiếu bàn giao ra Excel
        /// </summary>
        /// <param name="model">Model xuất Excel</param>
        /// <returns>Kết quả xuất Excel</returns>
        Task<TransferPaymentBillExcelExportResult> ExportTransferPaymentBillsAsync(TransferPaymentBillExcelExportModel model);

        /// <summary>
        /// Xuất chi tiết phiếu bàn giao ra Excel
        /// </summary>
        /// <param name="transferPaymentBillId">ID phiếu bàn giao</param>
        /// <param name="model">Model xuất Excel</param>
        /// <returns>Kết quả xuất Excel</returns>
        Task<TransferPaymentBillExcelExportResult> ExportTransferPaymentBillDetailAsync(int transferPaymentBillId, TransferPaymentBillExcelExportModel model);

        /// <summary>
        /// Xuất danh sách đơn hàng có thể bàn giao của khách hàng ra Excel
        /// </summary>
        /// <param name="model">Model xuất Excel</param>
        /// <returns>Kết quả xuất Excel</returns>
        Task<TransferPaymentBillExcelExportResult> ExportCustomerTransferableOrdersAsync(CustomerTransferableOrdersExcelExportModel model);
    }
}
