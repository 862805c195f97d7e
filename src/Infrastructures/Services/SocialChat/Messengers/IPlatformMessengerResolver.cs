/*
 * Maps a SocialPlatform value to the IPlatformMessenger used for that platform.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;

public interface IPlatformMessengerResolver
{
    IPlatformMessenger Resolve(SocialPlatform platform);
}
