/*
 * Implements the realtime notifier with methods that return an already-completed task. It does no
 * I/O, so callers can await it without any hub being present.
 */
using Lada.Framework.Data.Domains.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Bản không đẩy gì.</summary>
public class NoOpChatRealtimeNotifier : IChatRealtimeNotifier
{
    /// <summary>
    /// Each member ignores its arguments and returns Task.CompletedTask. Awaiting it therefore
    /// finishes immediately and never throws.
    /// </summary>
    public Task ConversationUpdatedAsync(ChatConversation conversation)
    {
        return Task.CompletedTask;
    }

    public Task MessageReceivedAsync(ChatConversation conversation, ChatMessage message)
    {
        return Task.CompletedTask;
    }

    public Task DeliveryUpdatedAsync(ChatMessage message)
    {
        return Task.CompletedTask;
    }

    public Task ScopeChangedAsync(int userId)
    {
        return Task.CompletedTask;
    }

    public Task ChannelScopeChangedAsync(int chatChannelId)
    {
        return Task.CompletedTask;
    }
}
