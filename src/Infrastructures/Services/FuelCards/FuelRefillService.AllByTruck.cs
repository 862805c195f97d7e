/*
 * Lists one truck's fuel refills for display, newest first, with its plate, the driver's user name
 * and the card number.
 */
using AutoMapper;
using Lada.Framework.Base;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards
{
    public partial class FuelRefillService : IFuelRefillService
    {
        /// <summary>
        /// Soft-deleted refills are excluded and the mapping runs inside the query. TruckActivityId
        /// is always 0 in this list, and FuelCardNumber is null for refills made without a card. A
        /// truck with no refills gives an empty list.
        /// </summary>
        public async Task<List<FuelRefillItem>> GetAllAsync(int truckId)
        {
            return await _fuelRefillRepository.Query()
                .Include(x => x.Truck)
                .Include(x => x.Driver)
                .Include(x => x.FuelCard)
                .Where(x => x.TruckId == truckId && !x.IsDeleted)
                .OrderByDescending(x => x.RefillTime)
                .Select(x => new FuelRefillItem
                {
                    Id = x.Id,
                    TruckActivityId = 0,
                    TruckId = x.TruckId,
                    TruckLicensePlate = x.Truck.LicensePlate,
                    DriverId = x.DriverId,
                    DriverName = x.Driver.UserName,
                    FuelCardId = x.FuelCardId,
                    FuelCardNumber = x.FuelCard != null ? x.FuelCard.CardNumber : null,
                    PreviousOdo = x.PreviousOdo,
                    CurrentOdo = x.CurrentOdo,
                    DistanceKm = x.DistanceKm,
                    Amount = x.Amount,
                    UnitPrice = x.UnitPrice,
                    ActualLiters = x.ActualLiters,
                    FuelQuotaPer100Km = x.FuelQuotaPer100Km,
                    QuotaLiters = x.QuotaLiters,
                    DifferenceLiters = x.DifferenceLiters,
                    PaymentMethod = x.PaymentMethod,
                    StationName = x.StationName,
                    RefillTime = x.RefillTime,
                    Notes = x.Notes
                })
                .ToListAsync();
        }
    }
}
