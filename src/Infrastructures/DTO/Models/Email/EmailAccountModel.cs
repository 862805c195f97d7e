/*
 * Holds one email sending account: a name, provider type, host settings, login, sender identity,
 * sort order, active and default flags, and region and key fields. Only Name, ProviderType and
 * FromEmail are required. The other strings are optional with length caps. Defaults are SMTP, port
 * 587, SSL on and active.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Email;

public class EmailAccountModel : BaseModel<int>
{
    [Required(ErrorMessage = "Tên tài khoản là bắt buộc.")]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "Loại nhà cung cấp là bắt buộc.")]
    public EmailProviderType ProviderType { get; set; } = EmailProviderType.Smtp;

    [StringLength(200)]
    public string? Host { get; set; }

    /// <summary>
    /// Port has no range check, so 0 or a negative value passes.
    /// </summary>
    public int Port { get; set; } = 587;

    public bool UseSsl { get; set; } = true;

    [StringLength(200)]
    public string? Username { get; set; }

    [StringLength(500)]
    public string? Password { get; set; }

    [Required(ErrorMessage = "Email người gửi là bắt buộc.")]
    [StringLength(200)]
    [EmailAddress(ErrorMessage = "Email người gửi không hợp lệ.")]
    public string FromEmail { get; set; } = string.Empty;

    [StringLength(200)]
    public string? FromName { get; set; }

    public bool IsDefault { get; set; }

    public bool IsActive { get; set; } = true;

    public int SortOrder { get; set; }

    [StringLength(50)]
    public string? Region { get; set; }

    [StringLength(200)]
    public string? AccessKey { get; set; }

    [StringLength(500)]
    public string? SecretKey { get; set; }

    [StringLength(1000)]
    public string? Description { get; set; }
}
