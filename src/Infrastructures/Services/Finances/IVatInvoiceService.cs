using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Paged search over VAT invoices already stored.
/// </summary>
public interface IVatInvoiceService
{
    /// <summary>
    /// Tìm kiếm danh sách hóa đơn VAT
    /// </summary>
    Task<SmartTableResult<VatInvoiceItem>> Search(SmartTableParam param);
}
