using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances
{
    /// <summary>
    /// Model tài khoản ngân hàng cho danh sách
    /// </summary>
    public class BankAccountModel : BaseModel<int>
    {
        /// <summary>
        /// ID ngân hàng
        /// </summary>
        public int BankId { get; set; }

        /// <summary>
        /// Tên tài khoản
        /// </summary>
        [Required(ErrorMessage = "Tên tài khoản không được để trống")]
        [MaxLength(256, ErrorMessage = "Tên tài khoản không được vượt quá 256 ký tự")]
        public string AccountName { get; set; } = string.Empty;

        /// <summary>
        /// Số tài khoản
        /// </summary>
        [Required(ErrorMessage = "Số tài khoản không được để trống")]
        [MaxLength(50, ErrorMessage = "Số tài khoản không được vượt quá 50 ký tự")]
        public string AccountNumber { get; set; } = string.Empty;

        /// <summary>
        /// ID user quản lý tài khoản
        /// </summary>
        public int? ManagerUserId { get; set; }

        /// <summary>
        /// Loại tài khoản, Có là tài khoản nhận tiền
        /// </summary>
        public bool CanCollectCod { get; set; } = false;

        /// <summary>
        /// Tự động cập nhật số dư
        /// </summary>
        public bool AutoUpdateBalance { get; set; } = true;
    }
}
