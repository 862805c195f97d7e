/*
 * Tests the franchise wallet ledger against Postgres. SeedAsync creates two active post-office
 * agencies with enabled wallets. It inserts approved network-wide internal price tables only once
 * per database, found by their TEST-LEDGER- code prefix, and adds an order picked up by the first
 * agency and assigned to the second, either delivered or still shipping. Service builds a
 * FranchiseLedgerService over a FranchiseLedgerStore that opens its own contexts from the
 * connection string. For that reason, results are read back through fresh contexts, and NetAsync
 * sums the entries per agency and entry code.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Tests.Network;

/// <summary>
/// The franchise wallet ledger through the ledger service and its EF store: an order of a
/// franchise seller, picked up by it and delivered by another franchise office.
/// </summary>
[Collection(PostgresCollection.Name)]
public class FranchiseLedgerTests(PostgresDatabase database)
{
    /// <summary>
    /// These amounts go into the seeded order and also serve as the expected ledger amounts.
    /// </summary>
    private const decimal Cod = 200_000m;
    private const decimal Fee = 30_000m;

    private FranchiseLedgerService Service(LadaDbContext context)
    {
        // The store takes options rather than the test's context, so it reads and writes through
        // contexts of its own.
        var options = new DbContextOptionsBuilder<LadaDbContext>().UseNpgsql(database.ConnectionString).Options;
        var appConfig = new AppConfigService(new Repository<AppConfig>(context),
            new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())));
        return new FranchiseLedgerService(new FranchiseLedgerStore(options), appConfig,
            NullLogger<FranchiseLedgerService>.Instance);
    }

    /// <summary>Two franchise offices with wallets on, network-wide internal prices, and an order sold by the first.</summary>
    internal static async Task<(int Seller, int Delivery, int OrderId)> SeedAsync(LadaDbContext context, bool delivered)
    {
        // The tag makes each agency name and code unique, for example S plus the tag for the
        // seller and D plus the tag for the delivery office.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var seller = new Agency { Name = $"BC bán {tag}", Code = $"S{tag}", AgencyType = AgencyType.Postoffice, Status = AgencyStatus.Active };
        var delivery = new Agency { Name = $"BC phát {tag}", Code = $"D{tag}", AgencyType = AgencyType.Postoffice, Status = AgencyStatus.Active };
        context.AddRange(seller, delivery);
        await context.SaveChangesAsync();

        // This one timestamp is used for both the wallet EnabledAt and the order CreatedTime.
        var now = DateTimeOffset.Now;
        context.AddRange(
            new FranchiseWallet { AgencyId = seller.Id, Status = FranchiseWalletStatus.Enabled, EnabledAt = now },
            new FranchiseWallet { AgencyId = delivery.Id, Status = FranchiseWalletStatus.Enabled, EnabledAt = now });

        // The price tables are shared by all ledger tests. Once one version with the prefix
        // exists, later seeds reuse the tables instead of adding duplicates.
        if (!await context.Set<InternalPriceVersion>().AnyAsync(v => v.VersionCode.StartsWith("TEST-LEDGER-")))
        {
            // Each kind gets one weight band from 0 to 2,000 that covers the 1,500 package. The
            // amounts 18,000, 4,000 and 5,000 reappear as the E0, E5 and E6 amounts in the first
            // test.
            foreach (var (kind, value) in new[]
                     {
                         (InternalPriceTableKind.InternalCost, 18_000m), (InternalPriceTableKind.Pickup, 4_000m),
                         (InternalPriceTableKind.Delivery, 5_000m),
                     })
            {
                // EffectiveFrom is set 30 days back so the tables are already in effect on the
                // order's date.
                context.Add(new InternalPriceVersion
                {
                    Kind = kind, VersionCode = $"TEST-LEDGER-{kind}", Name = $"Bảng {kind}",
                    Status = InternalPriceVersionStatus.Approved, ScopeType = InternalPriceScopeType.Network,
                    EffectiveFrom = DateTime.Today.AddDays(-30),
                    Cells = { new InternalPriceCell { PriceType = PriceType.ByWeight, MinWeight = 0, MaxWeight = 2_000, BasePrice = value, Value = value } },
                });
            }
        }

        // The seller picks up the order and collects the fee from the sender (PayFeeType.Source).
        // The delivery office is assigned to deliver. COD cashier fields are set only when
        // delivered; otherwise they are 0 and null.
        var order = new Order
        {
            Code = $"DH{tag}",
            Customer = new Customer { FullName = $"Khách {tag}", OwnerAgencyId = seller.Id },
            CreatedTime = now,
            OrderOps = new OrderOps
            {
                Status = delivered ? OrderStatus.Delivered : OrderStatus.Shipping,
                AgencyId = delivery.Id,
                AgencyPickedupId = seller.Id,
                ExpectAgencyDeliveryId = delivery.Id,
                AgencyDeliveryAssignedId = delivery.Id,
                AgencyDeliveredId = delivered ? delivery.Id : 0,
            },
            OrderFin = new OrderFin
            {
                PayFeeType = PayFeeType.Source,
                Fee = Fee,
                SourceFee = Fee,
                SourceFeeCashierId = 9001,
                SourceFeeCashierAgencyId = seller.Id,
                CollectAmount = Cod,
                CodCashierId = delivered ? 9002 : 0,
                CodCashierAgencyId = delivered ? delivery.Id : null,
            },
            Packages = { new OrderPackage { Weight = 1_500, SubTotalWeight = 1_500, Quantity = 1 } },
        };
        // Saves the order together with any price versions added above.
        context.Add(order);
        await context.SaveChangesAsync();
        // The wallets were inserted directly, so the store's wallet cache is cleared. The method
        // is called on the type, so the clearing applies to every store instance.
        FranchiseLedgerStore.InvalidateWalletCache();
        return (seller.Id, delivery.Id, order.Id);
    }

    /// <summary>
    /// Uses a fresh context and sums Amount per agency and code, so an entry and its reversal net
    /// to 0.
    /// </summary>
    private async Task<Dictionary<(int AgencyId, string Code), decimal>> NetAsync(int orderId)
    {
        using var context = database.CreateContext();
        return (await context.Set<FranchiseWalletEntry>().Where(e => e.OrderId == orderId).ToListAsync())
            .GroupBy(e => (e.AgencyId, e.EntryCode))
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Amount));
    }

    [Fact]
    public async Task Reconciling_a_delivered_order_books_each_office_once()
    {
        using var context = database.CreateContext();
        var (seller, delivery, orderId) = await SeedAsync(context, delivered: true);
        var service = Service(context);

        // Reconciles the order once and keeps the result so its inserted count can be checked.
        var first = await service.ReconcileOrderAsync(orderId);
        var net = await NetAsync(orderId);

        Assert.Equal(-18_000m, net[(seller, "E0")]);   // seller buys the carriage at internal cost
        Assert.Equal(4_000m, net[(seller, "E5")]);     // and earns the pickup fee
        Assert.Equal(-Fee, net[(seller, "E1")]);       // holds the fee it collected from the sender
        Assert.Equal(Fee, net[(seller, "E4")]);        // which is its own sale
        Assert.Equal(-Cod, net[(delivery, "E3")]);     // delivery office holds the COD
        Assert.Equal(5_000m, net[(delivery, "E6")]);   // and earns the delivery fee
        // Six entry codes are booked, one row each.
        Assert.Equal(6, first.InsertedCount);

        // A second reconcile inserts nothing and leaves the net amounts unchanged.
        var again = await service.ReconcileOrderAsync(orderId);
        Assert.Equal(0, again.InsertedCount);
        Assert.Equal(net, await NetAsync(orderId));
    }

    [Fact]
    public async Task Unassigning_the_delivery_office_reverses_its_COD_hold()
    {
        using var context = database.CreateContext();
        // The order is still shipping, but a delivery office is already assigned.
        var (_, delivery, orderId) = await SeedAsync(context, delivered: false);
        var service = Service(context);

        // Even before delivery, reconciling books the COD hold against the assigned office.
        await service.ReconcileOrderAsync(orderId);
        Assert.Equal(-Cod, (await NetAsync(orderId))[(delivery, "E3")]);

        // Sends the unassign event with an acting user id, a name and the delivery agency's Id.
        await service.OnOrderEventAsync(orderId, WalletEventType.AgencyDeliveryUnassigned, 9100, "dieu.phoi", delivery);

        // Opens a new context so the checks see the store's writes, not the entities tracked by
        // the seed context.
        using var check = database.CreateContext();
        var lines = await check.Set<FranchiseWalletEntry>()
            .Where(e => e.OrderId == orderId && e.AgencyId == delivery && e.EntryCode == "E3").ToListAsync();
        // The original hold of minus Cod and its reversal of plus Cod sum to zero.
        Assert.Equal(0m, lines.Sum(e => e.Amount));
        var reversal = Assert.Single(lines, e => e.Amount > 0);
        // The reversal row points back at the original negative entry through ReversalOfEntryId.
        Assert.Equal(lines.Single(e => e.Amount < 0).Id, reversal.ReversalOfEntryId);
        // The unassign event also clears the delivery assignment on the order.
        Assert.Null((await check.Set<OrderOps>().SingleAsync(o => o.Id == orderId)).AgencyDeliveryAssignedId);
    }

    /// <summary>
    /// An office confirming it received the order is no delivery failure; the driver's failed
    /// delivery track is one, after the order has moved on.
    /// </summary>
    [Fact]
    public async Task Only_a_failed_delivery_track_marks_the_order_as_having_failed()
    {
        using var context = database.CreateContext();
        var (_, delivery, orderId) = await SeedAsync(context, delivered: false);
        // Calls the store directly to read the HadDeliveryFail flag that LoadOrderAsync derives
        // from the order's tracks.
        var store = new FranchiseLedgerStore(new DbContextOptionsBuilder<LadaDbContext>().UseNpgsql(database.ConnectionString).Options);
        OrderTrack Track(TrackActionType type, string name) =>
            new() { Id = Guid.NewGuid(), OrderId = orderId, Name = name, TrackActionType = type, AgencyId = delivery };

        // A receipt confirmation by the delivery office leaves HadDeliveryFail false.
        context.Add(Track(TrackActionType.ConfirmAgencyReceivedSuccessful, "Bưu cục xác nhận đã nhận hàng"));
        await context.SaveChangesAsync();
        Assert.False((await store.LoadOrderAsync(orderId))!.HadDeliveryFail);

        // Casts the failed-delivery order action to the track action type. A track of that type is
        // what sets the flag.
        context.Add(Track((TrackActionType)OrderActionType.DeliveredFail, "Giao hàng thất bại: khách hẹn lại"));
        await context.SaveChangesAsync();
        Assert.True((await store.LoadOrderAsync(orderId))!.HadDeliveryFail);
    }
}
