using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model UserBankAccount để sử dụng trong API
    /// </summary>
    public class UserBankAccountModel : BaseModel<int>
    {
        /// <summary>
        /// ID người dùng
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Tên chủ tài khoản
        /// </summary>
        [Required(ErrorMessage = "Tên chủ tài khoản là bắt buộc")]
        [MaxLength(256, ErrorMessage = "Tên chủ tài khoản không được quá 256 ký tự")]
        public string AccountHolderName { get; set; } = string.Empty;

        /// <summary>
        /// Mã ngân hàng
        /// </summary>
        [Required(ErrorMessage = "Ngân hàng là bắt buộc")]
        public int BankId { get; set; }

        /// <summary>
        /// Số tài khoản ngân hàng
        /// </summary>
        [Required(ErrorMessage = "Số tài khoản là bắt buộc")]
        [MaxLength(64, ErrorMessage = "Số tài khoản không được quá 64 ký tự")]
        public string AccountNumber { get; set; } = string.Empty;

        /// <summary>
        /// Là tài khoản mặc định
        /// </summary>
        public bool IsDefault { get; set; } = false;

        /// <summary>
        /// Ghi chú
        /// </summary>
        [MaxLength(512, ErrorMessage = "Ghi chú không được quá 512 ký tự")]
        public string Note { get; set; } = string.Empty;

    }
}
