/*
 * Defines a kind of leave: whether it is paid, its yearly day allowance and optional cap, its
 * carry-over limit and deadline month, the attachment rule, display order and active flag.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Loại nghỉ phép.
/// </summary>
public class LeaveType : BaseEntityWithKey<Guid>
{
    public string? Name { get; set; }
    public string? Code { get; set; }
    public bool IsPaidLeave { get; set; }
    public int DefaultDaysPerYear { get; set; }
    public int? MaxDaysPerYear { get; set; }
    public int MaxCarryOverDays { get; set; }
    public int CarryOverDeadlineMonth { get; set; }
    public bool RequiresAttachment { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}
