using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    /// <summary>
    /// Kết quả xuất Excel orders theo template
    /// </summary>
    public class OrderExportResult : BaseResult
    {
        /// <summary>
        /// Template type được sử dụng
        /// </summary>
        public OrderExportTemplateType TemplateType { get; set; }
        
        /// <summary>
        /// Tên template
        /// </summary>
        public string TemplateName { get; set; } = string.Empty;
        
        /// <summary>
        /// Đường dẫn file Excel
        /// </summary>
        public string FilePath { get; set; } = string.Empty;
        
        /// <summary>
        /// Tên file
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        
        /// <summary>
        /// Kích thước file (bytes)
        /// </summary>
        public long FileSize { get; set; }
        
        /// <summary>
        /// URL download file
        /// </summary>
        public string DownloadUrl { get; set; } = string.Empty;
        
        /// <summary>
        /// Thông tin xử lý
        /// </summary>
        public OrderExportProcessInfo ProcessInfo { get; set; } = new();
        
        /// <summary>
        /// NotFoundOrders is a separate count; it is not derived from the code or id lists.
        /// </summary>
        public int TotalOrders { get; set; }
        public int NotFoundOrders { get; set; }
        public List<string> NotFoundOrderCodes { get; set; } = new();
        public List<int> NotFoundOrderIds { get; set; } = new();
        /// <summary>
        /// Start time is stamped when the object is built, so create it when processing begins.
        /// </summary>
        public DateTimeOffset ProcessStartTime { get; set; } = DateTimeOffset.Now;
        public DateTimeOffset ProcessEndTime { get; set; }
        public DateTimeOffset CreatedTime { get; set; } = DateTimeOffset.Now;
        /// <summary>
        /// Negative until MarkProcessCompleted is called, because ProcessEndTime is still the
        /// default. For example, 10:00:00.000 to 10:00:01.250 gives 1250.
        /// </summary>
        public long ProcessingTimeMs => (long)(ProcessEndTime - ProcessStartTime).TotalMilliseconds;
        /// <summary>
        /// The not-found sentence appears only when NotFoundOrders is above zero.
        /// </summary>
        public string Summary =>
            $"Đã xuất {TotalOrders} đơn hàng bằng template {TemplateName}. " +
            $"{(NotFoundOrders > 0 ? $"Không tìm thấy {NotFoundOrders} đơn hàng. " : "")}" +
            $"Thời gian xử lý: {ProcessingTimeMs}ms.";

        /// <summary>
        /// Call once, after the export ends, so ProcessingTimeMs and Summary show the real
        /// duration.
        /// </summary>
        public void MarkProcessCompleted()
        {
            ProcessEndTime = DateTimeOffset.Now;
        }
    }
    
    /// <summary>
    /// Thông tin xử lý export
    /// </summary>
    public class OrderExportProcessInfo
    {
        /// <summary>
        /// Thời gian query dữ liệu từ database (ms)
        /// </summary>
        public long DatabaseQueryTimeMs { get; set; }
        
        /// <summary>
        /// Thời gian xử lý dữ liệu (convert sang items) (ms)
        /// </summary>
        public long DataConversionTimeMs { get; set; }
        
        /// <summary>
        /// Thời gian tạo file Excel (ms)
        /// </summary>
        public long ExcelGenerationTimeMs { get; set; }
        
        /// <summary>
        /// Tổng thời gian xử lý
        /// </summary>
        public long TotalProcessingTimeMs => DatabaseQueryTimeMs + DataConversionTimeMs + ExcelGenerationTimeMs;
        
        /// <summary>
        /// Số record đã xử lý
        /// </summary>
        public int ProcessedRecords { get; set; }
        
        /// <summary>
        /// Số cột đã export
        /// </summary>
        public int ExcelColumns { get; set; }
        
        /// <summary>
        /// Số dòng đã export
        /// </summary>
        public int ExcelRows { get; set; }
        
        /// <summary>
        /// Cảnh báo nếu có
        /// </summary>
        public List<string> Warnings { get; set; } = new();
        
        /// <summary>
        /// Thông tin debug
        /// </summary>
        public Dictionary<string, object> DebugInfo { get; set; } = new();
        
        /// <summary>
        /// Memory usage (peak) in bytes
        /// </summary>
        public long PeakMemoryUsage { get; set; }
    }
}
