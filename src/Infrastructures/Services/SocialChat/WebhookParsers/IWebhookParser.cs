/*
 * Contract for a per-platform webhook parser: it names its platform, parses a raw body and checks
 * a request signature.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

public interface IWebhookParser
{
    SocialPlatform Platform { get; }

    WebhookParseResult Parse(string rawBody);

    bool VerifySignature(WebhookRequestContext ctx, string secret);
}
