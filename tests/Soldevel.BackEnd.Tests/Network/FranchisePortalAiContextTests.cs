/*
 * Checks what the franchise portal assistant is told about one access code. The test seeds two
 * published topics, two active sections that point at them, a live code, and an unlock record for
 * only one of the sections. It then loads the context in a fresh database context and builds the
 * prompt from it. The expected prompt carries the unlocked section's text and the given hotline,
 * names the locked section without its text, and holds no price. A code id that does not exist
 * loads as null.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Tests.Network;

/// <summary>What the portal assistant is told about an access code's customer.</summary>
[Collection(PostgresCollection.Name)]
public class FranchisePortalAiContextTests(PostgresDatabase database)
{
    /// <summary>
    /// Every repository wraps the same context, so the loader reads the rows the test saved through
    /// it.
    /// </summary>
    private static FranchisePortalAiContextLoader Loader(LadaDbContext context) => new(
        new Repository<FranchisePortalAccessCode>(context), new Repository<FranchisePortalSection>(context),
        new Repository<FranchisePortalAccessSection>(context), new Repository<FranchisePortalAccessPriceItem>(context),
        new Repository<FranchisePriceVersion>(context), new Repository<FranchisePriceLine>(context),
        new Repository<FranchisePackageTier>(context), new Repository<Topic>(context));

    [Fact]
    public async Task The_assistant_reads_only_sections_unlocked_for_the_code_and_names_the_others()
    {
        // The tag makes the topic names, section codes, slugs and hash differ on each run of the
        // shared database.
        var tag = Guid.NewGuid().ToString("N")[..8];
        int codeId;
        using (var seed = database.CreateContext())
        {
            // Wraps one sentence as a single published text block in paragraph markup, serialized
            // into the form a topic stores.
            string Published(string text) => PublishedBlocks.Serialize(
                [PublishedBlock.FromDraft(1, ProductBlockType.Text, null, $"{{\"text\":\"<p>{text}</p>\"}}", 1)]);
            var openTopic = new Topic { SystemName = $"FranchisePortal.mo-{tag}", PublishedBlocksJson = Published("Vốn đầu tư ban đầu 300 triệu") };
            var lockedTopic = new Topic { SystemName = $"FranchisePortal.khoa-{tag}", PublishedBlocksJson = Published("Biên lợi nhuận nội bộ 18%") };
            var code = new FranchisePortalAccessCode
            {
                CodeHash = tag, CodePrefix = "CD34", CustomerName = "Trần Thị Khách",
                Status = FranchisePortalAccessCodeStatus.Active, ExpiresAt = DateTimeOffset.Now.AddDays(3),
            };
            // The topics and the code are saved first so their ids exist for the sections and the
            // unlock row.
            seed.AddRange(openTopic, lockedTopic, code);
            await seed.SaveChangesAsync();
            var open = new FranchisePortalSection { Code = $"mo-{tag}", Title = "Chi phí đầu tư", Slug = $"mo-{tag}", IsActive = true, SortOrder = 1, TopicId = openTopic.Id };
            var locked = new FranchisePortalSection { Code = $"khoa-{tag}", Title = "Hiệu quả kinh doanh", Slug = $"khoa-{tag}", IsActive = true, SortOrder = 2, TopicId = lockedTopic.Id };
            seed.AddRange(open, locked);
            await seed.SaveChangesAsync();
            // Only the first section gets an unlock row; the second stays locked for this code.
            seed.Add(new FranchisePortalAccessSection { AccessCodeId = code.Id, SectionId = open.Id, UnlockedAt = DateTimeOffset.Now });
            await seed.SaveChangesAsync();
            codeId = code.Id;
        }

        using var context = database.CreateContext();
        var loaded = await Loader(context).LoadAsync(codeId, "Hotline nhượng quyền 1900 0000", 20_000, DateTimeOffset.Now);
        var prompt = FranchisePortalAiContextBuilder.Build(loaded!);

        Assert.True(prompt.AccessCodeIsAlive);
        Assert.Contains("Vốn đầu tư ban đầu 300 triệu", prompt.System);
        Assert.Contains("Hotline nhượng quyền 1900 0000", prompt.System);
        Assert.Contains("Hiệu quả kinh doanh", prompt.System);
        // The locked section's title may appear in the prompt, but the text of its topic must not.
        Assert.DoesNotContain("Biên lợi nhuận nội bộ", prompt.System);
        // No price items were seeded for this code, so no price reaches the prompt.
        Assert.False(prompt.IncludesPrice);
        var used = prompt.Sections.Where(s => s.Title is "Chi phí đầu tư" or "Hiệu quả kinh doanh").ToList();
        // The two sections come back in sort order, so the first is the unlocked one and the
        // second is locked. The locked section contributes no characters.
        Assert.Equal([true, false], used.Select(s => s.IsUnlocked));
        Assert.Equal(0, used[1].Chars);
        Assert.Null(await Loader(context).LoadAsync(int.MaxValue, "", 20_000, DateTimeOffset.Now));
    }
}
