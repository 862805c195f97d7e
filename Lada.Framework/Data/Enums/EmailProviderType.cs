using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>How an e-mail account sends: plain SMTP, or Amazon SES (through its SMTP endpoint of the account's Region).</summary>
public enum EmailProviderType
{
    [Description("SMTP")]
    Smtp = 1,
    [Description("Amazon SES")]
    AmazonSes = 2,
}
