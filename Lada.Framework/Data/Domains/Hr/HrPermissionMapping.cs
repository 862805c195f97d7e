using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Nhóm nhân sự ứng với một nhóm quyền.
/// </summary>
public class HrPermissionMapping : BaseEntityWithKey<Guid>
{
    public int PermissionId { get; set; }
    public EmployeeCategory EmployeeCategory { get; set; }
    public virtual Permission? Permission { get; set; }
}
