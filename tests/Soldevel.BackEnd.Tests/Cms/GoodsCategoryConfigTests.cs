/*
 * Tests GoodsCategoryConfigService directly against the shared Postgres database. The service is
 * built on repositories over one LadaDbContext and a role resolver that reports a fixed list of
 * roles. Each test seeds a fresh goods category and sends a config with one single-choice
 * attribute marked as the price axis. It then checks what is saved or refused: setting the axis
 * needs a role that allows it, two axes are refused with nothing stored, and an update may not
 * drop an option that a Price row points at.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.Extensions.Logging.Abstractions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

namespace Soldevel.BackEnd.Tests.Cms;

/// <summary>
/// Goods category configurations through GoodsCategoryConfigService: the price axis (the
/// attribute whose options the price list is keyed on) and what guards it.
/// </summary>
[Collection(PostgresCollection.Name)]
public class GoodsCategoryConfigTests(PostgresDatabase database)
{
    /// <summary>Roles as the identity part would report them for the acting user.</summary>
    private sealed class FixedRoles(params string[] roles) : IUserRoleResolver
    {
        /// <summary>
        /// Every user id gets the same roles passed to the constructor, so whether an axis may be
        /// set depends only on the roles given to Service.
        /// </summary>
        public Task<List<string>> GetRolesAsync(int userId) => Task.FromResult(roles.ToList());
    }

    /// <summary>
    /// A new service over the given context. With no roles passed, the acting user has none, which
    /// is enough for reads but not for setting an axis.
    /// </summary>
    private static GoodsCategoryConfigService Service(LadaDbContext context, params string[] roles) => new(
        new Repository<GoodsCategoryConfig>(context), new Repository<GoodsCategoryAttribute>(context),
        new Repository<GoodsAttributeOption>(context), new Repository<Price>(context),
        new FixedRoles(roles), NullLogger<GoodsCategoryConfigService>.Instance);

    private static async Task<int> SeedCategoryAsync(LadaDbContext context)
    {
        // A six-character suffix taken from a new Guid keeps category names unique across tests
        // sharing the database.
        var category = new Category { Name = "Xe máy " + Guid.NewGuid().ToString("N")[..6], ContentType = ContentType.GoodsType };
        context.Add(category);
        await context.SaveChangesAsync();
        return category.Id;
    }

    /// <summary>
    /// One single-choice attribute whose options are in a set order: the first takes the default
    /// display order and the second is given 1. axis decides whether the attribute is the price
    /// axis.
    /// </summary>
    private static GoodsCategoryConfigModel Config(int categoryId, bool axis = true) => new()
    {
        CategoryId = categoryId,
        PricingMode = GoodsPricingMode.Fixed,
        UpdatedBy = 7,
        UpdatedByUserName = "hanh.nt",
        Attributes =
        [
            new GoodsCategoryAttributeModel
            {
                Name = "Dung tích", Code = "dung-tich", AttributeType = GoodsAttributeType.OptionSingle, IsPriceAxis = axis,
                Options = [new GoodsAttributeOptionModel { Label = "Dưới 50cc" }, new GoodsAttributeOptionModel { Label = "Từ 50cc", DisplayOrder = 1 }]
            }
        ]
    };

    [Fact]
    public async Task A_config_with_a_single_choice_axis_is_saved_with_its_options()
    {
        await using var context = database.CreateContext();
        var categoryId = await SeedCategoryAsync(context);

        // The GoodsCategoryConfig.PriceAxis role is enough to save a config that marks an axis.
        var result = await Service(context, "GoodsCategoryConfig.PriceAxis").CreateOrUpdate(Config(categoryId));

        Assert.Equal(Result.Success, result.Result);
        // The read runs on a service with no roles, so reading needs no role.
        var saved = await Service(context).GetByCategoryId(categoryId);
        var attribute = Assert.Single(saved.Attributes);
        Assert.True(attribute.IsPriceAxis);
        // The two labels come back in display order.
        Assert.Equal(["Dưới 50cc", "Từ 50cc"], attribute.Options.Select(o => o.Label));
    }

    [Fact]
    public async Task Setting_the_axis_needs_the_price_axis_role_and_a_config_has_one_axis()
    {
        await using var context = database.CreateContext();
        var categoryId = await SeedCategoryAsync(context);

        // With no roles, a config that marks an axis is refused and its message names the missing
        // right.
        var withoutRole = await Service(context).CreateOrUpdate(Config(categoryId));
        Assert.Equal(Result.Fail, withoutRole.Result);
        Assert.Contains("không có quyền đổi trục", withoutRole.Message);

        var twoAxes = Config(categoryId);
        twoAxes.Attributes.Add(new GoodsCategoryAttributeModel
        {
            Name = "Loại xe", Code = "loai-xe", AttributeType = GoodsAttributeType.OptionSingle, IsPriceAxis = true,
            Options = [new GoodsAttributeOptionModel { Label = "Xe số" }]
        });
        // Founder may set an axis, yet a second attribute marked as the axis is still refused.
        var refused = await Service(context, "Founder").CreateOrUpdate(twoAxes);
        Assert.Equal(Result.Fail, refused.Result);
        // Both attempts failed, so nothing exists for the category and GetByCategoryId returns
        // null.
        Assert.Null(await Service(context).GetByCategoryId(categoryId));
    }

    [Fact]
    public async Task An_option_a_price_row_uses_cannot_be_dropped()
    {
        await using var context = database.CreateContext();
        var categoryId = await SeedCategoryAsync(context);
        var service = Service(context, "Founder");
        Assert.Equal(Result.Success, (await service.CreateOrUpdate(Config(categoryId))).Result);
        var saved = await service.GetByCategoryId(categoryId);
        var priced = saved.Attributes[0].Options.Single(o => o.Label == "Dưới 50cc");
        // A price row keyed on the "Dưới 50cc" option through OptionId.
        context.Add(new Price { Name = "Nội thành", RouteId = 1, GoodsCategoryId = categoryId, OptionId = priced.Id, Value = 30000 });
        await context.SaveChangesAsync();

        // The update keeps the config and attribute ids but sends only "Từ 50cc", which would drop
        // the priced option.
        var update = Config(categoryId);
        update.Id = saved.Id;
        update.Attributes[0].Id = saved.Attributes[0].Id;
        update.Attributes[0].Options = [new GoodsAttributeOptionModel { Id = saved.Attributes[0].Options.Single(o => o.Label == "Từ 50cc").Id, Label = "Từ 50cc" }];
        var result = await service.CreateOrUpdate(update);

        Assert.Equal(Result.Fail, result.Result);
        // The refusal names the option the price row still uses.
        Assert.Contains("Dưới 50cc", result.Message);
    }
}
