/*
 * Checks the portal access-code service against the shared Postgres database. Each test seeds rows
 * through one context, acts through a service built over a second, and reads the outcome through a
 * third, fresh context, so the assertions see what was saved rather than entities still tracked in
 * memory. The service is assembled by hand from repositories over a single context, with a role
 * resolver that grants the portal manage permission, and every call acts as the same manager. The
 * tests cover revoking a code that has open visits, reading a code's price scope back, and
 * refusing wards whose province has no line in the current price version.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Tests.Network;

/// <summary>
/// Access codes of the franchise portal through the access-code service, as a portal manager
/// (who sees every code) works them.
/// </summary>
[Collection(PostgresCollection.Name)]
public class FranchisePortalAccessCodeTests(PostgresDatabase database)
{
    /// <summary>
    /// The acting user of every service call here; the seeded codes also name this user id as their
    /// sale user.
    /// </summary>
    private static readonly FranchisePortalActor Manager = new(7001, "quanly.portal");

    /// <summary>
    /// Answers the same fixed role list whatever user id is asked, so the acting user always holds
    /// the roles given here.
    /// </summary>
    private sealed class Roles(params string[] roles) : IUserRoleResolver
    {
        public Task<List<string>> GetRolesAsync(int userId) => Task.FromResult(roles.ToList());
    }

    /// <summary>
    /// All repositories wrap the one context passed in, so they share its change tracking and a
    /// single save. The configuration holds only the secret key handed to the protector and the
    /// hasher, and the config service gets a new memory cache on each call, so nothing cached
    /// carries from one test to the next.
    /// </summary>
    private static FranchisePortalAccessCodeService Service(LadaDbContext context)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Security:SecretKey"] = "portal-test-key" })
            .Build();
        var codes = new Repository<FranchisePortalAccessCode>(context);
        var store = new FranchisePortalAccessCodeStore(codes, new Repository<FranchisePortalVisit>(context),
            new Repository<FranchiseLead>(context), new Repository<FranchiseLeadHistory>(context));
        return new FranchisePortalAccessCodeService(codes, store,
            new Repository<FranchisePortalAccessSection>(context), new Repository<FranchisePortalAccessHistory>(context),
            new Repository<FranchisePortalAccessPriceItem>(context), new Repository<FranchisePackageTier>(context),
            new Repository<FranchisePriceVersion>(context), new Repository<FranchisePriceLine>(context),
            new Repository<Location>(context), new Repository<FranchisePortalSection>(context),
            new Repository<FranchiseLead>(context), new UserRepository<User>(context),
            new Roles(FranchisePortalNavPermissions.Manage), new SecretProtector(configuration),
            new FranchisePortalCodeHasher(configuration),
            new AppConfigService(new Repository<AppConfig>(context), new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()))),
            context);
    }

    /// <summary>
    /// The hash is a new GUID on each call, so seeded codes differ between tests on the shared
    /// database. The expiry is five days ahead and the status is Active, so the code counts as
    /// live. Saving here lets the database assign the id that callers read.
    /// </summary>
    private static async Task<FranchisePortalAccessCode> SeedCodeAsync(LadaDbContext context)
    {
        var code = new FranchisePortalAccessCode
        {
            CodeHash = Guid.NewGuid().ToString("N"),
            CodePrefix = "AB12",
            CustomerName = "Nguyễn Văn Khách",
            SaleUserId = Manager.UserId,
            Status = FranchisePortalAccessCodeStatus.Active,
            ExpiresAt = DateTimeOffset.Now.AddDays(5),
        };
        context.Add(code);
        await context.SaveChangesAsync();
        return code;
    }

    [Fact]
    public async Task Revoking_a_code_ends_its_open_visits_and_is_recorded_once()
    {
        // The id is kept outside the seeding block because that context is disposed before the
        // service runs.
        int codeId;
        using (var seed = database.CreateContext())
        {
            var code = await SeedCodeAsync(seed);
            codeId = code.Id;
            var started = DateTimeOffset.Now.AddHours(-2);
            // Two visits are open (no EndedAt) and one has already ended, so the revoke has
            // exactly two visits to close.
            seed.AddRange(
                new FranchisePortalVisit { AccessCodeId = codeId, StartedAt = started, LastSeenAt = started },
                new FranchisePortalVisit { AccessCodeId = codeId, StartedAt = started, LastSeenAt = started },
                new FranchisePortalVisit { AccessCodeId = codeId, StartedAt = started, LastSeenAt = started, EndedAt = started.AddMinutes(5) });
            await seed.SaveChangesAsync();
        }

        using (var context = database.CreateContext())
        {
            var service = Service(context);
            // The reason is passed with surrounding spaces; the stored reason and the history
            // detail below expect it trimmed.
            Assert.Equal(Result.Ok, (await service.RevokeAsync(codeId, "  Khách không tiếp tục  ", Manager)).Result);
            // A second revoke of the same code succeeds without another history row.
            Assert.Equal(Result.Ok, (await service.RevokeAsync(codeId, "lần hai", Manager)).Result);
        }

        using var check = database.CreateContext();
        var stored = await check.Set<FranchisePortalAccessCode>().SingleAsync(c => c.Id == codeId);
        Assert.Equal(FranchisePortalAccessCodeStatus.Revoked, stored.Status);
        // The reason from the first revoke stays, so the second call with a different reason did
        // not overwrite it.
        Assert.Equal("Khách không tiếp tục", stored.RevokedReason);
        // No open visits remain, so both visits with a null EndedAt were given an end time.
        Assert.Equal(0, await check.Set<FranchisePortalVisit>().CountAsync(v => v.AccessCodeId == codeId && v.EndedAt == null));
        var history = await check.Set<FranchisePortalAccessHistory>().Where(h => h.AccessCodeId == codeId).ToListAsync();
        var revoke = Assert.Single(history);
        Assert.Equal(FranchisePortalAccessHistoryAction.Revoke, revoke.Action);
        // The detail joins the trimmed reason and the count of visits closed by a newline. The
        // count is 2, not 3, because the visit that had already ended is left out.
        Assert.Equal("Lý do: Khách không tiếp tục\nĐóng 2 phiên đang mở", revoke.Detail);
    }

    [Fact]
    public async Task A_code_reads_back_the_wards_of_its_price_scope()
    {
        int codeId, wardId;
        using (var seed = database.CreateContext())
        {
            codeId = (await SeedCodeAsync(seed)).Id;
            // The province is saved before the ward is built, because the ward needs its database
            // id as ParentId.
            var province = new Location { Name = "Tỉnh Đọc Lại", Level = 1, LevelType = LocationLevelType.TwoLevel };
            seed.Add(province);
            await seed.SaveChangesAsync();
            var ward = new Location { Name = "Xã An Bình", Prefix = "Xã", Level = 3, LevelType = LocationLevelType.TwoLevel, ParentId = province.Id };
            seed.Add(ward);
            await seed.SaveChangesAsync();
            seed.Add(new FranchisePortalAccessPriceItem { AccessCodeId = codeId, ProvinceId = province.Id, WardId = ward.Id, Name = province.Name });
            await seed.SaveChangesAsync();
            wardId = ward.Id;
        }

        using var context = database.CreateContext();
        var scope = (await Service(context).GetByIdAsync(codeId, Manager))!.PriceScope!;
        var item = Assert.Single(scope.Wards);
        // The expected ward name equals the ward's Name as stored, so the "Xã" prefix is not added
        // on top of it. The province name comes from the scope itself, not from the ward item.
        Assert.Equal((wardId, "Xã An Bình", "Tỉnh Đọc Lại"), (item.WardId, item.WardName, scope.ProvinceName));
    }

    [Fact]
    public async Task Price_scope_takes_only_wards_of_provinces_priced_in_the_current_version()
    {
        int codeId, pricedWard, unpricedWard;
        using (var seed = database.CreateContext())
        {
            codeId = (await SeedCodeAsync(seed)).Id;
            var priced = new Location { Name = "Tỉnh Có Giá", Level = 1, LevelType = LocationLevelType.TwoLevel };
            var unpriced = new Location { Name = "Tỉnh Chưa Giá", Level = 1, LevelType = LocationLevelType.TwoLevel };
            seed.AddRange(priced, unpriced);
            await seed.SaveChangesAsync();
            var wardA = new Location { Name = "Xã An Bình", Prefix = "Xã", Level = 3, LevelType = LocationLevelType.TwoLevel, ParentId = priced.Id };
            var wardB = new Location { Name = "Xã Bình Yên", Prefix = "Xã", Level = 3, LevelType = LocationLevelType.TwoLevel, ParentId = unpriced.Id };
            seed.AddRange(wardA, wardB);
            // Only one version is current. A province counts as priced only through lines of that
            // version.
            var old = new FranchisePriceVersion { VersionCode = "V-old", IsCurrent = false, UploadedAt = DateTimeOffset.Now.AddDays(-30) };
            var current = new FranchisePriceVersion { VersionCode = "V-now", IsCurrent = true, UploadedAt = DateTimeOffset.Now };
            seed.AddRange(old, current);
            // This save assigns the ids of both versions and both wards, which the price lines
            // refer to.
            await seed.SaveChangesAsync();
            // The unpriced province has a line only in an old version, which does not count.
            seed.AddRange(
                new FranchisePriceLine { VersionId = current.Id, ProvinceId = priced.Id, ProvinceName = priced.Name, WardId = wardA.Id, WardName = wardA.Name, FranchisePrice = 120_000_000 },
                new FranchisePriceLine { VersionId = old.Id, ProvinceId = unpriced.Id, ProvinceName = unpriced.Name, WardId = wardB.Id, WardName = wardB.Name, FranchisePrice = 90_000_000 });
            await seed.SaveChangesAsync();
            pricedWard = wardA.Id;
            unpricedWard = wardB.Id;
        }

        using (var context = database.CreateContext())
        {
            var service = Service(context);
            // One ward of the pair lies in a province priced only in the old version, so the whole
            // request is expected to fail.
            var refused = await service.SetPriceScopeAsync(codeId, new FranchisePortalPriceScopeModel { WardIds = [pricedWard, unpricedWard] }, Manager);
            Assert.NotEqual(Result.Ok, refused.Result);
            var saved = await service.SetPriceScopeAsync(codeId, new FranchisePortalPriceScopeModel { WardIds = [pricedWard] }, Manager);
            Assert.Equal(Result.Ok, saved.Result);
        }

        using var check = database.CreateContext();
        // After the refused call and the accepted one, exactly one row remains: the priced ward.
        // Its name is taken from the province, not from the ward.
        var rows = await check.Set<FranchisePortalAccessPriceItem>().Where(p => p.AccessCodeId == codeId).ToListAsync();
        var row = Assert.Single(rows);
        Assert.Equal(pricedWard, row.WardId);
        Assert.Equal("Tỉnh Có Giá", row.Name);
    }
}
