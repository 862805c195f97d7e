using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Prices a goods category with the attributes chosen for it.
/// </summary>
public interface IGoodsCategoryPricingService
{
    /// <summary>
    /// No category (or one without a configuration) gives a weight-priced result with no
    /// snapshots.
    /// </summary>
    Task<GoodsCategoryPricingResult> ResolveAsync(int? goodsCategoryId, List<SelectedGoodsAttributeModel>? selected);
}
