using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Tax invoice operations keyed either by invoice ID or by reconciliation slip ID. The two
    /// getters return null when nothing matches, so callers must handle a missing invoice. Deletion
    /// is documented as allowed only before confirmation, so callers should expect a failed
    /// BaseResult rather than an exception.
    /// </summary>
    public interface ITaxInvoiceService
    {
        /// <summary>
        /// Tạo hóa đơn thuế mới cho phiếu đối soát
        /// </summary>
        Task<TaxInvoiceResult> CreateTaxInvoiceAsync(CreateTaxInvoiceModel model, CurrentUser currentUser);

        /// <summary>
        /// Cập nhật trạng thái hóa đơn thuế
        /// </summary>
        Task<TaxInvoiceResult> UpdateTaxInvoiceStatusAsync(UpdateTaxInvoiceStatusModel model, CurrentUser currentUser);

        /// <summary>
        /// Lấy chi tiết hóa đơn thuế theo phiếu đối soát
        /// </summary>
        Task<TaxInvoiceItem?> GetTaxInvoiceByIdAsync(int id, CurrentUser currentUser);

        /// <summary>
        /// Lấy hóa đơn thuế của phiếu đối soát
        /// </summary>
        Task<TaxInvoiceItem?> GetTaxInvoiceBySlipIdAsync(int slipId, CurrentUser currentUser);

        /// <summary>
        /// Xóa hóa đơn thuế (chỉ cho phép khi chưa xác nhận)
        /// </summary>
        Task<BaseResult> DeleteTaxInvoiceAsync(int id, CurrentUser currentUser);
    }
}
