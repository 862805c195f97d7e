/*
 * Carries one truck maintenance record for an agency and a truck: who logged it, the garage
 * details, the cost, the invoice, the start, end and next times, the odometer reading and its line
 * items. MaxLength attributes bound the text fields when they are validated. The time texts are
 * formatted on read in day/month/year order.
 */
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckMaintenanceItem : BaseItem<int>
{
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }

    public int TruckId { get; set; }
    public string? TruckLicensePlate { get; set; }

    [MaxLength(512)]
    public string? Title { get; set; }

    [MaxLength(2048)]
    public string? Description { get; set; }

    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public int UserId { get; set; }

    [MaxLength(512)]
    public string? GarageName { get; set; }

    [MaxLength(512)]
    public string? GarageAddress { get; set; }

    /// <summary>
    /// Limits the garage phone to 11 characters.
    /// </summary>
    [MaxLength(11)]
    public string? GaragePhone { get; set; }

    public decimal Cost { get; set; }
    public bool HasInvoice { get; set; }

    [MaxLength(2048)]
    public string? InvoiceUrl { get; set; }

    public DateTimeOffset StartTime { get; set; }
    public string StartTimeStr => StartTime.ToString("dd/MM/yyyy HH:mm");

    public DateTimeOffset EndTime { get; set; }
    /// <summary>
    /// A year of 1 marks an unset DateTimeOffset (the default value), so an end time that was never
    /// filled shows as empty text rather than 01/01/0001.
    /// </summary>
    public string EndTimeStr => EndTime.Year > 1 ? EndTime.ToString("dd/MM/yyyy HH:mm") : string.Empty;
    public DateTimeOffset NextTime { get; set; }
    /// <summary>
    /// Shown only when the next time is later than StartTime. A default or earlier NextTime,
    /// including one equal to the start, gives empty text.
    /// </summary>
    public string NextTimeStr => NextTime > StartTime ? NextTime.ToString("dd/MM/yyyy HH:mm") : string.Empty;
    public int? GarageId { get; set; }
    public int? Odo { get; set; }
    public List<TruckMaintLinkItem>? TruckMaintLinkItems { get; set; }
}
