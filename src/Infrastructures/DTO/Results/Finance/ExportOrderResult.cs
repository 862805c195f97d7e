using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Kết quả xuất Excel danh sách đơn hàng lịch sử thanh toán
/// </summary>
public class ExportOrderResult : BaseResult
{
    /// <summary>
    /// String fields default to empty rather than null.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public int TotalOrders { get; set; }
    public int NotFoundOrders { get; set; }
    public List<string> NotFoundOrderCodes { get; set; } = [];
    /// <summary>
    /// Stamped when the object is constructed, in server local time, unless it is overwritten.
    /// </summary>
    public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.Now;
    /// <summary>
    /// Summary example: 10 exported and 2 not found gives "Đã xuất 10 đơn hàng. Không tìm thấy 2
    /// đơn hàng."; with 0 not found the text ends in a trailing space.
    /// </summary>
    public string DownloadUrl { get; set; } = string.Empty;
    
    /// <summary>
    /// Thông tin tổng hợp
    /// </summary>
    public string Summary => $"Đã xuất {TotalOrders} đơn hàng. {(NotFoundOrders > 0 ? $"Không tìm thấy {NotFoundOrders} đơn hàng." : "")}";
}
