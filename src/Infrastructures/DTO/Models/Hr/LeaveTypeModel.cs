/*
 * Defines a leave type: code, paid flag, yearly day allowances, carry-over limits and whether an
 * attachment is required.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class LeaveTypeModel
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public bool IsPaidLeave { get; set; }
    public int DefaultDaysPerYear { get; set; }
    /// <summary>
    /// Nullable, so a type can leave the yearly cap unset while DefaultDaysPerYear still starts at
    /// 0.
    /// </summary>
    public int? MaxDaysPerYear { get; set; }
    public int MaxCarryOverDays { get; set; }
    public int CarryOverDeadlineMonth { get; set; } = 3;
    public bool RequiresAttachment { get; set; }
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
