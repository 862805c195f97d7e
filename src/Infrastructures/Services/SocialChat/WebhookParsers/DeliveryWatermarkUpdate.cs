/*
 * Carries one user's watermark time in an external channel, together with the delivery status that
 * the watermark marks.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

public class DeliveryWatermarkUpdate
{
    public string ExternalChannelId { get; set; } = string.Empty;

    public string ExternalUserId { get; set; } = string.Empty;

    public DateTimeOffset Watermark { get; set; }

    public ChatDeliveryStatus Status { get; set; }
}
