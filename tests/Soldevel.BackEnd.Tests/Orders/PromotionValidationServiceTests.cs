/*
 * Runs PromotionValidationService directly against the PostgreSQL test database, with repositories
 * over a single context and no HTTP. SeedAsync saves an active program of 15% capped at 5,000
 * together with one code, valid from a day before now to a day after. Each test seeds its own
 * program and code with random codes, so tests sharing the database never read each other's rows.
 */
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Promotions;

namespace Soldevel.BackEnd.Tests.Orders;

/// <summary>
/// A promotion code on an order's shipping fee: the discount is capped by the program's maximum
/// and by what is left of its budget; a code used up is refused until the order's usage is
/// reversed.
/// </summary>
[Collection(PostgresCollection.Name)]
public class PromotionValidationServiceTests(PostgresDatabase database)
{
    /// <summary>
    /// The service and the seeding share one context, so what SeedAsync saves is visible to the
    /// service's queries.
    /// </summary>
    private static PromotionValidationService CreateService(Lada.Framework.Data.Mappings.DbContexts.LadaDbContext context)
        => new(new Repository<PromotionProgram>(context), new Repository<PromotionCode>(context),
            new Repository<PromotionUsageLog>(context), null!);

    private static async Task<PromotionCode> SeedAsync(Lada.Framework.Data.Mappings.DbContexts.LadaDbContext context,
        decimal budgetTotal, decimal budgetUsed, int codeUsageLimit)
    {
        // Adding the code also adds the program it references, so a single save writes both.
        var program = new PromotionProgram
        {
            Code = "P" + Guid.NewGuid().ToString("N")[..8], Name = "Giảm 15%",
            PromotionType = PromotionType.PercentageDiscount, DiscountValue = 15m, MaxDiscountValue = 5_000m,
            StartAt = DateTimeOffset.Now.AddDays(-1), EndAt = DateTimeOffset.Now.AddDays(1),
            Status = PromotionStatus.Active, BudgetTotal = budgetTotal, BudgetUsed = budgetUsed,
        };
        var code = new PromotionCode
        {
            PromotionProgram = program, Code = "C" + Guid.NewGuid().ToString("N")[..10],
            UsageLimit = codeUsageLimit, Status = PromotionCodeStatus.Active,
        };
        context.Add(code);
        await context.SaveChangesAsync();
        return code;
    }

    [Fact]
    public async Task Discount_is_capped_by_the_maximum_and_by_the_remaining_budget()
    {
        using var context = database.CreateContext();
        var service = CreateService(context);
        // The expected results below are valid for this seed, with a zero usage limit.
        var roomy = await SeedAsync(context, budgetTotal: 1_000_000m, budgetUsed: 0m, codeUsageLimit: 0);
        var tight = await SeedAsync(context, budgetTotal: 1_000_000m, budgetUsed: 997_000m, codeUsageLimit: 0);

        // 15% of 40,000 is 6,000, which the 5,000 maximum cuts down; the final fee is 40,000 −
        // 5,000 = 35,000.
        var capped = await service.ValidateAndCalculate(roomy.Code, 1, 40_000m);
        // Only 1,000,000 − 997,000 = 3,000 of the budget is left, so the discount is 3,000, below
        // both 6,000 and the cap.
        var lastOfBudget = await service.ValidateAndCalculate(tight.Code, 1, 40_000m);

        Assert.True(capped.IsValid);
        Assert.Equal(5_000m, capped.DiscountAmount);
        Assert.Equal(35_000m, capped.FinalFee);
        Assert.True(lastOfBudget.IsValid);
        Assert.Equal(3_000m, lastOfBudget.DiscountAmount);
    }

    [Fact]
    public async Task A_code_used_up_is_refused_until_the_order_usage_is_reversed()
    {
        using var context = database.CreateContext();
        var service = CreateService(context);
        // A usage limit of 1 makes the second use the first to be refused. The expected results
        // treat a zero budget total as no bar to the first use.
        var code = await SeedAsync(context, budgetTotal: 0m, budgetUsed: 0m, codeUsageLimit: 1);
        // A random large order id means the reversal touches only the usage recorded in this test.
        var orderId = Random.Shared.Next(1_000_000, int.MaxValue);

        var first = await service.ValidateAndCalculate(code.Code, 1, 20_000m);
        // Validation alone records nothing. RecordUsage is what uses up the code, with the figures
        // the validation returned.
        await service.RecordUsage(first.PromotionProgramId!.Value, first.PromotionCodeId, 1, orderId,
            first.DiscountAmount, first.OriginalFee, first.FinalFee, code.Code);
        // A different second argument is used, so the refusal comes from the code's usage limit.
        var second = await service.ValidateAndCalculate(code.Code, 2, 20_000m);
        await service.ReverseUsage(orderId);
        // After ReverseUsage removes the order's usage, the same validation succeeds again.
        var third = await service.ValidateAndCalculate(code.Code, 2, 20_000m);

        Assert.True(first.IsValid);
        Assert.False(second.IsValid);
        Assert.Equal("Mã khuyến mãi đã được sử dụng hết", second.Message);
        Assert.True(third.IsValid);
    }
}
