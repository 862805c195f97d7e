using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model cho Expense Category
    /// </summary>
    public class ExpenseCategoryModel : BaseModel<int>
    {
        /// <summary>
        /// Mã danh mục chi phí
        /// </summary>
        [Required(ErrorMessage = "Mã danh mục chi phí là bắt buộc")]
        [MaxLength(20, ErrorMessage = "Mã danh mục không được vượt quá 20 ký tự")]
        public string Code { get; set; } = "";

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
        /// Tên danh mục chi phí
        /// </summary>
        [Required(ErrorMessage = "Tên danh mục chi phí là bắt buộc")]
        [MaxLength(128, ErrorMessage = "Tên danh mục chi phí không được vượt quá 128 ký tự")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Mô tả chi tiết về danh mục chi phí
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

        /// <summary>
        /// Mã tài khoản dùng cho bút toán ghi nợ/có trong kế toán (tối đa 50 ký tự)
        /// </summary>
        [MaxLength(50, ErrorMessage = "Mã tài khoản không được vượt quá 50 ký tự")]
        public string? AccountCode { get; set; }
    }
}
