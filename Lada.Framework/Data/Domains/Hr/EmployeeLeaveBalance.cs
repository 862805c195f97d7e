using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Quỹ ngày phép một năm của nhân viên theo loại nghỉ.
/// </summary>
public class EmployeeLeaveBalance : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public Guid LeaveTypeId { get; set; }
    public int Year { get; set; }
    public decimal TotalAllocatedDays { get; set; }
    public decimal CarriedOverDays { get; set; }
    public decimal UsedDays { get; set; }
    public decimal PendingDays { get; set; }
    public virtual User? User { get; set; }
    public virtual LeaveType? LeaveType { get; set; }
}
