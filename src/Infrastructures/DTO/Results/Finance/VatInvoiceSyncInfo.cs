using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Thông tin đồng bộ hóa đơn VAT
/// </summary>
public class VatInvoiceSyncInfo
{
    /// <summary>
    /// Có lịch sử đồng bộ
    /// </summary>
    public bool HasSyncHistory { get; set; }
    
    /// <summary>
    /// Thời gian đồng bộ cuối cùng
    /// </summary>
    public DateTimeOffset? LastSyncTime { get; set; }
    
    /// <summary>
    /// Phạm vi ngày đồng bộ
    /// </summary>
    public string? SyncDateRange { get; set; }
    
    /// <summary>
    /// Trạng thái đồng bộ
    /// </summary>
    public string? Status { get; set; }
        
    /// <summary>
    /// Số lượng hóa đơn được thêm mới
    /// </summary>
    public int InsertedCount { get; set; }
    
    /// <summary>
    /// Số lượng hóa đơn được cập nhật
    /// </summary>
    public int UpdatedCount { get; set; }
    
    /// <summary>
    /// Tổng số hóa đơn được xử lý
    /// </summary>
    public int TotalCount { get; set; }
    
    /// <summary>
    /// Thời gian thực hiện (giây)
    /// </summary>
    public double DurationSeconds { get; set; }
    
    /// <summary>
    /// Loại đồng bộ (Manual/Auto)
    /// </summary>
    public string? SyncType { get; set; }
    
    /// <summary>
    /// Thông báo lỗi (nếu có)
    /// </summary>
    public string? ErrorMessage { get; set; }
        
    /// <summary>
    /// Thông báo cho người dùng
    /// </summary>
    public string? Message { get; set; }
}
