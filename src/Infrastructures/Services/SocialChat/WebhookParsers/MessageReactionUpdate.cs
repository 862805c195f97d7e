/*
 * Holds one reaction change on an external message: the channel, the user, the emoji (null on
 * removal), and whether the channel owner reacted.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

public class MessageReactionUpdate
{
    public string ExternalChannelId { get; set; } = string.Empty;

    public string ExternalUserId { get; set; } = string.Empty;

    public string ExternalMessageId { get; set; } = string.Empty;

    public string Emoji { get; set; }

    public bool IsRemoved { get; set; }

    public bool ByChannelOwner { get; set; }
}
