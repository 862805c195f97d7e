/*
 * Sending account flattened for lists, built on BaseItem<int>. It carries host, port, username and
 * SSL settings and also region and access-key settings, beside ProviderType and its display text
 * ProviderTypeDisplay.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Email;

/// <summary>A row of the sending-account list. Secrets never leave the server: only whether they are set.</summary>
public class EmailAccountItem : BaseItem<int>
{
    public string Name { get; set; } = string.Empty;
    public EmailProviderType ProviderType { get; set; }
    public string ProviderTypeDisplay { get; set; } = string.Empty;
    public string? Host { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    public bool UseSsl { get; set; }
    public string? Region { get; set; }
    /// <summary>
    /// AccessKey is sent as it is; only the password and the secret key are reduced to the
    /// HasPassword and HasSecretKey flags.
    /// </summary>
    public string? AccessKey { get; set; }
    public string FromEmail { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public string? Description { get; set; }
    public bool HasPassword { get; set; }
    public bool HasSecretKey { get; set; }
}
