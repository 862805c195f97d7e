/*
 * Loads one non-deleted fuel refill with its truck, driver and fuel card, and attaches its
 * non-deleted media in DisplayOrder. It then clamps the refill's unit price between quota bounds
 * read from app config and derives the fuel income from that clamped price.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService
{
    public async Task<FuelRefillItem?> GetByIdWithDetailsAsync(int id)
    {
        var fuelRefill = await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        // Returns before any media or config lookup when the id is missing or soft-deleted.
        if (fuelRefill == null)
            return null;

        var mediaItems = await _fuelRefillMediaRepository.Query()
            .Include(x => x.Media)
            .Where(x => x.FuelRefillId == id && !x.IsDeleted)
            .OrderBy(x => x.DisplayOrder)
            .Select(x => new Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks.TruckActivityMediaItem
            {
                Id = x.Id,
                TruckActivityId = 0,
                MediaId = x.MediaId,
                MediaUrl = _unifiedMediaService.GetUrlBySystemPathAsync(x.Media.SystemPath).Result,
                AltText = x.Media.AltText,
                Caption = x.Media.Caption,
                MediaType = x.MediaType,
                DisplayOrder = x.DisplayOrder
            })
            .ToListAsync();

        var result = fuelRefill.ToItem();
        result.MediaItems = mediaItems;

        var minResponse = await _appConfigService.GetConfigValueAsync("FuelRefill.MinQuotaUnitPrice");
        var maxResponse = await _appConfigService.GetConfigValueAsync("FuelRefill.MaxQuotaUnitPrice");

        decimal minPrice;
        decimal maxPrice;

        // TryParse sets the out value to 0 when parsing fails, including a null response, so the
        // fallbacks below also cover missing config.
        decimal.TryParse(minResponse, out minPrice);
        decimal.TryParse(maxResponse, out maxPrice);

        if (minPrice <= 0) minPrice = 16000m;
        if (maxPrice <= 0) maxPrice = 18000m;

        // Example: UnitPrice 19500 with default bounds clamps to 18000, and DifferenceLiters 10
        // gives FuelIncomeAmount 180000. Math.Clamp throws when the resolved min exceeds max.
        result.ClampedQuotaUnitPrice = Math.Clamp(result.UnitPrice, minPrice, maxPrice);
        result.FuelIncomeAmount = result.DifferenceLiters * result.ClampedQuotaUnitPrice;

        return result;
    }
}
