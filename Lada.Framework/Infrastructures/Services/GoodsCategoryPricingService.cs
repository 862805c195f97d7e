/*
 * Turns a customer's goods attribute picks into order snapshots and pricing facts for one
 * category. It loads the active configuration with its live attributes and options, notes whether
 * the category is priced as fixed or through route price rows, then matches each pick to its
 * attribute by type. Each match becomes a snapshot that copies the name, label and price. The
 * summed snapshot prices give AttributeFee, and the weights of the chosen options give
 * ResolvedWeight.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Prices goods from the active configuration of their category (GoodsCategoryConfig): a fixed
/// price mode, a route price list (price cells of the category), or weight pricing; the chosen
/// options become order snapshots with their label and price copied.
/// </summary>
public class GoodsCategoryPricingService : IGoodsCategoryPricingService
{
    private readonly IRepository<GoodsCategoryConfig> _configRepository;
    private readonly IRepository<Price> _priceRepository;

    public GoodsCategoryPricingService(IRepository<GoodsCategoryConfig> configRepository, IRepository<Price> priceRepository)
    {
        _configRepository = configRepository;
        _priceRepository = priceRepository;
    }

    public async Task<GoodsCategoryPricingResult> ResolveAsync(int? goodsCategoryId, List<SelectedGoodsAttributeModel>? selected)
    {
        var result = new GoodsCategoryPricingResult { GoodsCategoryId = goodsCategoryId };
        // No category, or an id of 0 or less, gives an empty result with no snapshots and zero
        // fees.
        if (goodsCategoryId is not > 0)
        {
            return result;
        }

        // Only attributes and options not marked deleted are loaded, so picks pointing at deleted
        // ones are ignored.
        var config = await _configRepository.Query()
            .Include(x => x.Attributes.Where(a => !a.IsDeleted))
            .ThenInclude(a => a.Options.Where(o => !o.IsDeleted))
            .FirstOrDefaultAsync(x => x.CategoryId == goodsCategoryId.Value && x.IsActive);
        if (config == null)
        {
            // A category without an active configuration also returns the empty result, with
            // IsFixedPrice and IsRoutePriceList both false.
            return result;
        }

        result.IsFixedPrice = config.PricingMode == GoodsPricingMode.Fixed;
        // A route price list means at least one price row for this category on any route or
        // customer; it is never set for fixed-price categories.
        result.IsRoutePriceList = !result.IsFixedPrice
            && await _priceRepository.Query().AnyAsync(p => p.GoodsCategoryId == goodsCategoryId.Value);

        var attributes = config.Attributes.ToDictionary(a => a.Id);
        var chosenOptions = new List<(GoodsCategoryAttribute Attribute, GoodsAttributeOption Option)>();

        // An attribute sent twice counts once (the first entry); attributes of other categories
        // are ignored.
        foreach (var pick in (selected ?? new List<SelectedGoodsAttributeModel>())
                     .GroupBy(s => s.AttributeId).Select(g => g.First()))
        {
            if (!attributes.TryGetValue(pick.AttributeId, out var attribute))
            {
                continue;
            }

            switch (attribute.AttributeType)
            {
                case GoodsAttributeType.OptionSingle:
                {
                    // OptionId takes precedence over the list; an option id that does not belong
                    // to this attribute adds nothing.
                    var optionId = pick.OptionId ?? pick.OptionIds?.FirstOrDefault();
                    var option = attribute.Options.FirstOrDefault(o => o.Id == optionId);
                    if (option != null)
                    {
                        result.Snapshots.Add(Snapshot(attribute, option, pick));
                        chosenOptions.Add((attribute, option));
                    }
                    break;
                }
                case GoodsAttributeType.OptionMultiple:
                {
                    // Options follow the attribute's DisplayOrder, not the order picked, and an id
                    // listed twice still yields one snapshot because the loop runs over the
                    // options.
                    var ids = (pick.OptionIds ?? new List<int>()).ToList();
                    if (pick.OptionId.HasValue)
                    {
                        ids.Add(pick.OptionId.Value);
                    }
                    foreach (var option in attribute.Options.Where(o => ids.Contains(o.Id)).OrderBy(o => o.DisplayOrder))
                    {
                        result.Snapshots.Add(Snapshot(attribute, option, pick));
                        chosenOptions.Add((attribute, option));
                    }
                    break;
                }
                case GoodsAttributeType.Range:
                {
                    // The value falls in the option whose bounds hold it (an open bound holds all).
                    var value = pick.ValueNumber;
                    // Bounds are inclusive on both ends and checked in DisplayOrder, so with
                    // options up to 10 and 10–20, a value of 10 lands in the first.
                    var option = value.HasValue
                        ? attribute.Options
                            .OrderBy(o => o.DisplayOrder)
                            .FirstOrDefault(o => (o.MinValue == null || value >= o.MinValue) && (o.MaxValue == null || value <= o.MaxValue))
                        : null;
                    if (option != null)
                    {
                        result.Snapshots.Add(Snapshot(attribute, option, pick));
                        chosenOptions.Add((attribute, option));
                    }
                    else if (value.HasValue)
                    {
                        // A value outside every option is still recorded, with no option and price
                        // 0.
                        result.Snapshots.Add(Snapshot(attribute, null, pick));
                    }
                    break;
                }
                default:
                {
                    // Text and number attributes are recorded only when they carry a value; they
                    // never add a price.
                    if (!string.IsNullOrWhiteSpace(pick.ValueText) || pick.ValueNumber.HasValue)
                    {
                        result.Snapshots.Add(Snapshot(attribute, null, pick));
                    }
                    break;
                }
            }
        }

        // Snapshots without an option add 0.
        result.AttributeFee = result.Snapshots.Sum(s => s.Price);

        // The agreed weight is the one of the option chosen on the price axis; without one, the
        // heaviest chosen option.
        var axisWeight = chosenOptions
            .Where(c => c.Attribute.IsPriceAxis && c.Option.Weight > 0)
            .Select(c => c.Option.Weight!.Value)
            .FirstOrDefault();
        // With no axis weight, picks weighing 2 and 5 give 5; with no weighted options the result
        // is 0.
        result.ResolvedWeight = axisWeight > 0
            ? axisWeight
            : chosenOptions.Select(c => c.Option.Weight ?? 0m).DefaultIfEmpty(0m).Max();

        return result;
    }

    /// <summary>
    /// Label and price are copied onto the order, so later edits to the option do not change it.
    /// </summary>
    private static OrderGoodsAttribute Snapshot(GoodsCategoryAttribute attribute, GoodsAttributeOption? option, SelectedGoodsAttributeModel pick)
    {
        return new OrderGoodsAttribute
        {
            AttributeId = attribute.Id,
            AttributeName = attribute.Name ?? string.Empty,
            AttributeType = attribute.AttributeType,
            OptionId = option?.Id,
            OptionLabel = option?.Label,
            Price = option?.Price ?? 0m,
            ValueText = pick.ValueText,
            ValueNumber = pick.ValueNumber,
            DisplayOrder = attribute.DisplayOrder,
        };
    }
}
