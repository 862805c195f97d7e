using Lada.Framework.Data.Domains.Email;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>Sends one HTML e-mail through a stored sending account.</summary>
public interface IEmailDeliveryService
{
    /// <summary>Never throws for a delivery failure: the result carries it.</summary>
    Task<EmailDeliveryResult> SendAsync(EmailAccount account, string toEmail, string subject, string htmlBody, CancellationToken cancellationToken = default);
}
