using System.Linq.Expressions;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance.Quotations;

/// <summary>
/// One price list is the rows of a customer, a goods category (null for the general list) and a
/// price type; reads, saves and copies all select that same set.
/// </summary>
public static class PriceListScope
{
    public static Expression<Func<Price, bool>> Of(int customerId, int? goodsCategoryId, PriceType priceType)
    {
        return p => p.CustomerId == customerId
                    && p.GoodsCategoryId == goodsCategoryId
                    && p.PriceType == priceType;
    }

    /// <summary>
    /// Rows of the scope the client no longer sends: saved rows (Id &gt; 0) whose Id is not kept.
    /// </summary>
    public static List<Price> SelectRowsToDelete(IEnumerable<Price> scopeRows, IEnumerable<int> keptIds)
    {
        var kept = keptIds.ToHashSet();
        return scopeRows.Where(p => p.Id > 0 && !p.IsDeleted && !kept.Contains(p.Id)).ToList();
    }
}
