/*
 * Result of an Excel export: the saved file's details, the number of records and the start and end
 * timestamps.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

/// <summary>
/// Kết quả trả về khi xuất Excel vùng phủ chi nhánh.
/// </summary>
public class AgencyCoverageExcelResult : BaseResult
{
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public long FileSize { get; set; }
    public int TotalRecords { get; set; }
    public string? DownloadUrl { get; set; }
    public DateTimeOffset ProcessStartTime { get; set; }
    public DateTimeOffset ProcessEndTime { get; set; }
    /// <summary>
    /// A zero or negative span, such as an end time never set, gives 0; otherwise fractional
    /// milliseconds are cut off, so 12.7 becomes 12.
    /// </summary>
    public long ProcessingTimeMs => (ProcessEndTime - ProcessStartTime).TotalMilliseconds > 0
        ? (long)(ProcessEndTime - ProcessStartTime).TotalMilliseconds
        : 0;
}
