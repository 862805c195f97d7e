using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại tệp đính kèm của phiếu bảo dưỡng. InvoiceProof là tên bộ đọc hoá đơn dùng cho Invoice.
/// </summary>
public enum TruckMaintenanceMediaType
{
    [Description("Hoá đơn")]
    Invoice = 1,
    [Description("Hoá đơn")]
    InvoiceProof = Invoice,
    [Description("Ảnh sửa chữa")]
    Photo = 3,
    [Description("Khác")]
    Other = 4
}
