using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Kết quả xuất Excel phiếu đối soát khách hàng
/// </summary>
public class CustomerReconciliationSlipExcelExportResult : BaseResult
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
    /// Số lượng đơn hàng đã xuất
    /// </summary>
    public int TotalRecords { get; set; }
    
    /// <summary>
    /// URL download (nếu có)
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

    /// <summary>
    /// Thông tin chi tiết về quá trình xử lý
    /// </summary>
    public CustomerReconciliationSlipExcelProcessInfo ProcessInfo { get; set; } = new CustomerReconciliationSlipExcelProcessInfo();
}

/// <summary>
/// Thông tin chi tiết về quá trình xử lý phiếu đối soát khách hàng
/// </summary>
public class CustomerReconciliationSlipExcelProcessInfo
{
    /// <summary>
    /// Thời gian truy vấn database (ms)
    /// </summary>
    public long DatabaseQueryTimeMs { get; set; }
    
    /// <summary>
    /// Thời gian chuyển đổi dữ liệu (ms)
    /// </summary>
    public long DataConversionTimeMs { get; set; }
    
    /// <summary>
    /// Thời gian tạo file Excel (ms)
    /// </summary>
    public long ExcelGenerationTimeMs { get; set; }
    
    /// <summary>
    /// Thời gian lưu file (ms)
    /// </summary>
    public long FileSaveTimeMs { get; set; }
    
    /// <summary>
    /// Tổng thời gian xử lý chi tiết (ms)
    /// </summary>
    public long TotalProcessingTimeMs => 
        DatabaseQueryTimeMs + DataConversionTimeMs + ExcelGenerationTimeMs + FileSaveTimeMs;
}
