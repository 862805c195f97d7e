/*
 * Lists every non-deleted refill of one truck, oldest CreatedTime first, with truck, driver and
 * fuel card loaded. Each item gets a quota unit price clamped between config bounds and a fuel
 * income equal to its liter difference times that price.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService
{
    public async Task<List<FuelRefillItem>> GetByTruckIdWithDetailsAsync(int truckId)
    {
        var refills = await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Where(x => x.TruckId == truckId && !x.IsDeleted)
            .OrderBy(x => x.CreatedTime)
            .ToListAsync();

        // Bounds are read once before mapping, so every item in the list is clamped against the
        // same min and max.
        var minResponse = await _appConfigService.GetConfigValueAsync(AppConfigKeys.FuelRefillMinQuotaUnitPrice);
        var maxResponse = await _appConfigService.GetConfigValueAsync(AppConfigKeys.FuelRefillMaxQuotaUnitPrice);

        decimal minPrice;
        decimal maxPrice;

        decimal.TryParse(minResponse, out minPrice);
        decimal.TryParse(maxResponse, out maxPrice);

        // A value that is missing, unparseable or not positive parses to 0 or less and falls back
        // to 16000 or 18000.
        if (minPrice <= 0) minPrice = 16000m;
        if (maxPrice <= 0) maxPrice = 18000m;

        // Mapping runs in memory after ToListAsync, and a truck with no refills yields an empty
        // list.
        var result = refills.Select(x => {
            var item = x.ToItem();
            item.ClampedQuotaUnitPrice = Math.Clamp(item.UnitPrice, minPrice, maxPrice);
            item.FuelIncomeAmount = item.DifferenceLiters * item.ClampedQuotaUnitPrice;
            return item;
        }).ToList();

        return result;
    }
}
