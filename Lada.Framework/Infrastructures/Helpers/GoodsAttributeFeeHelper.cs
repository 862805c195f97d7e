using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// The fee that the attributes chosen for goods add: the price of each chosen option (one for a
/// single choice, each for a multiple choice, the band holding the value for a range; both ends of
/// a band count, a missing end is open). Typed-in attributes add nothing.
/// </summary>
public static class GoodsAttributeFeeHelper
{
    public static decimal Calculate(IEnumerable<GoodsCategoryAttribute> attributes, IEnumerable<SelectedGoodsAttributeModel> selected)
    {
        if (attributes == null || selected == null) return 0m;

        var byId = attributes.Where(a => a != null && !a.IsDeleted)
            .GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        var total = 0m;

        foreach (var choice in selected.Where(s => s != null))
        {
            if (!byId.TryGetValue(choice.AttributeId, out var attribute)) continue;
            var options = (attribute.Options ?? []).Where(o => !o.IsDeleted).ToList();

            switch (attribute.AttributeType)
            {
                case GoodsAttributeType.OptionSingle:
                    var optionId = choice.OptionId ?? choice.OptionIds?.FirstOrDefault();
                    total += options.FirstOrDefault(o => o.Id == optionId)?.Price ?? 0m;
                    break;
                case GoodsAttributeType.OptionMultiple:
                    // Same reading of a choice as the order pricing (GoodsCategoryPricingService).
                    var ids = (choice.OptionIds ?? []).ToHashSet();
                    if (choice.OptionId.HasValue) ids.Add(choice.OptionId.Value);
                    total += options.Where(o => ids.Contains(o.Id)).Sum(o => o.Price ?? 0m);
                    break;
                case GoodsAttributeType.Range:
                    if (choice.ValueNumber is not decimal value) break;
                    total += options
                        .Where(o => (!o.MinValue.HasValue || o.MinValue.Value <= value) && (!o.MaxValue.HasValue || value <= o.MaxValue.Value))
                        .OrderBy(o => o.DisplayOrder).ThenBy(o => o.Id)
                        .FirstOrDefault()?.Price ?? 0m;
                    break;
            }
        }

        return total;
    }
}
