using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig
{
    /// <summary>
    /// Model để cập nhật cấu hình
    /// </summary>
    public class UpdateAppConfigModel
    {
        /// <summary>
        /// Id của cấu hình cần cập nhật
        /// </summary>
        [Required(ErrorMessage = "Id là bắt buộc")]
        public int Id { get; set; }

        /// <summary>
        /// Key của cấu hình
        /// </summary>
        [Required(ErrorMessage = "Key là bắt buộc")]
        [MaxLength(512, ErrorMessage = "Key không được vượt quá 512 ký tự")]
        public string Key { get; set; } = string.Empty;

        /// <summary>
        /// Giá trị của cấu hình
        /// </summary>
        [Required(ErrorMessage = "Value là bắt buộc")]
        [MaxLength(1024, ErrorMessage = "Value không được vượt quá 1024 ký tự")]
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Mô tả cấu hình
        /// </summary>
        [MaxLength(2048, ErrorMessage = "Description không được vượt quá 2048 ký tự")]
        public string? Description { get; set; }
    }
}
