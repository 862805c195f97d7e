using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    /// <summary>
    /// Kết quả xuất Excel orders theo template (Generic version)
    /// Trả về cả file info và danh sách items đã export
    /// </summary>
    public class OrderExportResult<TExportItem> : OrderExportResult where TExportItem : class
    {
        /// <summary>
        /// Danh sách items đã export
        /// </summary>
        public List<TExportItem> ExportedItems { get; set; }

        /// <summary>
        /// Thông tin về cấu trúc cột Excel
        /// </summary>
        public List<ExportColumnInfo> ColumnInfo { get; set; } = new();
    }
}
