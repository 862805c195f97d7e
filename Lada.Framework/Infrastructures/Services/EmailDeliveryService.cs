/*
 * Sends one HTML email through an EmailAccount and reports the outcome as an EmailDeliveryResult
 * instead of throwing. SendAsync checks the account, gets an SmtpClient from CreateClient, sends,
 * and times the whole attempt. SES accounts get a host built from their region and a password
 * derived by SesSmtpPassword; other accounts use their own host and their unprotected password.
 * Failures other than cancellation are logged and turned into a failed result carrying the error
 * text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Lada.Framework.Data.Domains.Email;
using Lada.Framework.Data.Enums;
using Microsoft.Extensions.Logging;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Delivers over SMTP. An Amazon SES account goes through the SES SMTP endpoint of its Region,
/// signing in with its AccessKey and the SMTP password derived from its SecretKey.
/// </summary>
public class EmailDeliveryService : IEmailDeliveryService
{
    /// <summary>
    /// Unprotects the stored SMTP password or SES secret key just before each use.
    /// </summary>
    private readonly ISecretProtector _secretProtector;
    private readonly ILogger<EmailDeliveryService>? _logger;

    public EmailDeliveryService(ISecretProtector secretProtector, ILogger<EmailDeliveryService>? logger = null)
    {
        _secretProtector = secretProtector;
        _logger = logger;
    }

    public async Task<EmailDeliveryResult> SendAsync(EmailAccount account, string toEmail, string subject, string htmlBody, CancellationToken cancellationToken = default)
    {
        // The provider name is set before any check, so even a failed result names it; it is empty
        // when the account is null.
        var result = new EmailDeliveryResult
        {
            ProviderUsed = account?.ProviderType.ToString().ToLowerInvariant() ?? string.Empty
        };
        var watch = Stopwatch.StartNew();
        try
        {
            // These checks throw inside the try, so a missing or inactive account yields a failed
            // result, not an exception.
            if (account == null)
                throw new InvalidOperationException("Không có tài khoản gửi email.");
            if (!account.IsActive)
                throw new InvalidOperationException("Tài khoản gửi email đang tắt.");

            using var client = CreateClient(account);
            using var message = new MailMessage
            {
                From = new MailAddress(account.FromEmail, account.FromName ?? string.Empty, Encoding.UTF8),
                Subject = subject ?? string.Empty,
                SubjectEncoding = Encoding.UTF8,
                Body = htmlBody ?? string.Empty,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = true,
            };
            // A malformed recipient address makes MailAddress throw, which is caught below as a
            // failed send.
            message.To.Add(new MailAddress(toEmail));

            await client.SendMailAsync(message, cancellationToken);
            result.Success = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Gửi email tới {ToEmail} qua tài khoản {AccountId} thất bại", toEmail, account?.Id);
            result.Success = false;
            // The inner exception's message is appended in parentheses, since SMTP failures often
            // keep the real cause there.
            result.Message = ex.InnerException != null ? $"{ex.Message} ({ex.InnerException.Message})" : ex.Message;
        }
        finally
        {
            watch.Stop();
            result.DurationMs = watch.ElapsedMilliseconds;
        }
        return result;
    }

    private SmtpClient CreateClient(EmailAccount account)
    {
        string host;
        // A port of zero or less falls back to 587.
        int port = account.Port > 0 ? account.Port : 587;
        string? user;
        string? password;

        if (account.ProviderType == EmailProviderType.AmazonSes)
        {
            if (string.IsNullOrWhiteSpace(account.Region))
                throw new InvalidOperationException("Tài khoản Amazon SES thiếu Region.");
            // An explicit Host overrides the regional endpoint; a Region of " eu-west-1 " gives
            // "email-smtp.eu-west-1.amazonaws.com".
            host = string.IsNullOrWhiteSpace(account.Host) ? $"email-smtp.{account.Region.Trim()}.amazonaws.com" : account.Host.Trim();
            user = account.AccessKey;
            var secret = _secretProtector.Unprotect(account.SecretKey ?? string.Empty);
            // With an empty secret the password stays null, so the credential below uses an empty
            // password.
            password = string.IsNullOrEmpty(secret) ? null : SesSmtpPassword(secret, account.Region.Trim());
        }
        else
        {
            if (string.IsNullOrWhiteSpace(account.Host))
                throw new InvalidOperationException("Tài khoản SMTP thiếu Host.");
            host = account.Host.Trim();
            user = account.Username;
            password = _secretProtector.Unprotect(account.Password ?? string.Empty);
        }

        // Timeout is in milliseconds: 30 seconds per send.
        var client = new SmtpClient(host, port)
        {
            EnableSsl = account.UseSsl,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Timeout = 30000,
        };
        // With no user name, no credentials are set.
        if (!string.IsNullOrEmpty(user))
        {
            client.UseDefaultCredentials = false;
            client.Credentials = new NetworkCredential(user, password ?? string.Empty);
        }
        return client;
    }

    /// <summary>The SES SMTP password of a secret access key (AWS' published derivation, version 4).</summary>
    private static string SesSmtpPassword(string secretAccessKey, string region)
    {
        static byte[] Sign(byte[] key, string message) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message));

        // The key is seeded with "AWS4" plus the secret and then chained through HMAC-SHA256, each
        // step signing the next fixed value: the constant, the region, "ses", "aws4_request" and
        // finally "SendRawEmail".
        var signature = Sign(Encoding.UTF8.GetBytes("AWS4" + secretAccessKey), "11111111");
        signature = Sign(signature, region);
        signature = Sign(signature, "ses");
        signature = Sign(signature, "aws4_request");
        signature = Sign(signature, "SendRawEmail");

        // Prefixes the version byte 0x04, so the 32-byte HMAC becomes 33 bytes and encodes to a
        // 44-character base64 password.
        var versioned = new byte[signature.Length + 1];
        versioned[0] = 0x04;
        Buffer.BlockCopy(signature, 0, versioned, 1, signature.Length);
        return Convert.ToBase64String(versioned);
    }
}
