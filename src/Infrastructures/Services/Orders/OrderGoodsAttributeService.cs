/*
 * Stores and reads the equipment chosen for an order as snapshot rows. The save methods pass the
 * caller's selection to the pricing service, take back the snapshot entities it builds, stamp them
 * with the order (and, per section, the package) id and the acting user, then insert them through
 * the repository, optionally after deleting the order's earlier rows. The read methods load
 * non-deleted rows ordered by DisplayOrder then Id, map them to items, and group them by order or
 * by package. BuildSelected turns grouped rows back into selection models for filling in a form.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Settings;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Один раздел пакета (АУДИО / СВЕТ / СЦЕНА) с подобранным оборудованием.
    /// </summary>
    public class OrderPackageGoodsModel
    {
        /// <summary>int. Id снэпшота строк PTOrderPackages_V2.</summary>
        public int OrderPackageId { get; set; }

        /// <summary>Фактическая категория раздела. NULL — раздел без онлайн-подбора.</summary>
        public int? GoodsCategoryId { get; set; }

        /// <summary>Выбранное оборудование раздела.</summary>
        public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }
    }

    /// <summary>
    /// Holds no state of its own beyond the injected repository and pricing service, so every call
    /// works only on the arguments and the database.
    /// </summary>
    public class OrderGoodsAttributeService : IOrderGoodsAttributeService
    {
        private readonly IRepository<OrderGoodsAttribute> _repository;
        private readonly IGoodsCategoryPricingService _pricingService;

        public OrderGoodsAttributeService(IRepository<OrderGoodsAttribute> repository, IGoodsCategoryPricingService pricingService)
        {
            _repository = repository;
            _pricingService = pricingService;
        }

        /// <summary>
        /// async Task. Сохраняет оборудование заказа в PTOrderGoodsAttributes_V2 (снэпшоты — имя/цена ПЕРЕПИСЫВАЮТСЯ).
        /// При <paramref name="removeExisting"/> — удаляет прежние строки заказа.
        /// </summary>
        public async Task<GoodsCategoryPricingResult> SaveForOrderAsync(
            int orderId,
            int? categoryId,
            List<SelectedGoodsAttributeModel>? selected,
            int updatedBy,
            string updatedByUserName,
            bool removeExisting = false)
        {
            // Pricing is resolved before the order id is checked, so a call with orderId 0 still
            // returns the priced result but reads, deletes and inserts nothing.
            GoodsCategoryPricingResult pricing = await _pricingService.ResolveAsync(categoryId, selected);

            if (orderId <= 0)
            {
                return pricing;
            }

            // Removal runs before the empty-snapshot check, so removeExisting with an empty or
            // unpriced selection clears the order's rows and inserts none.
            if (removeExisting)
            {
                List<OrderGoodsAttribute> existing = await _repository.QueryAll()
                    .Where(x => x.OrderId == orderId)
                    .ToListAsync();

                if (existing.Count > 0)
                {
                    await _repository.RemoveAsync(existing);
                }
            }

            if (pricing.Snapshots.Count == 0)
            {
                return pricing;
            }

            foreach (OrderGoodsAttribute snapshot in pricing.Snapshots)
            {
                // Resetting Id makes each snapshot insert as a new row, whatever Id the pricing
                // result carried.
                snapshot.Id = 0;
                snapshot.OrderId = orderId;
                // Every row is stamped with the same updatedBy and updatedByUserName through
                // UpdateCommonInt.
                snapshot.UpdateCommonInt(updatedBy, updatedByUserName);
            }

            // All snapshots go in one InsertAsync call, and the same list is returned inside
            // pricing, now carrying the order id.
            await _repository.InsertAsync(pricing.Snapshots);

            return pricing;
        }

        /// <summary>
        /// async Task. Сохраняет оборудование заказа по РАЗДЕЛАМ пакета: у каждой OrderGoodsAttribute проставляется
        /// OrderPackageId соответствующего PTOrderPackages_V2.
        /// </summary>
        public async Task SaveForPackagesAsync(
            int orderId,
            List<OrderPackageGoodsModel>? packages,
            int updatedBy,
            string updatedByUserName,
            bool removeExisting = false)
        {
            // Unlike SaveForOrderAsync, this returns before any pricing, so an invalid order id
            // does no work at all.
            if (orderId <= 0)
            {
                return;
            }

            // Deletes every row of the order, not only those of the packages passed in, so callers
            // replacing one section must pass all sections.
            if (removeExisting)
            {
                List<OrderGoodsAttribute> existing = await _repository.QueryAll()
                    .Where(x => x.OrderId == orderId)
                    .ToListAsync();

                if (existing.Count > 0)
                {
                    await _repository.RemoveAsync(existing);
                }
            }

            if (packages == null || packages.Count == 0)
            {
                return;
            }

            List<OrderGoodsAttribute> snapshots = new List<OrderGoodsAttribute>();

            foreach (OrderPackageGoodsModel package in packages)
            {
                // A section without a positive package id is skipped whole: its equipment is
                // neither priced nor saved.
                if (package.OrderPackageId <= 0)
                {
                    continue;
                }

                // Pricing runs once per section with that section's own category; for three
                // sections (audio, light, stage) that means three ResolveAsync calls but one
                // insert at the end.
                GoodsCategoryPricingResult pricing = await _pricingService.ResolveAsync(package.GoodsCategoryId, package.GoodsAttributes);
                if (pricing.Snapshots.Count == 0)
                {
                    continue;
                }

                foreach (OrderGoodsAttribute snapshot in pricing.Snapshots)
                {
                    snapshot.Id = 0;
                    snapshot.OrderId = orderId;
                    // This tag is what GetSelectedByPackageAsync later groups by to rebuild each
                    // section's form.
                    snapshot.OrderPackageId = package.OrderPackageId;
                    snapshot.UpdateCommonInt(updatedBy, updatedByUserName);
                    snapshots.Add(snapshot);
                }
            }

            // Nothing is inserted when every section was skipped or priced to no snapshots.
            if (snapshots.Count == 0)
            {
                return;
            }

            await _repository.InsertAsync(snapshots);
        }

        /// <summary>
        /// async Task&lt;List&lt;OrderGoodsAttributeItem&gt;&gt;. Список срезов выбранного оборудования заказа
        /// (строки PTOrderGoodsAttributes_V2 — снэпшоты имя/цена). Читает из БД по orderId.
        /// </summary>
        public async Task<List<OrderGoodsAttributeItem>> GetByOrderIdAsync(int orderId)
        {
            if (orderId <= 0)
            {
                return new List<OrderGoodsAttributeItem>();
            }

            // Sorting by DisplayOrder and then Id gives a fixed order even when several rows share
            // a DisplayOrder.
            List<OrderGoodsAttribute> source = await _repository.Query()
                .Where(x => x.OrderId == orderId && !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Id)
                .ToListAsync();

            return source.Select(ToItem).ToList();
        }

        /// <summary>
        /// async Task&lt;Dictionary&lt;int, List&lt;OrderGoodsAttributeItem&gt;&gt;&gt;. Срезы оборудования нескольких заказов,
        /// сгруппированные по orderId — одна выборка вместо N. Для списка заказов.
        /// </summary>
        public async Task<Dictionary<int, List<OrderGoodsAttributeItem>>> GetByOrderIdsAsync(List<int> orderIds)
        {
            Dictionary<int, List<OrderGoodsAttributeItem>> result = new Dictionary<int, List<OrderGoodsAttributeItem>>();

            if (orderIds == null || orderIds.Count == 0)
            {
                return result;
            }

            // One query with Contains covers all orders; an order with no rows gets no key in the
            // result, so callers must handle a missing key.
            List<OrderGoodsAttribute> source = await _repository.Query()
                .Where(x => orderIds.Contains(x.OrderId) && !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Id)
                .ToListAsync();

            // GroupBy keeps the source order inside each group, so each order's list stays sorted
            // by DisplayOrder then Id.
            foreach (IGrouping<int, OrderGoodsAttribute> grouping in source.GroupBy(x => x.OrderId))
            {
                result[grouping.Key] = grouping.Select(ToItem).ToList();
            }

            return result;
        }

        /// <summary>
        /// async Task&lt;Dictionary&lt;int, List&lt;SelectedGoodsAttributeModel&gt;&gt;&gt;. Разделы пакета заказа:
        /// строки PTOrderPackages_V2.Id → выбранные атрибуты (multi → OptionIds, для предзаполнения формы пакета).
        /// </summary>
        public async Task<Dictionary<int, List<SelectedGoodsAttributeModel>>> GetSelectedByPackageAsync(int orderId)
        {
            Dictionary<int, List<SelectedGoodsAttributeModel>> result = new Dictionary<int, List<SelectedGoodsAttributeModel>>();

            // Reuses the single-order read, so orderId 0 or below and deleted rows yield an empty
            // dictionary.
            List<OrderGoodsAttributeItem> items = await GetByOrderIdAsync(orderId);
            if (items.Count == 0)
            {
                return result;
            }

            // Rows with no package id or a non-positive one belong to no section and are left out.
            foreach (IGrouping<int, OrderGoodsAttributeItem> package in items.Where(x => x.OrderPackageId.HasValue && x.OrderPackageId.Value > 0)
                         .GroupBy(x => x.OrderPackageId!.Value))
            {
                result[package.Key] = BuildSelected(package);
            }

            return result;
        }

        /// <summary>
        /// Приводит срезы одного пакета к выбранным атрибутам. multi-атрибут: несколько строк (по одной на опцию)
        /// агрегируются в OptionIds — всё выбранное попадает в форму, не только первый выбор. Источник — PTOrderGoodsAttributes_V2.
        /// </summary>
        public static List<SelectedGoodsAttributeModel> BuildSelected(IEnumerable<OrderGoodsAttributeItem> snapshots)
        {
            // Example: rows (attr 5, opt 10), (attr 5, opt 11), (attr 7, opt 3) give attr 5 with
            // OptionIds [10, 11] and OptionId null, and attr 7 with OptionId 3 and OptionIds null;
            // an attribute whose rows have no options gets both null.
            return snapshots.GroupBy(s => s.AttributeId)
                .Select(g =>
                {
                    // Distinct folds repeated options, so two rows with option 10 yield a single
                    // OptionId of 10 rather than a list.
                    List<int> optionIds = g.Where(x => x.OptionId.HasValue).Select(x => x.OptionId!.Value).Distinct().ToList();
                    // Only the first row of each attribute supplies ValueText and ValueNumber;
                    // values on its other rows are ignored.
                    OrderGoodsAttributeItem sample = g.First();

                    return new SelectedGoodsAttributeModel
                    {
                        AttributeId = g.Key,
                        OptionId = optionIds.Count == 1 ? optionIds[0] : null,
                        OptionIds = optionIds.Count > 1 ? optionIds : null,
                        ValueText = sample.ValueText,
                        ValueNumber = sample.ValueNumber
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Copies the stored snapshot fields one to one; the order id and deletion flag are not
        /// carried into the item.
        /// </summary>
        private static OrderGoodsAttributeItem ToItem(OrderGoodsAttribute entity)
        {
            return new OrderGoodsAttributeItem
            {
                Id = entity.Id,
                OrderPackageId = entity.OrderPackageId,
                AttributeId = entity.AttributeId,
                OptionId = entity.OptionId,
                AttributeName = entity.AttributeName,
                AttributeType = entity.AttributeType,
                OptionLabel = entity.OptionLabel,
                Price = entity.Price,
                ValueText = entity.ValueText,
                ValueNumber = entity.ValueNumber,
                DisplayOrder = entity.DisplayOrder
            };
        }
    }
}
