/*
 * Describes one truck maintenance record, with garage, cost, invoice and timing fields plus its
 * detail lines. Detail lines travel in TruckMaintLinkModels. The ids of lines to remove travel in
 * DeletedTruckMaintLinkIds.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckMaintenanceModel : BaseModel<int>
{
    public int AgencyId { get; set; }
    public int TruckId { get; set; }

    [MaxLength(512)]
    public string Title { get; set; }
    [MaxLength(2048)]
    public string Description { get; set; }
    public int UserId { get; set; }
    
    [MaxLength(512)]
    public string GarageName { get; set; }
    [MaxLength(512)]
    public string GarageAddress { get; set; }
    /// <summary>
    /// The phone number is at most eleven characters, and a null value passes.
    /// </summary>
    [MaxLength(11)]
    public string GaragePhone { get; set; }
    public decimal Cost { get; set; }
    
    public bool HasInvoice { get; set; }
    [MaxLength(2048)]
    public string InvoiceUrl { get; set; }
    
    /// <summary>
    /// All three times are non-nullable, so each one binds to DateTimeOffset.MinValue when omitted.
    /// </summary>
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public DateTimeOffset NextTime { get; set; }
    
    public int? GarageId { get; set; }
    public int? Odo { get; set; }

    // Quan trọng: mở rộng Detail (Action + Tên BPHH + Note)
    public List<TruckMaintLinkModel> TruckMaintLinkModels { get; set; }

    public List<int> DeletedTruckMaintLinkIds { get; set; }

    // Mở rộng: cho phép xóa liên kết khi update (vì BaseModel chỉ dùng value type)
    public bool ClearGarageId { get; set; }
    /// <summary>
    /// ClearOdo pairs with Odo in the same way that ClearGarageId pairs with GarageId.
    /// </summary>
    public bool ClearOdo { get; set; }
}
