/*
 * Returns one page of fuel refill records that are not deleted, for a smart table, together with
 * computed income figures and resolved media links. Search builds a single query that includes
 * each refill's truck, driver, fuel card and media, then narrows it with optional filters read
 * from the table's predicate object and applies a sort. The query result is turned into items, and
 * then three steps run in order on those items: unit prices are clamped between configured limits,
 * income is worked out from the clamped price, and stored media paths are swapped for URLs.
 */
using AutoMapper.QueryableExtensions;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Infrastructures.Helpers;
using System;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService : IFuelRefillService
{
    public async Task<SmartTableResult<FuelRefillItem>> Search(SmartTableParam param)
    {
        // A null param is treated as having no filters and no sort, which lets every later access
        // to param.Search and param.Sort go ahead.
        param ??= new SmartTableParam();

        var q = _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .Where(x => !x.IsDeleted);

        if (param.Search?.PredicateObject != null)
        {
            // Members of the predicate are bound at runtime, so each field is checked for null
            // before it is converted to a typed local.
            dynamic predicate = param.Search.PredicateObject;

            if (predicate.TruckId != null)
            {
                int truckId = predicate.TruckId;
                // A truck id of zero or less means no truck filter is applied.
                if (truckId > 0)
                {
                    q = q.Where(x => x.TruckId == truckId);
                }
            }

            if (predicate.Keyword != null)
            {
                // The keyword is trimmed and lowercased, so "  AB12 " becomes "ab12" and matches
                // any record whose plate, driver user name or station name contains it; a keyword
                // of only spaces adds no filter.
                string keyword = predicate.Keyword?.ToString()?.Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    q = q.Where(x => x.Truck.LicensePlate.ToLower().Contains(keyword) ||
                                     x.Driver.UserName.ToLower().Contains(keyword) ||
                                     x.StationName.ToLower().Contains(keyword));
                }
            }

            if (predicate.DriverId != null)
            {
                int driverId = predicate.DriverId;
                if (driverId > 0)
                {
                    q = q.Where(x => x.DriverId == driverId);
                }
            }

            if (predicate.PaymentMethod != null)
            {
                int paymentMethod = predicate.PaymentMethod;
                // The enum is compared by its integer value, and this filter has no lower bound,
                // so 0 is applied as a real value.
                q = q.Where(x => (int)x.PaymentMethod == paymentMethod);
            }

            if (predicate.Status != null)
            {
                int status = predicate.Status;
                q = q.Where(x => (int)x.Status == status);
            }

            // Both bounds are required; if only one is given, no date filter is applied.
            if (predicate.RefillStart != null && predicate.RefillEnd != null)
            {
                DateTimeOffset start = predicate.RefillStart;
                DateTimeOffset end = predicate.RefillEnd;

                // Normalize to local day boundaries.
                DateTimeOffset startParam = DateTimeHelper.StartOfDay(start.ToLocalTime());
                // A range from one date to the same date keeps the whole local day, from its start
                // to its end, inclusive at both ends.
                DateTimeOffset endParam = DateTimeHelper.EndOfDay(end.ToLocalTime());

                // Filter across refill date range
                q = q.Where(x => x.RefillTime >= startParam && x.RefillTime <= endParam);
            }
        }

        if (!string.IsNullOrWhiteSpace(param.Sort?.Predicate))
        {
            // Sort keys are matched without regard to case; any other key falls back to newest
            // first.
            q = param.Sort.Predicate.ToLower() switch
            {
                "refilltime" => param.Sort.Reverse == false ? q.OrderBy(x => x.RefillTime) : q.OrderByDescending(x => x.RefillTime),
                "differenceliters" => param.Sort.Reverse == false ? q.OrderBy(x => x.DifferenceLiters) : q.OrderByDescending(x => x.DifferenceLiters),
                _ => q.OrderByDescending(x => x.RefillTime)
            };
        }
        else
        {
            // Order by RefillTime descending by default to list newest records first
            param.Sort = new Sort { Predicate = "RefillTime", Reverse = true };
        }

        // Map to FuelRefillItem
        var result = await q.ToSmartTableResultAsync<FuelRefill, FuelRefillItem>(param, x => x.ToItem());

        // 1. Load quota unit price limits from configuration, with defaults
        if (result.Items != null && result.Items.Any())
        {
            string minPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MinQuotaUnitPrice");
            string maxPriceStr = await _appConfigService.GetConfigValueAsync("FuelRefill.MaxQuotaUnitPrice");

            // A failed parse leaves the value at 0, and the check below then replaces it with the
            // default.
            decimal.TryParse(minPriceStr, out var minQuotaPrice);
            decimal.TryParse(maxPriceStr, out var maxQuotaPrice);

            if (minQuotaPrice <= 0) minQuotaPrice = 16000m;
            // Each unit price is clamped into [min, max], so with the defaults a price of 15000
            // becomes 16000, and 10 difference liters earn 160000; Math.Clamp throws if the
            // configured min is greater than max.
            if (maxQuotaPrice <= 0) maxQuotaPrice = 18000m;

            // 2. Compute the clamped quota unit price and income for each record
            foreach (var item in result.Items)
            {
                // Clamp the unit price into [min, max]
                item.ClampedQuotaUnitPrice = Math.Clamp(item.UnitPrice, minQuotaPrice, maxQuotaPrice);

                // Income uses the clamped price
                item.FuelIncomeAmount = item.DifferenceLiters * item.ClampedQuotaUnitPrice;
            }
        }

        // 3. Resolve media URLs for each refill record
        if (result.Items != null)
        {
            foreach (var item in result.Items)
            {
                if (item.MediaItems != null)
                {
                    foreach (var mediaItem in item.MediaItems)
                    {
                        if (!string.IsNullOrEmpty(mediaItem.MediaUrl))
                        {
                            // Each media item whose path is not empty is resolved with its own
                            // awaited call, one after another.
                            mediaItem.MediaUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(mediaItem.MediaUrl);
                        }
                    }
                }
            }
        }

        // The returned items carry the clamped prices, the income and the resolved URLs set above.
        return result;
    }
}
