/*
 * Seeds a category configuration with a single-choice size attribute on the price axis and a
 * multiple-choice extras attribute. The tests then check that OrderGoodsAttributeService saves one
 * priced row per chosen option and returns the fee and weight. Each test seeds its own customer,
 * category and order through one context, and builds the service over that same context. It reads
 * the results back through a second context, so the database answers and not the first context's
 * tracked entities.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.Services.Orders;

namespace Soldevel.BackEnd.Tests.Orders;

/// <summary>
/// The goods chosen on an order are saved as snapshots priced from the category's configuration;
/// saving again with removeExisting replaces them.
/// </summary>
[Collection(PostgresCollection.Name)]
public class OrderGoodsAttributeServiceTests(PostgresDatabase database)
{
    /// <summary>
    /// Both the repository for saved rows and the pricing service work on the given context, so
    /// they see the entities SeedAsync just added.
    /// </summary>
    private static OrderGoodsAttributeService CreateService(Lada.Framework.Data.Mappings.DbContexts.LadaDbContext context)
        => new(new Repository<OrderGoodsAttribute>(context),
            new GoodsCategoryPricingService(new Repository<GoodsCategoryConfig>(context), new Repository<Price>(context)));

    private static async Task<(int OrderId, int CategoryId, GoodsCategoryAttribute Size, GoodsCategoryAttribute Extras)> SeedAsync(
        Lada.Framework.Data.Mappings.DbContexts.LadaDbContext context)
    {
        // The customer and category are saved first so their generated ids exist before the order
        // and the config refer to them.
        var customer = new Customer { FullName = "Khách thử" };
        var category = new Category { Name = "Xe máy" };
        context.AddRange(customer, category);
        await context.SaveChangesAsync();

        // Twelve hex characters of a new GUID give each seeding its own order code.
        var order = new Order { Code = Guid.NewGuid().ToString("N")[..12], CustomerId = customer.Id };
        // Only this attribute carries weights and is the price axis; the weight the pricing
        // reports should come from its chosen option.
        var size = new GoodsCategoryAttribute
        {
            Name = "Dung tích", AttributeType = GoodsAttributeType.OptionSingle, IsPriceAxis = true, DisplayOrder = 1,
            Options =
            {
                new GoodsAttributeOption { Label = "Dưới 125cc", Price = 50_000m, Weight = 100m, DisplayOrder = 1 },
                new GoodsAttributeOption { Label = "Trên 125cc", Price = 80_000m, Weight = 150m, DisplayOrder = 2 },
            }
        };
        var extras = new GoodsCategoryAttribute
        {
            Name = "Phụ kiện", AttributeType = GoodsAttributeType.OptionMultiple, DisplayOrder = 2,
            Options =
            {
                new GoodsAttributeOption { Label = "Mũ", Price = 10_000m, DisplayOrder = 1 },
                new GoodsAttributeOption { Label = "Gương", Price = 5_000m, DisplayOrder = 2 },
            }
        };
        context.Add(order);
        context.Add(new GoodsCategoryConfig
        {
            CategoryId = category.Id, PricingMode = GoodsPricingMode.Fixed, IsActive = true,
            Attributes = { size, extras }
        });
        // The second save fills in the ids of the order, the attributes and their options, which
        // the tests use to build selections.
        await context.SaveChangesAsync();
        return (order.Id, category.Id, size, extras);
    }

    [Fact]
    public async Task SaveForOrderAsync_stores_priced_snapshots_and_returns_the_fee()
    {
        using var context = database.CreateContext();
        var (orderId, categoryId, size, extras) = await SeedAsync(context);
        var big = size.Options.Single(o => o.Label == "Trên 125cc");
        var service = CreateService(context);

        // One size option plus both extras are chosen, so three rows are expected: 80,000 for the
        // big size and 10,000 and 5,000 for the extras.
        var pricing = await service.SaveForOrderAsync(orderId, categoryId, new List<SelectedGoodsAttributeModel>
        {
            new() { AttributeId = size.Id, OptionId = big.Id },
            new() { AttributeId = extras.Id, OptionIds = extras.Options.Select(o => o.Id).ToList() },
        }, 7, "tester");

        Assert.True(pricing.IsFixedPrice);
        // 80,000 + 10,000 + 5,000 = 95,000; the weight is the 150 of the chosen size option, as
        // the extras have none.
        Assert.Equal(95_000m, pricing.AttributeFee);
        Assert.Equal(150m, pricing.ResolvedWeight);

        using var fresh = database.CreateContext();
        var rows = await fresh.Set<OrderGoodsAttribute>().Where(a => a.OrderId == orderId).OrderBy(a => a.Price).ToListAsync();
        // Ordered by price, the rows are 5,000, 10,000 and 80,000, so the last row is the chosen
        // size option.
        Assert.Equal(new[] { 5_000m, 10_000m, 80_000m }, rows.Select(r => r.Price));
        Assert.Equal("Trên 125cc", rows.Last().OptionLabel);
        Assert.All(rows, r => Assert.Equal("tester", r.UpdatedByUserName));
    }

    [Fact]
    public async Task SaveForOrderAsync_with_removeExisting_replaces_the_previous_choice()
    {
        using var context = database.CreateContext();
        var (orderId, categoryId, size, _) = await SeedAsync(context);
        var service = CreateService(context);
        // Each size option is saved in turn with removeExisting, and only the last one saved, Trên
        // 125cc, is expected to remain.
        foreach (var option in size.Options)
        {
            await service.SaveForOrderAsync(orderId, categoryId,
                new List<SelectedGoodsAttributeModel> { new() { AttributeId = size.Id, OptionId = option.Id } },
                7, "tester", removeExisting: true);
        }

        using var fresh = database.CreateContext();
        var labels = await fresh.Set<OrderGoodsAttribute>().Where(a => a.OrderId == orderId).Select(a => a.OptionLabel).ToListAsync();
        Assert.Equal(new[] { "Trên 125cc" }, labels);
    }
}
