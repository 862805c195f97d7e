/*
 * Builds the list item for a fuel refill by copying the entity field by field, with no mapper
 * involved. Navigation properties that are not loaded become fallbacks: a missing Truck or Driver
 * gives empty plate and name strings, while a missing FuelCard leaves FuelCardNumber null.
 * DistanceKm, QuotaLiters and DifferenceLiters are copied as stored, not recomputed from the
 * odometer and quota values. Refill media are projected into TruckActivityMediaItem records in the
 * collection's own order. A missing Media gives an empty URL, and a null FuelRefillMedias gives an
 * empty list, so MediaItems is never null. ToItems applies the same conversion to a whole list.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region FuelRefill

        /// <summary>
        /// Convert FuelRefill entity to FuelRefillItem (for callcenter list)
        /// </summary>
        /// <param name="entity">FuelRefill entity</param>
        /// <returns>FuelRefillItem</returns>
        public static FuelRefillItem ToItem(this Lada.Framework.Data.Domains.Trucks.FuelRefill entity)
        {
            // Hand-written mapping rather than AutoMapper. A new entity field therefore does not
            // appear in the item until it is added here.
            return new FuelRefillItem
            {
                Id = entity.Id,
                TruckActivityId = 0, // Real system không có TruckActivity
                TruckId = entity.TruckId,
                TruckLicensePlate = entity.Truck?.LicensePlate ?? string.Empty,
                DriverId = entity.DriverId,
                DriverName = entity.Driver?.UserName ?? string.Empty,
                DriverFullName = entity.Driver?.FullName ?? string.Empty,
                FuelCardId = entity.FuelCardId,
                FuelCardNumber = entity.FuelCard?.CardNumber,
                PreviousOdo = entity.PreviousOdo,
                CurrentOdo = entity.CurrentOdo,
                DistanceKm = entity.DistanceKm,
                Amount = entity.Amount,
                UnitPrice = entity.UnitPrice,
                ActualLiters = entity.ActualLiters,
                FuelQuotaPer100Km = entity.FuelQuotaPer100Km,
                QuotaLiters = entity.QuotaLiters,
                DifferenceLiters = entity.DifferenceLiters,
                PaymentMethod = entity.PaymentMethod,
                StationName = entity.StationName,
                StationAddress = entity.StationAddress,
                RefillTime = entity.RefillTime,
                FuelCardTransactionId = entity.FuelCardTransactionId,
                Notes = entity.Notes,
                Status = entity.Status,
                RejectReason = entity.RejectReason,
                CreatedTime = entity.CreatedTime,
                MediaItems = entity.FuelRefillMedias?.Select(m => new Items.Trucks.TruckActivityMediaItem
                {
                    Id = m.Id,
                    MediaId = m.MediaId,
                    MediaUrl = m.Media?.SystemPath ?? string.Empty,
                    MediaType = m.MediaType,
                    DisplayOrder = m.DisplayOrder
                }).ToList() ?? new List<Items.Trucks.TruckActivityMediaItem>()
            };
        }

        /// <summary>
        /// Convert a list of FuelRefill entities to FuelRefillItems, in the list's order
        /// </summary>
        public static List<FuelRefillItem> ToItems(this List<Lada.Framework.Data.Domains.Trucks.FuelRefill> entities)
        {
            // Each element goes through the single-refill ToItem above, so three refills give
            // three items in the same order. Enumerable.Select throws ArgumentNullException on a
            // null list, and a null element fails at entity.Id, so callers pass a list of non-null
            // entities, empty if need be.
            return entities.Select(x => x.ToItem()).ToList();
        }

        #endregion
    }
}
