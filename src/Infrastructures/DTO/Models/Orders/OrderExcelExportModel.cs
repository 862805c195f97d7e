using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Helpers;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Model dùng để export Excel với SmartTable search parameters
    /// </summary>
    public class OrderExcelExportModel : BaseModel<int>
    {
        /// <summary>
        /// SmartTable search parameters để lọc dữ liệu export
        /// </summary>
        public SmartTableParam SearchParam { get; set; } = new SmartTableParam();

        /// <summary>
        /// Hiển thị header trong Excel hay không
        /// </summary>
        public bool IncludeHeader { get; set; } = true;

        /// <summary>
        /// Format ngày tháng trong Excel
        /// </summary>
        public bool FormatDates { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin địa chỉ người gửi và người nhận
        /// </summary>
        public bool IncludeAddresses { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin các kiện hàng (số lượng, cân nặng)
        /// </summary>
        public bool IncludePackages { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin tài chính (phí, giá trị COD)
        /// </summary>
        public bool IncludeFinancial { get; set; } = true;

        /// <summary>
        /// Bao gồm thông tin thời gian xử lý
        /// </summary>
        public bool IncludeTimeTrack { get; set; } = true;

        /// <summary>
        /// Tên file xuất (optional - auto generate nếu để trống)
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Folder name để lưu temp file
        /// </summary>
        public string? FolderPath { get; set; }

        /// <summary>
        /// Validate model
        /// </summary>
        public System.Collections.Generic.List<string> Validate()
        {
            // Errors are collected into a list instead of being thrown, so the caller gets every
            // message at once. An empty list means the model passed.
            var validationErrors = new System.Collections.Generic.List<string>();

            // SearchParam starts as a new instance, so this check only fires when a caller sets it
            // to null explicitly. Validation then returns with this single message.
            if (SearchParam == null)
            {
                validationErrors.Add("SearchParam không được null");
                return validationErrors;
            }

            return validationErrors;
        }
    }
}
