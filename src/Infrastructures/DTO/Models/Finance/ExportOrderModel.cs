using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho việc xuất Excel đơn hàng
    /// </summary>
    public class ExportOrderModel : BaseModel<int>
    {
        /// <summary>
        /// Danh sách ID đơn hàng cần xuất
        /// </summary>
        public List<int> OrderIds { get; set; } = new List<int>();

        /// <summary>
        /// Danh sách mã đơn hàng cần xuất
        /// </summary>
        public List<string> OrderCodes { get; set; } = new List<string>();

        /// <summary>
        /// Tên file Excel
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Bao gồm thông tin chi tiết
        /// </summary>
        public bool IncludePackageDetails { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin địa chỉ
        /// </summary>
        public bool IncludeAddressDetails { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin tài chính
        /// </summary>
        public bool IncludeFinanceDetails { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin thời gian
        /// </summary>
        public bool IncludeTimeDetails { get; set; } = true;

        /// <summary>
        /// Đường dẫn folder để xuất file
        /// </summary>
        public string? FolderPath { get; set; }
    }
}
