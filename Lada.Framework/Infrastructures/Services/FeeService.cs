/*
 * Gives the route fee for a pair of wards by handing the request to the quote engine with area
 * surcharges turned off and copying the route part of the engine's quote into a FeeResult.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.Models;
using Lada.Framework.DTO.Results;
using Lada.Framework.Infrastructures.Services.Fees;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// The route-fee part of a quote (no COD, no area surcharge: the order path adds those itself).
/// </summary>
public class FeeService : IFeeService
{
    private readonly IFeeQuoteEngine _engine;

    public FeeService(IFeeQuoteEngine engine)
    {
        _engine = engine;
    }

    public async Task<FeeResult> GetFeeByWard(FeeByWardModel model, string? apiKey)
    {
        // No CollectAmount or GoodsLines are set, so the engine prices one line from Weight,
        // GoodsCategoryId and GoodsAttributes.
        var quote = await _engine.QuoteAsync(new OrderFeeCalculationRequest
        {
            CustomerId = model.CustomerId,
            SourceWardId = model.SourceWardId,
            DestWardId = model.DestWardId,
            Weight = model.Weight,
            GoodsCategoryId = model.GoodsCategoryId,
            GoodsAttributes = model.GoodsAttributes,
            ApiKey = apiKey,
            ResolveAreaSurcharge = false,
        });
        // Fee is the route fee alone and is forced to 0 on any non-success result; RouteId,
        // RouteName and ChargeWeight are copied as the engine left them, so a quote that failed
        // after the route was found still carries the route.
        return new FeeResult
        {
            Result = quote.Result,
            Message = quote.Message,
            Fee = quote.Result == Result.Success ? quote.RouteFee : 0,
            RouteId = quote.RouteId,
            RouteName = quote.RouteName,
            ChargeWeight = quote.ChargeWeight,
        };
    }
}
