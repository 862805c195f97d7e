using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    /// <summary>
    /// Kết quả xuất danh sách đơn ra Excel: where the file was saved, its download link and size,
    /// how many orders it holds and how long it took.
    /// </summary>
    public class OrderExcelExportResult : BaseResult
    {
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public long FileSize { get; set; }
        public int TotalRecords { get; set; }
        public DateTimeOffset ProcessStartTime { get; set; } = DateTimeOffset.Now;
        public DateTimeOffset ProcessEndTime { get; set; }
        public long ProcessingTimeMs => (long)(ProcessEndTime - ProcessStartTime).TotalMilliseconds;
    }
}
