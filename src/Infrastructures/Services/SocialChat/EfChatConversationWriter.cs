using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>EF Core adapter for <see cref="IChatConversationWriter"/>.</summary>
public sealed class EfChatConversationWriter : IChatConversationWriter
{
    /// <summary>
    /// Only stored here; this adapter shows no writes through the repository yet, so it adds
    /// nothing beyond holding it.
    /// </summary>
    private readonly IRepository<ChatConversation> _conversationRepository;

    public EfChatConversationWriter(IRepository<ChatConversation> conversationRepository)
    {
        _conversationRepository = conversationRepository;
    }
}
