namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public partial class ChatAgentPresenceService : IChatAgentPresenceService
{
}
