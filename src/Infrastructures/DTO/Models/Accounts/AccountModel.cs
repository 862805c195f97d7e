/*
 * Request bodies for signing in and for refreshing a token.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Accounts
{
    public class LoginModel
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only strings by default.
        /// </summary>
        [Required(ErrorMessage = "Vui lòng nhập tên đăng nhập hoặc email")]
        public string UserName { get; set; }

        [Required(ErrorMessage = "Vui lòng nhập mật khẩu")]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// Device fields default to empty strings, so omitting them still passes validation.
        /// </summary>
        public string DeviceId { get; set; } = string.Empty;

        public string DeviceInfo { get; set; } = string.Empty;

        public bool IsRemember { get; set; }
    }

    public class RefreshTokenModel
    {
        /// <summary>
        /// Carries no validation attribute, unlike the login fields.
        /// </summary>
        public string RefreshToken { get; set; }

        public string? DeviceId { get; set; }
    }
}
