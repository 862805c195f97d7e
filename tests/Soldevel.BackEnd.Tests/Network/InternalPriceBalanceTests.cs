using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Tests.Network;

/// <summary>
/// The balance check of the internal price tables through the internal price service: an agency
/// whose pickup and delivery fees together exceed the listed price leaves Lada at a loss.
/// </summary>
[Collection(PostgresCollection.Name)]
public class InternalPriceBalanceTests(PostgresDatabase database)
{
    private sealed class Roles(params string[] roles) : IUserRoleResolver
    {
        public Task<List<string>> GetRolesAsync(int userId) => Task.FromResult(roles.ToList());
    }

    private static InternalPriceService Service(LadaDbContext context) => new(
        new Repository<InternalPriceVersion>(context), new Repository<InternalPriceVersionScope>(context),
        new Repository<InternalPriceCell>(context), new Repository<Price>(context), new Repository<Route>(context),
        new Repository<Customer>(context), new Repository<Agency>(context), new UserRepository<User>(context),
        new Roles(InternalPriceNavPermissions.Approve),
        new AppConfigService(new Repository<AppConfig>(context), new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()))),
        NullLogger<InternalPriceService>.Instance);

    private static InternalPriceVersion Version(InternalPriceTableKind kind, string tag, int? routeId, decimal value) => new()
    {
        Kind = kind, VersionCode = $"BAL-{tag}-{kind}", Name = $"Cân đối {kind}",
        Status = InternalPriceVersionStatus.Approved, ScopeType = InternalPriceScopeType.Selected,
        EffectiveFrom = DateTime.Today.AddDays(-10),
        Cells = { new InternalPriceCell { RouteId = routeId, PriceType = PriceType.ByWeight, MinWeight = 0, MaxWeight = 2_000, BasePrice = value, Value = value } },
    };

    [Fact]
    public async Task Fees_above_the_listed_price_are_flagged_as_a_loss_for_Lada()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        using var context = database.CreateContext();
        var customerId = await context.Set<Customer>().Where(c => c.IsDefaultCustomer).OrderBy(c => c.Id).Select(c => c.Id).FirstOrDefaultAsync();
        if (customerId == 0)
        {
            var listed = new Customer { FullName = "Khách mặc định", IsDefaultCustomer = true };
            context.Add(listed);
            await context.SaveChangesAsync();
            customerId = listed.Id;
        }

        var route = new Route { Name = $"Tuyến {tag}", DistanceMin = 0, DistanceMax = 50 };
        var agency = new Agency { Name = $"BC {tag}", Code = $"B{tag}", AgencyType = AgencyType.Postoffice, Status = AgencyStatus.Active };
        context.AddRange(route, agency);
        await context.SaveChangesAsync();
        context.Add(new Price { Name = "0–2 kg", RouteId = route.Id, CustomerId = customerId, PriceType = PriceType.ByWeight, MinWeight = 0, MaxWeight = 2_000, Value = 30_000m });

        var versions = new[]
        {
            Version(InternalPriceTableKind.Distance, tag, route.Id, 20_000m),
            Version(InternalPriceTableKind.Pickup, tag, null, 6_000m),
            Version(InternalPriceTableKind.Delivery, tag, null, 28_000m),
        };
        context.AddRange(versions);
        await context.SaveChangesAsync();
        context.AddRange(versions.Select(v => new InternalPriceVersionScope { VersionId = v.Id, AgencyId = agency.Id }));
        await context.SaveChangesAsync();

        var result = await Service(context).BalanceCheckAsync(agency.Id, DateTime.Today, null, new InternalPriceActor(8001, "ketoan.gia"));

        Assert.NotNull(result.Data);
        var row = Assert.Single(result.Data!.Rows, r => r.RouteId == route.Id && r.MinWeight == 0 && r.MaxWeight == 2_000);
        Assert.Equal(30_000m, row.ListedPrice);
        Assert.Equal(10_000m, row.AgencySells.Amount);     // agency sells at 30,000, buys at 20,000
        Assert.Equal(-4_000m, row.LadaSells.Amount);       // Lada pays 6,000 + 28,000 in fees
        Assert.Equal(InternalPriceBalanceLevel.Error, row.Level);
        Assert.True(result.Data.NegativeCount >= 1);
        Assert.Equal(versions[0].Id, result.Data.Purchase.Id);
    }
}
