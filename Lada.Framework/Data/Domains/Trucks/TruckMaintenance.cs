/*
 * Entity for one maintenance or repair visit of a truck. It holds the garage details as text plus
 * an optional GarageId, the total cost, invoice data, and start, end and next times.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Một lần bảo dưỡng, sửa chữa xe.
/// </summary>
public class TruckMaintenance : BaseEntityWithKey<int>
{
    public int AgencyId { get; set; }
    public int TruckId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public int UserId { get; set; }
    public string? GarageName { get; set; }
    public string? GarageAddress { get; set; }
    public string? GaragePhone { get; set; }
    /// <summary>
    /// Non-nullable, so a visit with no cost stores 0; line costs sit on TruckMaintLink.
    /// </summary>
    public decimal Cost { get; set; }
    public bool HasInvoice { get; set; }
    public string? InvoiceUrl { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    /// <summary>
    /// Not nullable, so every visit carries a next time even when none was planned.
    /// </summary>
    public DateTimeOffset NextTime { get; set; }
    /// <summary>
    /// Optional link to a Garage row, kept beside the free-text GarageName, GarageAddress and
    /// GaragePhone.
    /// </summary>
    public int? GarageId { get; set; }
    public int? Odo { get; set; }
    public virtual Truck? Truck { get; set; }
    public virtual Garage? Garage { get; set; }
}
