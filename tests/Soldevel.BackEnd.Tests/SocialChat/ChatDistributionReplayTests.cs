/*
 * Tests ChatDistributionReplayService end to end on one seeded channel. The test seeds two staff
 * members with weights 1 and 3 and four conversations, each holding one incoming message inside a
 * one-day window. It replays that window, checks the per-staff counts and percentages in the
 * result, and then confirms in the database that only dry-run decisions were written. Service
 * wires the whole object graph by hand over a single context. The directory, availability
 * resolver, engine and replay service share one presence settings object and one staff directory,
 * and the channel staff service and engine share one journal.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using AppConfigService = Soldevel.BackEnd.Infrastructures.Services.AppConfigService;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>
/// Replaying a period runs the distribution rules over each conversation the customer wrote into,
/// spreads them by the staff weights, logs every pick as a dry-run replay decision and assigns
/// nobody.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ChatDistributionReplayTests(PostgresDatabase database)
{
    [Fact]
    public async Task Replay_spreads_by_weight_logs_dry_run_decisions_and_assigns_nobody()
    {
        var tag = Guid.NewGuid().ToString("N");
        // 09:00 in the business zone two days ago: the four messages fall on one business day, whatever the clock.
        var from = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-2).AddHours(2), TimeSpan.Zero);
        // The ids are captured here so they stay usable after the seeding context is disposed.
        int channelId, light, heavy;
        var conversationIds = new List<int>();
        using (var context = database.CreateContext())
        {
            // Both name fields include the tag so the users are unique across runs. The normalized
            // name is the upper-case form of the user name.
            var staff = new[] { "light", "heavy" }.Select(n => new User
            {
                UserName = $"{n}-{tag}", NormalizedUserName = $"{n}-{tag}".ToUpperInvariant(), FullName = n,
                UserType = UserType.Staff, SecurityStamp = tag
            }).ToList();
            // Added and saved directly so the generated Ids are available on the next line.
            context.Set<User>().AddRange(staff);
            await context.SaveChangesAsync();
            (light, heavy) = (staff[0].Id, staff[1].Id);

            var channel = new ChatChannel { Platform = SocialPlatform.Zalo, ExternalChannelId = tag, Name = "OA " + tag, IsActive = true, AssignmentMode = ChatAssignmentMode.Auto };
            await new Repository<ChatChannel>(context).InsertAsync(channel);
            channelId = channel.Id;
            // light has no WeightOverride and heavy has 3m. The expected split below treats
            // light's weight as 1.
            context.Set<ChatChannelStaff>().AddRange(
                new ChatChannelStaff { ChatChannelId = channelId, StaffId = light, IsActive = true, ChannelRole = ChatChannelRole.Member },
                new ChatChannelStaff { ChatChannelId = channelId, StaffId = heavy, IsActive = true, ChannelRole = ChatChannelRole.Member, WeightOverride = 3m });
            await context.SaveChangesAsync();

            // Four conversations, each from a different external user and each with one incoming
            // text message. Message i is sent at from + 10(i+1) minutes, which gives 10, 20, 30
            // and 40 minutes, all well inside the window.
            for (var i = 0; i < 4; i++)
            {
                var conversation = new ChatConversation { ChatChannelId = channelId, Platform = SocialPlatform.Zalo, ExternalUserId = $"u{i}-{tag}", ExternalUserName = "Khách", Status = ChatConversationStatus.New };
                await new Repository<ChatConversation>(context).InsertAsync(conversation);
                conversationIds.Add(conversation.Id);
                await new Repository<ChatMessage>(context).InsertAsync(new ChatMessage
                {
                    ConversationId = conversation.Id, Direction = ChatMessageDirection.Incoming, ContentType = ChatContentType.Text,
                    Content = "Chào shop", SentAt = from.AddMinutes(10 * (i + 1)), DeliveryStatus = ChatDeliveryStatus.Delivered
                });
            }
        }

        using (var context = database.CreateContext())
        {
            // Replays exactly one day from the start time, limited to the seeded channel.
            var result = await Service(context).ReplayAsync(from, from.AddDays(1), channelId);

            // One message per conversation gives 4 inbound messages across 4 conversations.
            Assert.Equal(4, result.InboundMessageCount);
            Assert.Equal(4, result.ConversationCount);
            var channel = Assert.Single(result.Channels);
            Assert.Equal(4, channel.AssignedCount);
            // Weight 1 against 3: one conversation and three, exactly their shares.
            Assert.Equal(1, channel.Staff.Single(s => s.StaffId == light).AssignedCount);
            var heavyShare = channel.Staff.Single(s => s.StaffId == heavy);
            Assert.Equal(3, heavyShare.AssignedCount);
            // Expected share is 3 / (1 + 3) = 75%. Actual share is 3 of 4 = 75%, so the deviation
            // is 0 points.
            Assert.Equal(75m, heavyShare.ExpectedPercent);
            Assert.Equal(0m, heavyShare.DeviationPoints);
        }

        using var check = database.CreateContext();
        // Filtered to this test's conversations because the decision table is shared with other
        // tests.
        var decisions = await check.Set<ChatAssignmentDecision>().Where(d => conversationIds.Contains(d.ConversationId)).ToListAsync();
        Assert.Equal(4, decisions.Count);
        Assert.All(decisions, d => Assert.True(d.IsDryRun && d.Source == ChatDecisionSource.Replay));
        // The replay assigned nobody: no conversation has a staff member and no assignment row
        // exists.
        Assert.False(await check.Set<ChatConversation>().AnyAsync(c => conversationIds.Contains(c.Id) && c.AssignedStaffId != null));
        Assert.False(await check.Set<ChatConversationAssignment>().AnyAsync(a => conversationIds.Contains(a.ConversationId)));
    }

    private static ChatDistributionReplayService Service(LadaDbContext context)
    {
        // The AppConfigService gets its own new cache, so settings are read from this database.
        var appConfig = new AppConfigService(new Repository<AppConfig>(context), new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())));
        var presenceSettings = new ChatPresenceSettings(appConfig);
        var staffDirectory = new ChatStaffDirectory(new UserRepository<User>(context), new MemoryCache(new MemoryCacheOptions()));
        // The same journal instance goes to both the channel staff service and the engine.
        var journal = new ChatAssignmentJournal(new Repository<ChatConversationAssignment>(context), new Repository<ChatConversation>(context), staffDirectory);
        var notifier = new NoOpChatRealtimeNotifier();
        var channelStaff = new ChatChannelStaffService(
            new Repository<ChatChannelStaff>(context), new Repository<ChatChannel>(context), new Repository<Agency>(context),
            new Repository<UserPreference>(context), new Repository<ChatConversation>(context), staffDirectory, null!, notifier, journal);
        var availability = new ChatAgentAvailabilityResolver(
            new Repository<ChatAgentPresence>(context), new UserRepository<User>(context), presenceSettings,
            new ChatStaffWorkingHoursProvider(new Repository<ChatAgentPresence>(context), presenceSettings, NullLogger<ChatStaffWorkingHoursProvider>.Instance));
        // The engine receives both the decision repository and the assignment repository. The
        // checks above show that a replay adds only decision rows.
        var engine = new ChatDistributionEngine(
            new Repository<ChatConversation>(context), new Repository<ChatChannel>(context),
            new Repository<ChatConversationAssignment>(context), new Repository<ChatAssignmentDecision>(context),
            new Repository<Customer>(context), channelStaff, availability, new ChatDistributionSettings(appConfig), presenceSettings,
            journal, notifier, new ChatQualitySettings(appConfig), new Repository<ChatQualitySummary>(context),
            NullLogger<ChatDistributionEngine>.Instance);
        // The replay service reads conversations, messages and channels itself, and hands the
        // picking to the engine built above.
        return new ChatDistributionReplayService(
            new Repository<ChatConversation>(context), new Repository<ChatMessage>(context), new Repository<ChatChannel>(context),
            new Repository<ChatAssignmentDecision>(context), engine, channelStaff, staffDirectory, presenceSettings);
    }
}
