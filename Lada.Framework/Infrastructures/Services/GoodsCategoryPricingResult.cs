using Lada.Framework.Data.Domains.Orders;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// How a goods category and its chosen attributes price an order: a fixed price (no route fee),
/// a route price list of the category, or the weight-based general list; the attribute fee; the
/// agreed weight of the goods; and the chosen attributes as order snapshots (names, options and
/// prices copied, ids not yet set).
/// </summary>
public class GoodsCategoryPricingResult
{
    public int? GoodsCategoryId { get; set; }
    public bool IsFixedPrice { get; set; }
    public bool IsRoutePriceList { get; set; }
    /// <summary>
    /// Agreed weight of the goods, as the chosen option holds it (kilograms, the unit order entry
    /// takes before converting to grams); 0 when no chosen option has one.
    /// </summary>
    public decimal ResolvedWeight { get; set; }
    /// <summary>Sum of the snapshots' prices.</summary>
    public decimal AttributeFee { get; set; }
    public List<OrderGoodsAttribute> Snapshots { get; set; } = new();
}
