/*
 * Tests ChatAssignmentJournal's guarded claim and overdue release against the stored conversation
 * row. Each test seeds its own channel and unassigned conversation first. It then acts, races and
 * checks in separate contexts, so the second action can work from an out-of-date entity while the
 * outcome is read back from the database. Journal builds the journal from repositories that share
 * one context, plus a staff directory with its own new cache.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>
/// Taking an unclaimed conversation is compare-and-set: the first claim wins, a later one changes
/// nothing and leaves no journal row; releasing for overdue only acts while the expected staff
/// member still holds it.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ChatAssignmentClaimTests(PostgresDatabase database)
{
    [Fact]
    public async Task Second_claim_of_the_same_conversation_loses_and_writes_nothing()
    {
        var conversationId = await SeedConversationAsync();
        // The same timestamp goes to every journal call in the test.
        var now = DateTimeOffset.Now;

        using (var context = database.CreateContext())
        {
            var journal = Journal(context);
            var conversation = await context.Set<ChatConversation>().SingleAsync(c => c.Id == conversationId);
            Assert.True(await journal.TryAssignUnclaimedAsync(conversation, Change(conversationId, 7), now));
            // A successful claim also updates the entity that was passed in, not only the stored
            // row.
            Assert.Equal(7, conversation.AssignedStaffId);
        }

        using (var context = database.CreateContext())
        {
            var journal = Journal(context);
            // A stale copy that still shows the conversation as unclaimed.
            var stale = await context.Set<ChatConversation>().AsNoTracking().SingleAsync(c => c.Id == conversationId);
            stale.AssignedStaffId = null;
            // The stored row already holds staff 7, so the claim for 8 is refused even though this
            // copy shows no assignee.
            Assert.False(await journal.TryAssignUnclaimedAsync(stale, Change(conversationId, 8), now));
        }

        using var check = database.CreateContext();
        Assert.Equal(7, (await check.Set<ChatConversation>().SingleAsync(c => c.Id == conversationId)).AssignedStaffId);
        var rows = await check.Set<ChatConversationAssignment>().Where(a => a.ConversationId == conversationId).ToListAsync();
        // Exactly one journal row exists, belonging to staff 7. The refused claim for 8 added
        // none.
        Assert.Equal(7, Assert.Single(rows).StaffId);
        // ReleasedAt is null, so the winning assignment is still open.
        Assert.Null(rows[0].ReleasedAt);
    }

    [Fact]
    public async Task Overdue_release_acts_only_while_the_expected_staff_still_holds_it()
    {
        var conversationId = await SeedConversationAsync();
        var now = DateTimeOffset.Now;
        using (var context = database.CreateContext())
        {
            var conversation = await context.Set<ChatConversation>().SingleAsync(c => c.Id == conversationId);
            Assert.True(await Journal(context).TryAssignUnclaimedAsync(conversation, Change(conversationId, 7), now));
        }

        using (var context = database.CreateContext())
        {
            var journal = Journal(context);
            var conversation = await context.Set<ChatConversation>().SingleAsync(c => c.Id == conversationId);
            // A release request carries no NewStaffId; it names only the reason and marks the
            // change as automatic.
            var release = new ChatAssignmentChange { ConversationId = conversationId, ReleaseReason = ChatReleaseReason.Overdue, IsAuto = true };
            // The conversation is held by 7, so naming 8 as the expected holder makes the release
            // do nothing. Naming 7 on the next line succeeds.
            Assert.False(await journal.TryReleaseOverdueAsync(conversation, release, expectedStaffId: 8, now));
            Assert.True(await journal.TryReleaseOverdueAsync(conversation, release, expectedStaffId: 7, now));
        }

        using var check = database.CreateContext();
        var stored = await check.Set<ChatConversation>().SingleAsync(c => c.Id == conversationId);
        Assert.Null(stored.AssignedStaffId);
        // After one refused release and one successful release, the breach count is 1.
        Assert.Equal(1, stored.SlaBreachCount);
        // SingleAsync shows that the release closed the existing assignment row rather than adding
        // a new one.
        var row = await check.Set<ChatConversationAssignment>().SingleAsync(a => a.ConversationId == conversationId);
        Assert.Equal(ChatReleaseReason.Overdue, row.ReleaseReason);
        Assert.NotNull(row.ReleasedAt);
    }

    /// <summary>
    /// The journal's two repositories share the caller's context. The staff directory gets a new
    /// MemoryCache on every call, so no cached staff data carries over between contexts or tests.
    /// </summary>
    private static ChatAssignmentJournal Journal(LadaDbContext context)
        => new(new Repository<ChatConversationAssignment>(context),
               new Repository<ChatConversation>(context),
               new ChatStaffDirectory(new UserRepository<User>(context), new MemoryCache(new MemoryCacheOptions())));

    /// <summary>
    /// An automatic assignment of the conversation to the given staff id.
    /// </summary>
    private static ChatAssignmentChange Change(int conversationId, int staffId)
        => new() { ConversationId = conversationId, NewStaffId = staffId, AssignReason = ChatAssignReason.Auto, IsAuto = true };

    /// <summary>
    /// Creates an Auto-mode channel keyed by a fresh GUID and one conversation in status New with
    /// no assignee, then returns the conversation's generated Id.
    /// </summary>
    private async Task<int> SeedConversationAsync()
    {
        using var context = database.CreateContext();
        var tag = Guid.NewGuid().ToString("N");
        var channel = new ChatChannel { Platform = SocialPlatform.Zalo, ExternalChannelId = tag, Name = "OA " + tag, IsActive = true, AssignmentMode = ChatAssignmentMode.Auto };
        await new Repository<ChatChannel>(context).InsertAsync(channel);
        var conversation = new ChatConversation
        {
            ChatChannelId = channel.Id, Platform = SocialPlatform.Zalo, ExternalUserId = "u-" + tag,
            ExternalUserName = "Khách", Status = ChatConversationStatus.New
        };
        await new Repository<ChatConversation>(context).InsertAsync(conversation);
        return conversation.Id;
    }
}
