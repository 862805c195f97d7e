using Lada.Framework.DTO;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Model dùng để export Excel các đơn hàng theo danh sách OrderIds
    /// </summary>
    public class OrderExportModel : BaseModel<int>
    {
        /// <summary>
        /// Danh sách mã đơn hàng cần export (Id)
        /// </summary>
        public List<int> OrderIds { get; set; } = new();

        /// <summary>
        /// Hoặc danh sách mã code đơn hàng cần export
        /// </summary>
        public List<string>? OrderCodes { get; set; } = new();

        /// <summary>
        /// Tên file xuất
        /// </summary>
        public string FileName { get; set; } = string.Empty;

        /// <summary>
        /// Loại template báo cáo cần sử dụng
        /// </summary>
        public OrderExportTemplateType TemplateType { get; set; } = OrderExportTemplateType.Basic;

        /// <summary>
        /// Có bao gồm chi tiết thông tin kiện hàng không
        /// </summary>
        public bool IncludePackageDetails { get; set; } = true;

        /// <summary>
        /// Có bao gồm chi tiết thông tin địa chỉ không
        /// </summary>
        public bool IncludeAddressDetails { get; set; } = true;

        /// <summary>
        /// Có bao gồm chi tiết thông tin tài chính không
        /// </summary>
        public bool IncludeFinanceDetails { get; set; } = true;

        /// <summary>
        /// Có bao gồm chi tiết thông tin thời gian không
        /// </summary>
        public bool IncludeTimeDetails { get; set; } = true;

        /// <summary>
        /// Có bao gồm chi tiết theo dõi vận chuyển (tracking events)
        /// </summary>
        public bool IncludeTrackingDetails { get; set; } = false;

        /// <summary>
        /// Có bao gồm chi tiết hình ảnh/phiếu giao hàng
        /// </summary>
        public bool IncludeMediaDetails { get; set; } = false;

        /// <summary>
        /// Tên worksheet
        /// </summary>
        public string? WorksheetName { get; set; }

        /// <summary>
        /// Đường dẫn folder temp
        /// </summary>
        public string? FolderPath { get; set; }

        /// <summary>
        /// Thêm thông tin bổ sung (JSON string cho xử lý các option động)
        /// </summary>
        public string? AdditionalOptions { get; set; }

        /// <summary>
        /// Validate model
        /// </summary>
        public System.Collections.Generic.List<string> Validate()
        {
            // Checks are independent, so one request can produce several messages. An empty list
            // means the model passed.
            var validationErrors = new System.Collections.Generic.List<string>();

            // Kiểm tra phải có ít nhất một list ID hoặc code
            if ((OrderIds == null || !OrderIds.Any()) &&
                (OrderCodes == null || !OrderCodes.Any()))
            {
                // This fails only when both lists are null or empty. Supplying either one is
                // enough.
                validationErrors.Add("Vui lòng cung cấp danh sách OrderId hoặc OrderCode");
            }

            // Validate OrderIds
            if (OrderIds != null && OrderIds.Any() && OrderIds.Any(id => id <= 0))
                validationErrors.Add("OrderId phải lớn hơn 0");

            // Validate OrderCodes
            if (OrderCodes != null && OrderCodes.Any() && OrderCodes.Any(string.IsNullOrWhiteSpace))
                validationErrors.Add("OrderCode không được để trống");

            return validationErrors;
        }

        /// <summary>
        /// Lấy tên template theo TemplateType
        /// </summary>
        public string GetTemplateTypeName()
        {
            // Any value outside the listed members, such as an integer cast to the enum, maps to
            // "Unknown". A new template member needs its own arm here, or it will also export as
            // "Unknown".
            return TemplateType switch
            {
                OrderExportTemplateType.Finance => "Finance",
                OrderExportTemplateType.Operations => "Operations",
                OrderExportTemplateType.Logistics => "Logistics",
                OrderExportTemplateType.Reporting => "Reporting",
                OrderExportTemplateType.Customer => "Customer",
                OrderExportTemplateType.Basic => "Basic",
                OrderExportTemplateType.Full => "Full",
                OrderExportTemplateType.Custom => "Custom",
                _ => "Unknown"
            };
        }
    }
}
