using System.Linq.Expressions;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance.Quotations;

/// <summary>
/// The listed price list: the default customer's general rows (no goods category) of one price type.
/// </summary>
public static class DefaultPriceListScope
{
    public static Expression<Func<Price, bool>> DefaultPriceListOf(int defaultCustomerId, PriceType priceType)
        => PriceListScope.Of(defaultCustomerId, null, priceType);
}
