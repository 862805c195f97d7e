/*
 * Sets closing days on several agencies in one call through a hand-built agency profile service
 * over real repositories, then repeats the call to show that it writes nothing new. Seeding, each
 * call and the final check each use a separate context, so every step reads what the database
 * holds rather than tracked entities.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Tests.Network;

/// <summary>Hour exceptions set on several agencies at once through the agency profile service.</summary>
[Collection(PostgresCollection.Name)]
public class AgencyProfileBulkExceptionTests(PostgresDatabase database)
{
    private static readonly AgencyProfileActor Editor = new() { UserId = 8001, UserName = "bientap.buucuc" };

    /// <summary>
    /// Gives every user the same roles. Here that is the founder role, which goes to the scope
    /// resolver.
    /// </summary>
    private sealed class Roles(params string[] roles) : IUserRoleResolver
    {
        public Task<List<string>> GetRolesAsync(int userId) => Task.FromResult(roles.ToList());
    }

    /// <summary>
    /// Builds the service over the given context with an empty configuration, default media
    /// settings and the three publish precondition checks.
    /// </summary>
    private static AgencyProfileService Service(LadaDbContext context)
    {
        var configuration = new ConfigurationBuilder().Build();
        var appConfig = new AppConfigService(new Repository<AppConfig>(context), new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())));
        var media = Options.Create(new MediaProcessingSettings());
        var images = new ImageService(media, appConfig, new Repository<Media>(context));
        return new AgencyProfileService(
            new Repository<AgencyProfile>(context), new Repository<AgencyHour>(context), new Repository<AgencyHourException>(context),
            new Repository<AgencyRoute>(context), new Repository<AgencyStaffDisplay>(context), new Repository<AgencyMedia>(context),
            new Repository<AgencySlugHistory>(context), new Repository<AgencyProfileVersion>(context), new Repository<AgencyProfileAuditLog>(context),
            new Repository<Agency>(context), new Repository<Location>(context), new Repository<Product>(context),
            new Repository<UrlRecord>(context), new Repository<Category>(context),
            new AgencyProfileScopeResolver(new Roles(AgencyProfileRoles.Founder), new UserRepository<User>(context)),
            appConfig,
            [new AgencyCorePublishPreconditions(), new AgencyMediaPublishPreconditions(), new AgencyContentPublishPreconditions()],
            new ContentHtmlSanitizer(),
            new UnifiedMediaService(images, new VideoService(media, appConfig, new Repository<Media>(context)), new Repository<Media>(context), media, appConfig),
            new UserRepository<User>(context),
            new AgencyMediaFileStore(appConfig, images, configuration),
            new Repository<AgencyChangeRequest>(context),
            new AgencyWebEventSource(context));
    }

    [Fact]
    public async Task Closing_several_agencies_for_a_range_writes_each_day_once_and_a_repeat_changes_nothing()
    {
        var ids = new List<int>();
        using (var seed = database.CreateContext())
        {
            for (var i = 0; i < 2; i++)
            {
                // Random GUID parts keep names and codes unique in the shared database. The code
                // is T plus hex digits, cut to ten characters.
                var agency = new Agency { Name = $"Bưu cục thử {Guid.NewGuid():N}", Code = $"T{Guid.NewGuid():N}"[..10] };
                seed.Add(agency);
                // Saving each agency first gives it the id that its profile and the id list need.
                await seed.SaveChangesAsync();
                // Each profile starts at version 1, so one accepted bulk change moves it to 2.
                seed.Add(new AgencyProfile { AgencyId = agency.Id, Slug = $"buu-cuc-thu-{agency.Id}", DisplayName = $"Thử {agency.Id}", VersionNo = 1 });
                ids.Add(agency.Id);
            }
            await seed.SaveChangesAsync();
        }

        var model = new AgencyHourExceptionBulkModel
        {
            AgencyIds = [.. ids, ids[0]],
            DateFrom = new DateTime(2027, 2, 15),
            DateTo = new DateTime(2027, 2, 16),
            IsClosed = true,
            Note = "Nghỉ Tết",
        };
        using (var context = database.CreateContext())
        {
            var first = await Service(context).BulkUpsertExceptions(model, Editor);
            Assert.Equal(Result.Success, first.Result);
            // Both agencies changed, and each gained two days.
            Assert.Equal(2, first.Data!.ChangedCount);
            Assert.All(first.Data.Items, row => Assert.Equal(2, row.Added));
        }

        using (var context = database.CreateContext())
        {
            // The same model again: both agencies already have these closed days, so both count as
            // unchanged.
            var repeat = await Service(context).BulkUpsertExceptions(model, Editor);
            Assert.Equal(Result.Success, repeat.Result);
            Assert.Equal(0, repeat.Data!.ChangedCount);
            Assert.Equal(2, repeat.Data.UnchangedCount);
        }

        using var check = database.CreateContext();
        var days = await check.Set<AgencyHourException>().Where(e => ids.Contains(e.AgencyId)).ToListAsync();
        // Two agencies times two days gives four rows. Each is closed, carries the note and has no
        // opening time.
        Assert.Equal(4, days.Count);
        Assert.All(days, d => Assert.True(d.IsClosed && d.Note == "Nghỉ Tết" && d.OpenTime == null));
        // One new version per agency: the repeat wrote none.
        Assert.All(await check.Set<AgencyProfile>().Where(p => ids.Contains(p.AgencyId)).ToListAsync(), p => Assert.Equal(2, p.VersionNo));
        Assert.Equal(2, await check.Set<AgencyProfileVersion>().CountAsync(v => ids.Contains(v.AgencyId)));
    }
}
