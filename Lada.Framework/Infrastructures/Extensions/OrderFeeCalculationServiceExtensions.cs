using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Fees;
using Microsoft.Extensions.DependencyInjection;

namespace Lada.Framework.Infrastructures.Extensions;

public static class OrderFeeCalculationServiceExtensions
{
    /// <summary>
    /// The order fee calculation: fee parameters, the quote engine over the price lists and the
    /// order fee rules, and the pricing of goods categories.
    /// </summary>
    public static IServiceCollection AddOrderFeeCalculationService(this IServiceCollection services)
    {
        services.AddTransient<IFeeConfigProvider, FeeConfigProvider>();
        services.AddTransient<IOrderFinCalculationService, OrderFinCalculationService>();
        services.AddTransient<IFeeQuoteEngine, FeeQuoteEngine>();
        services.AddTransient<IGoodsCategoryPricingService, GoodsCategoryPricingService>();
        return services;
    }
}
