using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;

/// <summary>
/// Kết quả xuất Excel báo cáo bơm thẻ xăng
/// </summary>
public class FuelRefillExcelExportResult : BaseResult
{
    /// <summary>
    /// Đường dẫn file Excel đã tạo
    /// </summary>
    public string? FilePath { get; set; }
    
    /// <summary>
    /// Tên file Excel
    /// </summary>
    public string? FileName { get; set; }
    
    /// <summary>
    /// Kích thước file (bytes)
    /// </summary>
    public long FileSize { get; set; }
    
    /// <summary>
    /// Số lượng bản ghi đã xuất
    /// </summary>
    public int TotalRecords { get; set; }
    
    /// <summary>
    /// URL download file (nếu có)
    /// </summary>
    public string? DownloadUrl { get; set; }
    
    /// <summary>
    /// Thời gian bắt đầu xử lý
    /// </summary>
    public DateTimeOffset ProcessStartTime { get; set; }
    
    /// <summary>
    /// Thời gian kết thúc xử lý
    /// </summary>
    public DateTimeOffset ProcessEndTime { get; set; }
    
    /// <summary>
    /// Thời gian xử lý (milliseconds)
    /// </summary>
    public long ProcessingTimeMs => 
        (long)(ProcessEndTime - ProcessStartTime).TotalMilliseconds > 0 
            ? (long)(ProcessEndTime - ProcessStartTime).TotalMilliseconds 
            : 0;
}
