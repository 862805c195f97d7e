/*
 * Builds a fee quote for a shipment. It first reads the road distance between the two wards, then
 * picks the route band that holds that distance. Next it loads that route's price rows for the
 * customer or the default list, and prices each goods line from them. Optional area surcharges and
 * a COD fee follow as further lines. Each step that finds nothing ends the quote through Fail, and
 * fields filled before the failing step stay on the returned quote.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// Cước = giá tuyến theo khối lượng (+ phụ phí khu vực xa, + phí thu hộ). The route is the distance
/// band holding the measured road distance between the two wards (EndPoints; a band is open below
/// and closed above). The price list is the customer's own when it uses one and has rows for the
/// route, else the default customer's. Within it a goods category's rows (for the chosen options)
/// win over the general rows. A fixed-price row covering the weight gives the fee; above the fixed
/// ranges a step row adds its price per started step over the dearest fixed row's upper bound.
/// </summary>
public class FeeQuoteEngine : IFeeQuoteEngine
{
    /// <summary>
    /// Row types that give a flat price for the weights between MinWeight and MaxWeight, inclusive.
    /// </summary>
    private static readonly PriceType[] FixedTypes = { PriceType.FixPrice, PriceType.PriceDefault, PriceType.ByWeight };
    /// <summary>
    /// Row types that charge their Value once per started step of weight.
    /// </summary>
    private static readonly PriceType[] StepTypes = { PriceType.RangeStepPrice, PriceType.StepPrice };

    private readonly IRepository<EndPoints> _endPoints;
    private readonly IRepository<Route> _routes;
    private readonly IRepository<Price> _prices;
    private readonly IRepository<Customer> _customers;
    private readonly IRepository<Location> _locations;
    private readonly IFeeConfigProvider _config;
    private readonly IOrderFinCalculationService _calculation;

    public FeeQuoteEngine(IRepository<EndPoints> endPoints, IRepository<Route> routes, IRepository<Price> prices,
        IRepository<Customer> customers, IRepository<Location> locations, IFeeConfigProvider config,
        IOrderFinCalculationService calculation)
    {
        _endPoints = endPoints;
        _routes = routes;
        _prices = prices;
        _customers = customers;
        _locations = locations;
        _config = config;
        _calculation = calculation;
    }

    public async Task<FeeQuote> QuoteAsync(OrderFeeCalculationRequest request)
    {
        // VatRate is read before any check, so even failed quotes carry it.
        var quote = new FeeQuote { VatRate = await _config.GetValueAsync("VatRate") };
        if (request.SourceWardId <= 0 || request.DestWardId <= 0)
            return Fail(quote, Result.Invalid, "Chưa chọn phường/xã gửi hoặc nhận");

        // A row stored in either direction counts; a row from source to destination is preferred
        // over the reverse one, then the lowest Id wins, and rows with zero or negative Distance
        // are ignored.
        var distance = await _endPoints.Query().AsNoTracking()
            .Where(e => e.Distance > 0 && ((e.StartId == request.SourceWardId && e.EndId == request.DestWardId)
                                           || (e.StartId == request.DestWardId && e.EndId == request.SourceWardId)))
            .OrderByDescending(e => e.StartId == request.SourceWardId)
            .ThenBy(e => e.Id)
            .Select(e => (int?)e.Distance)
            .FirstOrDefaultAsync();
        if (distance == null)
            return Fail(quote, Result.Fail, "Chưa có khoảng cách giữa phường/xã gửi và nhận");
        quote.Distance = distance.Value;

        // With bands (0, 5000] and (5000, 10000], a distance of 5000 falls in the first and 5001
        // in the second; if bands overlap, the one with the lowest DistanceMin wins.
        var route = await _routes.Query().AsNoTracking()
            .Where(r => distance > r.DistanceMin && distance <= r.DistanceMax)
            .OrderBy(r => r.DistanceMin).ThenBy(r => r.Id)
            .FirstOrDefaultAsync();
        if (route == null)
            return Fail(quote, Result.Fail, $"Không có tuyến giá cho cự ly {distance.Value / 1000m:0.#} km");
        quote.RouteId = route.Id;
        quote.RouteName = route.Name;

        var rows = await PriceRowsAsync(request.CustomerId, route.Id);
        // The configured default step is rounded half away from zero to a whole number and is only
        // used for step rows whose own StepWeight is not positive.
        var stepWeight = (int)Math.Round(await _config.GetValueAsync("DefaultStepWeight"), MidpointRounding.AwayFromZero);

        // Lines of zero or negative weight are skipped; when none remain, a single line is built
        // from the request's own fields, whatever its weight.
        var lines = request.GoodsLines?.Where(l => l.Weight > 0).ToList();
        if (lines == null || lines.Count == 0)
        {
            lines = new List<GoodsLineModel>
            {
                new() { Weight = request.Weight, GoodsCategoryId = request.GoodsCategoryId, GoodsAttributes = request.GoodsAttributes }
            };
        }

        foreach (var line in lines)
        {
            var fee = PriceOf(rows, line.Weight, line.GoodsCategoryId, line.GoodsAttributes, stepWeight);
            // One unpriced line fails the whole quote; lines priced before it stay in quote.Lines.
            if (fee == null)
            {
                var name = string.IsNullOrWhiteSpace(line.Name) ? "" : $" ({line.Name})";
                return Fail(quote, Result.Fail,
                    $"Bảng giá tuyến {route.Name} không có giá cho khối lượng {line.Weight / 1000m:0.###} kg{name}");
            }
            // The charge weight is the plain sum of line weights, with no rounding or minimum.
            quote.ChargeWeight += line.Weight;
            quote.Lines.Add(new FeeQuoteLine { FeeType = FeeLineType.RouteFee, Amount = fee.Value, Basis = route.Name });
        }

        // FeeService turns this off, so its quotes never hold surcharge lines.
        if (request.ResolveAreaSurcharge)
        {
            // Both wards are read in one query; when source and destination are the same ward,
            // that one row gives both the pickup and the delivery surcharge.
            var surcharges = await _locations.Query().AsNoTracking()
                .Where(l => l.Id == request.SourceWardId || l.Id == request.DestWardId)
                .Select(l => new { l.Id, l.Name, l.Surcharge })
                .ToListAsync();
            var source = surcharges.FirstOrDefault(l => l.Id == request.SourceWardId);
            var dest = surcharges.FirstOrDefault(l => l.Id == request.DestWardId);
            if (source is { Surcharge: > 0 })
                quote.Lines.Add(new FeeQuoteLine { FeeType = FeeLineType.PickupSurcharge, Amount = source.Surcharge, Basis = source.Name });
            if (dest is { Surcharge: > 0 })
                quote.Lines.Add(new FeeQuoteLine { FeeType = FeeLineType.DeliverySurcharge, Amount = dest.Surcharge, Basis = dest.Name });
        }

        // The COD fee is asked for on every quote and added only when positive; its basis is the
        // collected amount with no decimals.
        var codFee = _calculation.CalculateCodFee(request.CollectAmount);
        if (codFee > 0)
            quote.Lines.Add(new FeeQuoteLine { FeeType = FeeLineType.CodFee, Amount = codFee, Basis = $"{request.CollectAmount:0}" });

        quote.Result = Result.Success;
        return quote;
    }

    /// <summary>
    /// The route's rows of the customer's own list when it uses one and it has rows, else of the
    /// default customer (CustomerId 0 rows count as the default list too).
    /// </summary>
    private async Task<List<Price>> PriceRowsAsync(int customerId, int routeId)
    {
        // A customerId of 0 or less skips the lookup and goes straight to the default list.
        var customer = customerId > 0
            ? await _customers.Query().AsNoTracking().Where(c => c.Id == customerId)
                .Select(c => new { c.Id, c.UseCustomPriceList, c.IsDefaultCustomer }).FirstOrDefaultAsync()
            : null;
        // Own rows are used only when the customer is flagged for them and has at least one row on
        // this route; otherwise the default list is used even for a flagged customer.
        if (customer != null && (customer.UseCustomPriceList || customer.IsDefaultCustomer))
        {
            var own = await _prices.Query().AsNoTracking()
                .Where(p => p.RouteId == routeId && p.CustomerId == customer.Id).ToListAsync();
            if (own.Count > 0) return own;
        }

        // With no default customer this yields 0, and only rows with CustomerId 0 match.
        var defaultCustomerId = await _customers.Query().AsNoTracking()
            .Where(c => c.IsDefaultCustomer).OrderBy(c => c.Id).Select(c => c.Id).FirstOrDefaultAsync();
        return await _prices.Query().AsNoTracking()
            .Where(p => p.RouteId == routeId && (p.CustomerId == defaultCustomerId || p.CustomerId == 0))
            .ToListAsync();
    }

    /// <summary>
    /// Returns null when no row prices the weight, which QuoteAsync turns into a failed quote.
    /// </summary>
    private static decimal? PriceOf(List<Price> rows, decimal weight, int? goodsCategoryId,
        List<SelectedGoodsAttributeModel>? attributes, int defaultStepWeight)
    {
        // General rows (no goods category) are the candidates unless the category supplies rows of
        // its own.
        var scoped = rows.Where(p => p.GoodsCategoryId == null).ToList();
        if (goodsCategoryId is > 0)
        {
            // The chosen options are the union of every pick's OptionIds and OptionId.
            var options = (attributes ?? new List<SelectedGoodsAttributeModel>())
                .SelectMany(a => (a.OptionIds ?? new List<int>()).Concat(a.OptionId.HasValue ? new[] { a.OptionId.Value } : Array.Empty<int>()))
                .ToHashSet();
            var category = rows.Where(p => p.GoodsCategoryId == goodsCategoryId).ToList();
            var chosen = category.Where(p => p.OptionId.HasValue && options.Contains(p.OptionId.Value)).ToList();
            // Category rows for a chosen option win; failing those, category rows without an
            // option; failing both, the general rows stay.
            if (chosen.Count == 0) chosen = category.Where(p => p.OptionId == null).ToList();
            if (chosen.Count > 0) scoped = chosen;
        }
        if (scoped.Count == 0) return null;

        var fixedRows = scoped.Where(p => FixedTypes.Contains(p.PriceType)).ToList();
        // Both bounds are inclusive; when several fixed rows cover the weight, the narrowest range
        // wins, then the lowest Id.
        var covering = fixedRows.Where(p => p.MinWeight <= weight && weight <= p.MaxWeight)
            .OrderBy(p => p.MaxWeight - p.MinWeight).ThenBy(p => p.Id).FirstOrDefault();
        if (covering != null) return covering.Value;

        // A step row with MaxWeight 0 or less has no upper bound; among matches the lowest
        // MinWeight wins.
        var step = scoped.Where(p => StepTypes.Contains(p.PriceType) && p.MinWeight <= weight && (p.MaxWeight <= 0 || weight <= p.MaxWeight))
            .OrderBy(p => p.MinWeight).ThenBy(p => p.Id).FirstOrDefault();
        if (step == null) return null;

        // The base is the dearest fixed row (ties go to the larger MaxWeight), not necessarily one
        // near the weight; with no fixed rows the base fee is 0 and steps count from the step
        // row's MinWeight.
        var baseRow = fixedRows.OrderByDescending(p => p.Value).ThenByDescending(p => p.MaxWeight).FirstOrDefault();
        var baseFee = baseRow?.Value ?? 0;
        var baseMark = baseRow?.MaxWeight ?? step.MinWeight;
        var stepWeight = step.StepWeight > 0 ? step.StepWeight : defaultStepWeight;
        if (stepWeight <= 0) return null;
        // Fixed row 0–2000 at 30000 plus a step row of 10000 per 500: for weight 3200, (3200 −
        // 2000) / 500 = 2.4 rounds up to 3, giving 30000 + 3 × 10000 = 60000; a weight at or below
        // the mark adds no steps.
        var steps = weight > baseMark ? Math.Ceiling((weight - baseMark) / stepWeight) : 0;
        return baseFee + steps * step.Value;
    }

    /// <summary>
    /// Returns the same quote object, so Distance, RouteId and lines already set are kept alongside
    /// the failure.
    /// </summary>
    private static FeeQuote Fail(FeeQuote quote, Result result, string message)
    {
        quote.Result = result;
        quote.Message = message;
        return quote;
    }
}
