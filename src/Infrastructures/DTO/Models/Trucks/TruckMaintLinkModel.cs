using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

/// <summary>
/// One detail line of a maintenance record: an attribute value with its unit, plus optional
/// component, action and cost.
/// </summary>
public class TruckMaintLinkModel : BaseModel<int>
{
    public int TruckMaintenanceId { get; set; }
    public int? TruckMaintAttributeId { get; set; }
    public string TruckMaintenanceValue { get; set; }
    public Units TruckMaintenanceUnit { get; set; }

    // Per-line extensions (nullable để không ép dữ liệu cũ phải cập nhật)
    public int? TruckComponentId { get; set; }
    public MaintenanceActionType? ActionType { get; set; }
    public decimal? LineCost { get; set; }

    // Mở rộng: cho phép xóa liên kết khi update (vì BaseModel chỉ dùng value type)
    public bool ClearTruckComponentId { get; set; }
    /// <summary>
    /// Clearing a nullable field on update needs an explicit flag because null means leave
    /// unchanged.
    /// </summary>
    public bool ClearActionType { get; set; }
}
