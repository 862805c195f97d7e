using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại tệp đính kèm của phiếu bảo dưỡng.
/// </summary>
public enum TruckMaintenanceMediaType
{
    [Description("Hoá đơn")]
    Invoice = 1,
    [Description("Chứng từ thanh toán")]
    InvoiceProof = 2,
    [Description("Ảnh sửa chữa")]
    Photo = 3,
    [Description("Khác")]
    Other = 4
}
