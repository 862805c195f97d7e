/*
 * Checks the SLA breach rate against PostgreSQL by writing assignments through the real
 * ChatAssignmentJournal and then reading them back with ChatSlaBreachRateProvider on a separate
 * context. SeedConversationAsync makes a new channel and an unassigned conversation on each call,
 * each committed in its own context, so the journal later loads them fresh. Journal gives the
 * staff directory a new memory cache on every call, so nothing cached carries over between
 * contexts.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>
/// The SLA breach rate of a staff member is the share of their assignments in the window that the
/// SLA sweep took back as overdue; a staff member with no assignment has no sample, not 0%.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ChatSlaBreachRateTests(PostgresDatabase database)
{
    [Fact]
    public async Task Overdue_release_counts_as_a_breach_of_the_holder_only()
    {
        // A random staff id, and the id next to it that gets no assignment, keep this test's rows
        // apart from others in the shared database.
        var staffId = Random.Shared.Next(100_000, 900_000);
        var idleStaffId = staffId + 1;
        var now = DateTimeOffset.Now;
        var overdue = await SeedConversationAsync();
        var kept = await SeedConversationAsync();

        using (var context = database.CreateContext())
        {
            var journal = Journal(context);
            // Both conversations are assigned to the same staff member, which gives two
            // assignments inside the window; only the first is then released as overdue.
            foreach (var id in new[] { overdue, kept })
            {
                var conversation = await context.Set<ChatConversation>().SingleAsync(c => c.Id == id);
                Assert.True(await journal.TryAssignUnclaimedAsync(conversation,
                    new ChatAssignmentChange { ConversationId = id, NewStaffId = staffId, AssignReason = ChatAssignReason.Auto, IsAuto = true }, now));
            }

            var late = await context.Set<ChatConversation>().SingleAsync(c => c.Id == overdue);
            // Only this release carries the Overdue reason, so one of the two assignments counts
            // as a breach.
            Assert.True(await journal.TryReleaseOverdueAsync(late,
                new ChatAssignmentChange { ConversationId = overdue, ReleaseReason = ChatReleaseReason.Overdue, IsAuto = true }, staffId, now));
        }

        using var check = database.CreateContext();
        var provider = new ChatSlaBreachRateProvider(new Repository<ChatConversationAssignment>(check));
        var values = await provider.GetAsync(new[] { staffId, idleStaffId },
            new ChatQualityWindow { From = now.AddHours(-1), To = now.AddHours(1) });

        // One breach out of two assignments: 1 / 2 × 100 = 50, with Sample reporting the 2
        // assignments the rate rests on.
        Assert.Equal(50m, values[staffId].Value);
        Assert.Equal(2, values[staffId].Sample);
        // The idle staff member still gets an entry, with a sample of 0 rather than a missing key
        // or a 0% rate.
        Assert.Equal(0, values[idleStaffId].Sample);

        // Outside the window the same assignments are not counted.
        var later = await provider.GetAsync(new[] { staffId },
            new ChatQualityWindow { From = now.AddHours(1), To = now.AddHours(2) });
        // This window starts an hour after the assignments were made, so none of them falls in it.
        Assert.Equal(0, later[staffId].Sample);
    }

    private static ChatAssignmentJournal Journal(LadaDbContext context)
        => new(new Repository<ChatConversationAssignment>(context),
               new Repository<ChatConversation>(context),
               new ChatStaffDirectory(new UserRepository<User>(context), new MemoryCache(new MemoryCacheOptions())));

    private async Task<int> SeedConversationAsync()
    {
        using var context = database.CreateContext();
        // The GUID tag makes the external channel id, the channel name and the customer id unique
        // on every call.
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
