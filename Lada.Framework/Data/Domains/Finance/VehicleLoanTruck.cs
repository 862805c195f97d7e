/*
 * Links one truck to the vehicle loan that financed it, with that truck's purchase price and a
 * note.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Trucks;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A truck that a vehicle loan financed.
/// </summary>
public class VehicleLoanTruck : BaseEntityWithKey<int>
{
    public int VehicleLoanId { get; set; }
    public VehicleLoan VehicleLoan { get; set; }
    public int TruckId { get; set; }
    public Truck Truck { get; set; }
    public decimal PurchasePrice { get; set; }
    public string? Notes { get; set; }
}
