using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Kết quả trả về cho các thao tác với hóa đơn VAT
/// </summary>
public class TaxInvoiceResult : BaseResult
{
    /// <summary>
    /// Status is numeric; StatusName is the display text passed alongside it.
    /// </summary>
    public int TaxInvoiceId { get; set; }
    public string InvoiceNumber { get; set; }  = string.Empty;
    public int Status { get; set; }
    public string StatusName { get; set; }  = string.Empty;
}
