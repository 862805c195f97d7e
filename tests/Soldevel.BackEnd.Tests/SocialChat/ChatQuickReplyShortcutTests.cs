/*
 * Checks personal quick-reply shortcuts and use counting against a real PostgreSQL database. Each
 * step opens its own context from the shared database fixture, so a later save or the final query
 * sees only what an earlier step committed, not entities still tracked in memory. Service builds a
 * ChatQuickReplyService over one context, with the usage recorder on that same context. Model
 * builds the save request that every save here shares, with only the shortcut varying.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>
/// A personal quick reply's shortcut is normalised ("/Chao" → "chao") and must be unique among the
/// owner's own replies, while another staff member may use the same shortcut; using a reply bumps
/// its use count in the database.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ChatQuickReplyShortcutTests(PostgresDatabase database)
{
    [Fact]
    public async Task Personal_shortcut_is_unique_per_owner_only()
    {
        // A random owner id and a shortcut with a fresh GUID fragment keep these rows apart from
        // data other tests leave in the shared database; the final query filters on this shortcut
        // alone.
        var owner = Random.Shared.Next(100_000, 900_000);
        var shortcut = "c" + Guid.NewGuid().ToString("N")[..8];

        using (var context = database.CreateContext())
        {
            // The slash and upper case are added here so the later plain lowercase save can only
            // clash if the service reduces both to the same stored shortcut.
            var first = await Service(context).SavePersonalAsync(Model("/" + shortcut.ToUpperInvariant()), owner, "owner");
            Assert.NotEqual(Result.Failed, first.Result);
        }
        using (var context = database.CreateContext())
        {
            var clash = await Service(context).SavePersonalAsync(Model(shortcut), owner, "owner");
            Assert.Equal(Result.Failed, clash.Result);
            // Same shortcut with the next owner id: uniqueness holds per owner, so this save
            // succeeds in the same context that has just refused one.
            var otherOwner = await Service(context).SavePersonalAsync(Model(shortcut), owner + 1, "other");
            Assert.NotEqual(Result.Failed, otherOwner.Result);
        }

        using var check = database.CreateContext();
        var rows = await check.Set<ChatQuickReply>().Where(q => q.Shortcut == shortcut).ToListAsync();
        // Two rows, not three: the refused save wrote nothing, and the stored shortcut of both
        // rows equals the bare lowercase form.
        Assert.Equal(2, rows.Count);
        Assert.All(rows, r => Assert.Equal(ChatQuickReplyScope.Personal, r.Scope));
        // Sorting makes the comparison independent of the order the rows come back in.
        Assert.Equal(new[] { owner, owner + 1 }, rows.Select(r => r.OwnerUserId!.Value).OrderBy(x => x));
    }

    [Fact]
    public async Task Recording_a_use_bumps_the_stored_count()
    {
        int id;
        using (var context = database.CreateContext())
        {
            // Starting at 4 and recording two uses must give 6, which shows that each use adds one
            // to the stored value rather than setting the count from scratch.
            var reply = new ChatQuickReply { Scope = ChatQuickReplyScope.SharedAccount, Title = "Chào", Content = "Xin chào", IsActive = true, UseCount = 4 };
            await new Repository<ChatQuickReply>(context).InsertAsync(reply);
            // The id is read after InsertAsync has saved, and this context is then disposed so the
            // recorder works on a fresh one.
            id = reply.Id;
        }

        var usedAt = DateTimeOffset.Now;
        using (var context = database.CreateContext())
        {
            var recorder = new EfChatQuickReplyUsageRecorder(new Repository<ChatQuickReply>(context));
            await recorder.RecordUseAsync(id, usedAt);
            await recorder.RecordUseAsync(id, usedAt);
        }

        using var check = database.CreateContext();
        var stored = await check.Set<ChatQuickReply>().SingleAsync(q => q.Id == id);
        Assert.Equal(6, stored.UseCount);
        Assert.NotNull(stored.LastUsedAt);
    }

    private static SaveChatQuickReplyModel Model(string shortcut)
        => new() { Title = "Chào khách", Content = "Dạ em chào anh/chị ạ", Shortcut = shortcut, IsActive = true };

    // The attachment and chat services are only reached when an image is uploaded or a reply is
    // sent, which these saves do not do.
    private static ChatQuickReplyService Service(LadaDbContext context)
        => new(new Repository<ChatQuickReply>(context), null!, null!,
               new EfChatQuickReplyUsageRecorder(new Repository<ChatQuickReply>(context)),
               NullLogger<ChatQuickReplyService>.Instance);
}
