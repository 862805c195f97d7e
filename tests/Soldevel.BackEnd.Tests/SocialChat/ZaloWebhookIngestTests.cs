/*
 * Feeds a Zalo OA text webhook into the real SocialChatService twice and checks, against
 * PostgreSQL, that exactly one conversation and one message result. Each delivery gets a fresh
 * context and a freshly wired service, as a separate request would, so the second delivery can
 * only learn of the first one through the rows it committed. Service wires the service, the
 * distribution engine and the assignment journal over one context. It gives them a no-op realtime
 * notifier and no platform messengers, so nothing is sent out.
 */
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>
/// A Zalo OA webhook for a customer's text opens a conversation on the channel and stores the
/// message as unread and waiting; the same event delivered again (Zalo retries) stores nothing new.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ZaloWebhookIngestTests(PostgresDatabase database)
{
    [Fact]
    public async Task Customer_text_opens_a_conversation_once_even_when_redelivered()
    {
        // The GUID tag makes the OA id, user id and message id unique, so the queries below match
        // only this test's channel and message.
        var tag = Guid.NewGuid().ToString("N");
        var oaId = "oa-" + tag;
        var userId = "user-" + tag;
        int channelId;
        using (var context = database.CreateContext())
        {
            // A manually assigned channel: no automatic distribution runs for it.
            var channel = new ChatChannel { Platform = SocialPlatform.Zalo, ExternalChannelId = oaId, Name = "OA test", IsActive = true, AssignmentMode = ChatAssignmentMode.Manual };
            await new Repository<ChatChannel>(context).InsertAsync(channel);
            channelId = channel.Id;
        }

        // The raw JSON the Zalo parser reads; $$$ interpolation leaves the JSON's own single
        // braces literal, and the recipient id ties the event to the channel seeded above.
        var body = $$$"""
            {"app_id":"123","event_name":"user_send_text","timestamp":"1765700000000",
             "sender":{"id":"{{{userId}}}"},"recipient":{"id":"{{{oaId}}}"},
             "message":{"text":"Cho em hỏi giá cước","msg_id":"msg-{{{tag}}}"}}
            """;
        // The same request object is used for both deliveries, so the second one carries the same
        // msg_id.
        var request = new WebhookRequestContext { RawBody = body };

        // Two passes stand for Zalo redelivering the same event.
        for (var delivery = 0; delivery < 2; delivery++)
        {
            using var context = database.CreateContext();
            await Service(context).ProcessWebhookAsync(new ZaloWebhookParser(), request);
        }

        using var check = database.CreateContext();
        // SingleAsync fails if the second delivery opened another conversation on the channel.
        var conversation = await check.Set<ChatConversation>().SingleAsync(c => c.ChatChannelId == channelId);
        Assert.Equal(userId, conversation.ExternalUserId);
        // Still 1 after two deliveries, so the repeat was not counted as a second unread message.
        Assert.Equal(1, conversation.UnreadCount);
        Assert.NotNull(conversation.WaitingSinceAt);
        // No staff is assigned because the channel's mode is Manual.
        Assert.Null(conversation.AssignedStaffId);
        // SingleAsync also shows that the redelivered msg_id stored no second message.
        var message = await check.Set<ChatMessage>().SingleAsync(m => m.ConversationId == conversation.Id);
        Assert.Equal(ChatMessageDirection.Incoming, message.Direction);
        Assert.Equal(ChatContentType.Text, message.ContentType);
        Assert.Equal("Cho em hỏi giá cước", message.Content);
        Assert.Equal("msg-" + tag, message.ExternalMessageId);
        // SentAt is the payload's timestamp string read as Unix milliseconds, not the time of
        // processing.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1765700000000), message.SentAt);
    }

    /// <summary>
    /// The real service and the repositories it writes through. The collaborators a manual
    /// channel's inbound text never reaches (staff scope, visibility, customer alignment, the
    /// waiting context of list items) are left out.
    /// </summary>
    private static SocialChatService Service(LadaDbContext context)
    {
        // The staff directory and the journal are shared by the engine and the service, so both
        // work through the same instances.
        var staffDirectory = new ChatStaffDirectory(new UserRepository<User>(context), new MemoryCache(new MemoryCacheOptions()));
        var journal = new ChatAssignmentJournal(new Repository<ChatConversationAssignment>(context), new Repository<ChatConversation>(context), staffDirectory);
        var notifier = new NoOpChatRealtimeNotifier();
        var engine = new ChatDistributionEngine(
            new Repository<ChatConversation>(context), new Repository<ChatChannel>(context),
            new Repository<ChatConversationAssignment>(context), new Repository<ChatAssignmentDecision>(context),
            new Repository<Customer>(context), null!, null!, null!, null!, journal, notifier, null!,
            new Repository<ChatQualitySummary>(context), NullLogger<ChatDistributionEngine>.Instance);
        return new SocialChatService(
            new Repository<ChatChannel>(context), new Repository<ChatConversation>(context),
            new Repository<ChatMessage>(context), new Repository<Customer>(context),
            new PlatformMessengerResolver(Array.Empty<IPlatformMessenger>()), notifier, staffDirectory,
            new ChatQuoteResolver(new Repository<ChatMessage>(context)), null!, null!, journal, engine, null!, null!,
            NullLogger<SocialChatService>.Instance);
    }
}
