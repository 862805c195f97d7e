/*
 * Carries one message's delivery status, keyed by the external channel id and message id from a
 * webhook.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

public class DeliveryStatusUpdate
{
    public string ExternalChannelId { get; set; } = string.Empty;

    public string ExternalMessageId { get; set; } = string.Empty;

    public ChatDeliveryStatus Status { get; set; }
}
