/*
 * Describes one fuel refill tied to a truck activity: the truck, the driver and an optional fuel
 * card, odometer readings, price and litres, quota figures with their difference, the station, the
 * payment method, a status with an optional reject reason, and attached media. It can point to a
 * fuel card transaction through the nullable Guid FuelCardTransactionId, which matches the key
 * type of FuelCardTransactionItem.
 */
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards
{
    public class FuelRefillItem : BaseItem<int>
    {
        public int TruckActivityId { get; set; }
        public int TruckId { get; set; }
        public string TruckLicensePlate { get; set; } = string.Empty;
        public int DriverId { get; set; }
        public string DriverName { get; set; } = string.Empty;
        public string DriverFullName { get; set; } = string.Empty;
        public int? FuelCardId { get; set; }
        public string? FuelCardNumber { get; set; }
        /// <summary>
        /// The odometer readings and DistanceKm are separate stored ints, and nothing here derives
        /// one from the others, so whoever fills the item must keep them consistent.
        /// </summary>
        public int PreviousOdo { get; set; }
        public int CurrentOdo { get; set; }
        public int DistanceKm { get; set; }
        public decimal Amount { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal ActualLiters { get; set; }
        public decimal FuelQuotaPer100Km { get; set; }
        public decimal QuotaLiters { get; set; }
        public decimal DifferenceLiters { get; set; }
        public decimal ClampedQuotaUnitPrice { get; set; }
        public decimal FuelIncomeAmount { get; set; }
        public string StationName { get; set; } = string.Empty;
        public string StationAddress { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public FuelRefillPaymentMethod PaymentMethod { get; set; }
        public string PaymentMethodStr => EnumHelper.GetDescription(PaymentMethod);
        public DateTimeOffset RefillTime { get; set; }
        public Guid? FuelCardTransactionId { get; set; }
        public FuelRefillStatus Status { get; set; }
        public string StatusStr => EnumHelper.GetDescription(Status);
        public string? RejectReason { get; set; }
        /// <summary>
        /// Starts empty, so a refill with no media still has a list.
        /// </summary>
        public List<TruckActivityMediaItem> MediaItems { get; set; } = new();
    }
}
