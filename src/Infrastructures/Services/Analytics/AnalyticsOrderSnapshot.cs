/*
 * Loads each shipment fact as an order snapshot of source agency, destination agency and charge
 * weight, keyed by order id for lookup.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Bản chụp tuyến + trọng lượng tính cước theo đơn.</summary>
public sealed record AnalyticsOrderSnapshot(
    int OrderId,
    int SourceAgencyId,
    int DestAgencyId,
    decimal ChargeWeightKg)
{
    /// <summary>
    /// Returns an empty dictionary when the fact table has no rows.
    /// </summary>
    public static async Task<Dictionary<int, AnalyticsOrderSnapshot>> ReadAllAsync(
        LadaDbContext context,
        CancellationToken cancellationToken)
    {
        // ToDictionaryAsync throws on a duplicate OrderId, so each order may appear in only one
        // fact row.
        return await context.AnalyticsShipmentFacts
            .AsNoTracking()
            .Select(f => new AnalyticsOrderSnapshot(
                f.OrderId,
                f.SourceAgencyId,
                f.DestAgencyId,
                f.ChargeWeightKg))
            .ToDictionaryAsync(o => o.OrderId, cancellationToken);
    }
}
