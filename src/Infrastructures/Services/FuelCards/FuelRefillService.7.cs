using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService : IFuelRefillService
{
    /// <summary>
    /// Lists a driver's refills that are not soft-deleted, newest RefillTime first; an unknown
    /// driver gives an empty list, never null.
    /// </summary>
    public async Task<List<FuelRefillItem>> GetByDriverAsync(int driverId)
    {
        // The Select projection makes EF Core build the columns from the query itself, so the
        // Include calls here, including the photo links, do not shape this result and no photos
        // are returned.
        return await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .Where(x => x.DriverId == driverId && !x.IsDeleted)
            .OrderByDescending(x => x.RefillTime)
            .Select(x => new FuelRefillItem
            {
                Id              = x.Id,
                TruckActivityId = 0,
                TruckId         = x.TruckId,
                TruckLicensePlate = x.Truck.LicensePlate,
                DriverId        = x.DriverId,
                DriverName      = x.Driver.UserName,
                FuelCardId      = x.FuelCardId,
                FuelCardNumber  = x.FuelCard != null ? x.FuelCard.CardNumber : null,
                PreviousOdo     = x.PreviousOdo,
                CurrentOdo      = x.CurrentOdo,
                DistanceKm      = x.DistanceKm,
                Amount          = x.Amount,
                UnitPrice       = x.UnitPrice,
                ActualLiters    = x.ActualLiters,
                FuelQuotaPer100Km = x.FuelQuotaPer100Km,
                QuotaLiters     = x.QuotaLiters,
                DifferenceLiters = x.DifferenceLiters,
                PaymentMethod   = x.PaymentMethod,
                StationName     = x.StationName,
                RefillTime      = x.RefillTime,
                Notes           = x.Notes
            })
            .ToListAsync();
    }

    public async Task<FuelRefillItem?> GetByIdAsync(int id)
    {
        var fuelRefill = await _fuelRefillRepository.Query()
            .Include(x => x.Truck)
            .Include(x => x.Driver)
            .Include(x => x.FuelCard)
            .Include(x => x.FuelRefillMedias).ThenInclude(m => m.Media)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        // A missing id and a soft-deleted refill both come back as null, so callers cannot tell
        // the two apart.
        if (fuelRefill == null) return null;

        // TruckActivityId is always 0 here, since a refill record carries no activity of its own.
        var item = new FuelRefillItem
        {
            Id              = fuelRefill.Id,
            TruckActivityId = 0,
            TruckId         = fuelRefill.TruckId,
            TruckLicensePlate = fuelRefill.Truck.LicensePlate,
            DriverId        = fuelRefill.DriverId,
            DriverName      = fuelRefill.Driver.UserName!,
            FuelCardId      = fuelRefill.FuelCardId,
            FuelCardNumber  = fuelRefill.FuelCard?.CardNumber,
            PreviousOdo     = fuelRefill.PreviousOdo,
            CurrentOdo      = fuelRefill.CurrentOdo,
            DistanceKm      = fuelRefill.DistanceKm,
            Amount          = fuelRefill.Amount,
            UnitPrice       = fuelRefill.UnitPrice,
            ActualLiters    = fuelRefill.ActualLiters,
            FuelQuotaPer100Km = fuelRefill.FuelQuotaPer100Km,
            QuotaLiters     = fuelRefill.QuotaLiters,
            DifferenceLiters = fuelRefill.DifferenceLiters,
            PaymentMethod   = fuelRefill.PaymentMethod,
            StationName     = fuelRefill.StationName,
            RefillTime      = fuelRefill.RefillTime,
            Notes           = fuelRefill.Notes
        };

        // Build base URL for media items
        var baseUrl = GetBaseUrl();

        // Photos come from the included join rows, filtered in memory: a link marked deleted is
        // hidden even though its media row was loaded, and the rest are listed oldest first by
        // link creation time.
        var photoItems = fuelRefill.FuelRefillMedias
            .Where(fm => !fm.IsDeleted)
            .OrderBy(fm => fm.CreatedTime)
            .Select(fm => new TruckActivityMediaItem
            {
                Id          = fm.Media.Id,
                Name        = fm.Media.Name,
                Size        = fm.Media.Size,
                ContentType = fm.Media.ContentType,
                Notes       = fm.Media.Notes,
                Url         = $"{baseUrl}/api/media/{fm.Media.Id}",
                CreateTime  = fm.CreateTime
            })
            .ToList();

        // PhotoItems is set only when at least one live photo exists, so a refill without photos
        // keeps whatever default the item type gives it instead of an empty list.
        if (photoItems.Any()) item.PhotoItems = photoItems;

        return item;
    }
}
