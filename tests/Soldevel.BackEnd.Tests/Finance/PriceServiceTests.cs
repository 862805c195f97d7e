/*
 * Tests the customer price list service and the goods-category price matrix service against a real
 * PostgreSQL database. Each service is built by hand over repositories that share one context, so
 * whatever the service saves can be read back through that same context. The first test seeds a
 * customer, a route and four price rows in different scopes, saves a list that covers one of them
 * plus a new row, and checks what happened to each row. The second sends a matrix with a duplicate
 * cell and checks that the row count does not change.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services.Fees;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;

namespace Soldevel.BackEnd.Tests.Finance;

/// <summary>
/// Saving a customer's price list works on one scope (customer, goods category, price type): new
/// rows come in grams with the configured step, kept rows are updated, rows the client dropped are
/// soft-deleted, and other scopes stay as they are. A goods-category matrix is checked before
/// anything is read or written.
/// </summary>
[Collection(PostgresCollection.Name)]
public class PriceServiceTests(PostgresDatabase database)
{
    /// <summary>
    /// Every repository and the fee config provider wrap the same context, so the service's reads
    /// and writes go through the test's own change tracker.
    /// </summary>
    private static PriceService CreatePriceService(LadaDbContext context)
        => new(new Repository<Price>(context), new Repository<Customer>(context), new Repository<Route>(context),
            new Repository<Category>(context), new Repository<GoodsCategoryConfig>(context),
            new FeeConfigProvider(new Repository<FeeConfig>(context)));

    /// <summary>
    /// Seeds a price row whose weights are given as stored, in grams, with a fixed step of 500.
    /// goodsCategoryId stays null unless a category scope is wanted.
    /// </summary>
    private static Price Row(int customerId, int routeId, PriceType type, int min, int max, decimal value, int? goodsCategoryId = null)
        => new()
        {
            Name = "", CustomerId = customerId, RouteId = routeId, GoodsCategoryId = goodsCategoryId, PriceType = type,
            MinWeight = min, MaxWeight = max, Value = value, StepWeight = 500,
            CreatedTime = DateTimeOffset.Now, UpdatedTime = DateTimeOffset.Now
        };

    [Fact]
    public async Task Saving_a_price_list_adds_updates_and_drops_rows_of_its_own_scope_only()
    {
        using var context = database.CreateContext();
        var customer = new Customer { FullName = "Khách bảng giá riêng" };
        var route = new Route { Name = "Nội tỉnh", DisplayOrder = 1 };
        context.AddRange(customer, route);
        await context.SaveChangesAsync();
        // Only kept and dropped belong to the scope being saved (this customer, no goods category,
        // ByWeight). otherType differs in price type and otherCategory in goods category, so both
        // must survive the save.
        var kept = Row(customer.Id, route.Id, PriceType.ByWeight, 0, 1000, 10_000m);
        var dropped = Row(customer.Id, route.Id, PriceType.ByWeight, 1000, 2000, 15_000m);
        var otherType = Row(customer.Id, route.Id, PriceType.StepPrice, 2000, 0, 3_000m);
        var otherCategory = Row(customer.Id, route.Id, PriceType.ByWeight, 0, 1000, 9_000m, goodsCategoryId: 7);
        context.AddRange(kept, dropped, otherType, otherCategory);
        await context.SaveChangesAsync();

        // The kept row is sent back by its Id with a new value, dropped is left out of the list,
        // and the row with Id 0 is a new one. The weights 0-1 and 2-3 are sent in the model's own
        // unit, not in grams.
        var result = await CreatePriceService(context).UpdatePriceList(new PriceListModel
        {
            CustomerId = customer.Id,
            PriceType = PriceType.ByWeight,
            UpdatedBy = 1,
            UpdatedByUserName = "ketoan",
            PriceList =
            [
                new PriceDetailModel { Id = kept.Id, RouteId = route.Id, MinWeight = 0, MaxWeight = 1, Value = 12_000m },
                new PriceDetailModel { Id = 0, RouteId = route.Id, MinWeight = 2, MaxWeight = 3, Value = 20_000m }
            ]
        });

        Assert.Equal(Result.Success, result.Result);
        // AsNoTracking reads the saved state from the database rather than the instances the
        // context still tracks from seeding.
        var rows = await context.Set<Price>().AsNoTracking().Where(p => p.CustomerId == customer.Id).ToListAsync();
        Assert.Equal(12_000m, rows.Single(p => p.Id == kept.Id).Value);
        Assert.True(rows.Single(p => p.Id == dropped.Id).IsDeleted);
        var added = rows.Single(p => p.Value == 20_000m);
        // The new row's weights 2 and 3 come back as 2000 and 3000 grams, with a step of 500. It
        // gets no goods category because the list was sent without one.
        Assert.Equal((2000, 3000, 500), (added.MinWeight, added.MaxWeight, added.StepWeight));
        Assert.Null(added.GoodsCategoryId);
        Assert.False(rows.Single(p => p.Id == otherType.Id).IsDeleted);
        Assert.False(rows.Single(p => p.Id == otherCategory.Id).IsDeleted);
    }

    [Fact]
    public async Task A_matrix_with_two_cells_on_one_route_and_option_is_refused_before_anything_is_written()
    {
        using var context = database.CreateContext();
        var service = new GoodsCategoryPriceService(new Repository<Price>(context), new Repository<Route>(context),
            new Repository<Customer>(context), new Repository<GoodsCategoryConfig>(context));
        // The count is taken before the call; if the duplicate were caught only after writing,
        // rows would be added and the two counts would differ.
        var before = await context.Set<Price>().CountAsync();

        var result = await service.UpdateMatrix(new GoodsCategoryPriceListModel
        {
            GoodsCategoryId = 99,
            PriceType = PriceType.ByWeight,
            Cells =
            [
                new GoodsCategoryPriceCellModel { RouteId = 1, OptionId = 4, Value = 10_000m },
                new GoodsCategoryPriceCellModel { RouteId = 1, OptionId = 4, Value = 11_000m }
            ]
        });

        Assert.NotEqual(Result.Success, result.Result);
        Assert.Contains("trùng", result.Message);
        Assert.Equal(before, await context.Set<Price>().CountAsync());
    }
}
