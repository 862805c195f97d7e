/*
 * Links one media file to a maintenance record, with its URL, type, display order, PDF flag and
 * file name.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckMaintenanceMediaItem : BaseItem<int>
{
    public int TruckMaintenanceId { get; set; }
    public Guid MediaId { get; set; }
    public string? MediaUrl { get; set; }
    public TruckMaintenanceMediaType MediaType { get; set; }
    public string MediaTypeStr => EnumHelper.GetDescription(MediaType);
    public int DisplayOrder { get; set; }
    public bool IsPdf { get; set; }
    public string? FileName { get; set; }
}
