/*
 * One line of a maintenance record: an optional attribute, a value with its unit, an optional
 * component, an action type and a line cost. The unit and action texts are computed from the enums
 * on read.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckMaintLinkItem : BaseItem<int>
{
    public int TruckMaintenanceId { get; set; }
    public int? TruckMaintAttributeId { get; set; }
    public string? TruckMaintenanceValue { get; set; }
    public Units TruckMaintenanceUnit { get; set; }
    public string TruckMaintenanceUnitStr => EnumHelper.GetDescription(TruckMaintenanceUnit);
    public int? TruckComponentId { get; set; }
    public MaintenanceActionType? ActionType { get; set; }
    /// <summary>
    /// Empty when no action type is set, so a missing action never reaches GetDescription.
    /// </summary>
    public string ActionTypeStr => !ActionType.HasValue ? string.Empty : EnumHelper.GetDescription(ActionType.Value);
    public decimal? LineCost { get; set; }
}
