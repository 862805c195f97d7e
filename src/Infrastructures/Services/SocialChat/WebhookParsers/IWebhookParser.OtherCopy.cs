/*
 * Each parser names its Platform, turns a raw body string into a WebhookParseResult, and checks a
 * request's signature against a secret.
 */
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

/// <summary>
/// Bóc payload webhook của một platform thành event trung gian.
/// </summary>
public interface IWebhookParser
{
    SocialPlatform Platform { get; }
    WebhookParseResult Parse(string rawBody);

    /// <summary>
    /// Xác thực chữ ký.
    /// </summary>
    bool VerifySignature(WebhookRequestContext ctx, string secret);
}
