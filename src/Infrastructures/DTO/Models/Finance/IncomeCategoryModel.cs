using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho Income Category
    /// </summary>
    public class IncomeCategoryModel : BaseModel<int>
    {
        /// <summary>
        /// Thứ tự hiển thị trong danh sách
        /// </summary>
        [Range(0, int.MaxValue, ErrorMessage = "Thứ tự hiển thị phải là số dương")]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// ID danh mục cha để tạo cấu trúc cây phân cấp
        /// </summary>
        public int? ParentId { get; set; }

        /// <summary>
        /// Tên danh mục doanh thu
        /// </summary>
        [Required(ErrorMessage = "Tên danh mục doanh thu là bắt buộc")]
        [MaxLength(128, ErrorMessage = "Tên danh mục doanh thu không được vượt quá 128 ký tự")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Mô tả chi tiết về danh mục doanh thu
        /// </summary>
        [MaxLength(256, ErrorMessage = "Mô tả không được vượt quá 256 ký tự")]
        public string Description { get; set; } = "";

        /// <summary>
        /// ID người phê duyệt danh mục
        /// </summary>
        public int ApprovedBy { get; set; }

        /// <summary>
        /// Username của người phê duyệt (free text)
        /// </summary>
        public string ApprovedByUserName { get; set; } = "";
    }
}
