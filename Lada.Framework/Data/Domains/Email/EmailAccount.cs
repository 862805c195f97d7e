/*
 * Holds one sender's settings, with host, port and login fields alongside region and key fields,
 * and ProviderType saying which kind of provider the account is.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Email;

/// <summary>A sending account. Password and SecretKey hold values protected by ISecretProtector, never plain text.</summary>
public class EmailAccount : BaseEntityWithKey<int>
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// New accounts default to SMTP until another provider type is set.
    /// </summary>
    public EmailProviderType ProviderType { get; set; } = EmailProviderType.Smtp;
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool UseSsl { get; set; }
    public string? Region { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    public string FromEmail { get; set; } = string.Empty;
    public string? FromName { get; set; }
    /// <summary>
    /// IsDefault is a plain flag, and nothing in this class keeps it unique across accounts.
    /// </summary>
    public bool IsDefault { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public string? Description { get; set; }
}
