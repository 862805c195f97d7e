/*
 * Records a driver's refuelling of a truck. It holds odometer readings and distance, the quota per
 * 100 km and the liters it allows, and the actual liters with their difference. It also holds
 * price and amount, payment method and fuel card, the station, a review status with reject reason,
 * media, and whether payroll has locked it.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// A truck's refuelling reported by its driver, checked against the fuel quota per 100 km.
/// </summary>
public class FuelRefill : BaseEntityWithKey<int>
{
    public int TruckId { get; set; }
    public int DriverId { get; set; }
    public User Driver { get; set; }
    public DateTimeOffset RefillTime { get; set; }
    public int PreviousOdo { get; set; }
    public int CurrentOdo { get; set; }
    /// <summary>
    /// These are stored values, none computed here, so whatever fills them must keep DistanceKm,
    /// QuotaLiters and DifferenceLiters in line with the odometer readings and actual liters.
    /// </summary>
    public int DistanceKm { get; set; }
    public decimal FuelQuotaPer100Km { get; set; }
    public decimal QuotaLiters { get; set; }
    public decimal ActualLiters { get; set; }
    public decimal DifferenceLiters { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Amount { get; set; }
    public FuelRefillPaymentMethod PaymentMethod { get; set; }
    public int? FuelCardId { get; set; }
    public FuelCard FuelCard { get; set; }
    public Guid? FuelCardTransactionId { get; set; }
    public string? StationName { get; set; }
    public string? StationAddress { get; set; }
    public FuelRefillStatus Status { get; set; }
    public string? RejectReason { get; set; }
    public string? Notes { get; set; }
    public bool IsPayrollLocked { get; set; }
    public Guid? LockedByPayrollId { get; set; }
    public ICollection<FuelRefillMedia> FuelRefillMedias { get; set; }
    public Truck Truck { get; set; }
}
