/*
 * Input for registering a staff account, validated by data annotations. User name, password and
 * phone number are required, and an email, when present, must be well formed.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users;

/// <summary>A new staff account of a branch; UpdatedBy is the user creating it (0 for self-registration).</summary>
public class RegisterModel
{
    [Required(ErrorMessage = "Vui lòng nhập tên đăng nhập")]
    public string UserName { get; set; } = string.Empty;

    [Required(ErrorMessage = "Vui lòng nhập mật khẩu")]
    [DataType(DataType.Password)]
    public string Password { get; set; } = string.Empty;

    public string? FullName { get; set; }

    /// <summary>
    /// A null Email passes, since EmailAddress validates only supplied values.
    /// </summary>
    [EmailAddress(ErrorMessage = "Email không hợp lệ")]
    public string? Email { get; set; }

    [Required(ErrorMessage = "Vui lòng nhập số điện thoại")]
    public string PhoneNumber { get; set; } = string.Empty;

    public string? Address { get; set; }
    public int AgencyId { get; set; }
    /// <summary>
    /// PermissionId is optional, unlike AgencyId.
    /// </summary>
    public int? PermissionId { get; set; }
    public string? AttendanceCode { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
