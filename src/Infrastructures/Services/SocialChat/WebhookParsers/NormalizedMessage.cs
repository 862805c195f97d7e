/*
 * Platform-neutral form of one chat message taken from a webhook, with the channel, user,
 * direction, content, attachment, reply and time details that a caller needs to store it.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

public class NormalizedMessage
{
    public SocialPlatform Platform { get; set; }

    public string ExternalChannelId { get; set; } = string.Empty;

    public string ExternalUserId { get; set; } = string.Empty;

    public string ExternalUserName { get; set; }

    public string AvatarUrl { get; set; }

    /// <summary>
    /// Defaults to incoming; the Facebook parser sets Outgoing only for echoes of messages the page
    /// sent.
    /// </summary>
    public ChatMessageDirection Direction { get; set; } = ChatMessageDirection.Incoming;

    public ChatContentType ContentType { get; set; }

    public string Content { get; set; } = string.Empty;

    public string AttachmentUrl { get; set; }

    public string ExternalMessageId { get; set; }

    public string ReplyToExternalMessageId { get; set; }

    public string ExternalConversationId { get; set; }

    public bool IsAnonymous { get; set; }

    public string ExternalAdminId { get; set; }

    public DateTimeOffset Timestamp { get; set; }
}
