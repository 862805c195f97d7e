/*
 * Holds data shapes for the CRM area: a lead with its status, PicId and updater, a customer
 * account registration request validated through DataAnnotations attributes, and an optional
 * latitude and longitude pair for a customer address.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class LeadStatusModel
{
    public int Id { get; set; }

    /// <summary>
    /// MaxLength limits are enforced only when DataAnnotations validation runs on the model, not on
    /// assignment.
    /// </summary>
    [MaxLength(128)]
    public string FullName { get; set; } = string.Empty;

    [MaxLength(512)]
    public string PhoneNumber { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string SourcePath { get; set; } = string.Empty;

    public LeadStatus LeadStatus { get; set; }

    public string StatusContent { get; set; } = "";

    public string LeadStatusStr { get; set; } = "";

    public int PicId { get; set; }

    public string PicUserName { get; set; } = "";

    public int UpdatedBy { get; set; }

    public string UpdatedByUserName { get; set; } = "";
}

public class RegisterCustomerAccountModel
{
    public int CustomerId { get; set; }

    [Required(ErrorMessage = "Tên đăng nhập không để trống")]
    public string UserName { get; set; } = "";

    /// <summary>
    /// Required rejects null, empty or whitespace-only input, and MinLength(6) counts the
    /// characters of Password.
    /// </summary>
    [Required(ErrorMessage = "Mật khẩu không để trống")]
    [MinLength(6, ErrorMessage = "Mật khẩu tối thiểu 6 ký tự")]
    public string Password { get; set; } = "";

    /// <summary>
    /// Compare looks up the Password property by its name string, so renaming Password without
    /// changing this string breaks the check.
    /// </summary>
    [Compare("Password", ErrorMessage = "Xác nhận mật khẩu chưa khớp")]
    public string ConfirmPassword { get; set; } = "";
}

public class UpdateCustomerAddressCoordModel
{
    public int Id { get; set; }

    /// <summary>
    /// Both are nullable, so either coordinate can be absent.
    /// </summary>
    public double? Lat { get; set; }
    public double? Long { get; set; }
}
