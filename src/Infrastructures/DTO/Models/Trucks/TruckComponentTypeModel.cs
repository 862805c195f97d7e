/*
 * Defines a kind of truck component, with its code, name, group, default lifespans by km and by
 * months, and warning thresholds.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckComponentTypeModel : BaseModel<int>
{
    public string Code { get; set; }

    public string Name { get; set; }

    public int? DefaultLifespanKm { get; set; }

    public int? DefaultLifespanMonths { get; set; }

    public bool RequiresPosition { get; set; }

    public int? WarnBeforeKm { get; set; }

    public int? WarnBeforeDays { get; set; }

    public bool IsActive { get; set; } = true;
    
    public TruckComponentGroup GroupType { get; set; }
    /// <summary>
    /// QuantityPerTruck and ReferenceCost are free-text strings rather than numbers, so their
    /// format is not checked here.
    /// </summary>
    public string QuantityPerTruck { get; set; }
    public string ReferenceCost { get; set; }
    public string Note { get; set; }
    public int SortOrder { get; set; }
}
