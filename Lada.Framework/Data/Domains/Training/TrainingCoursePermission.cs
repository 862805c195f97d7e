using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Training;

/// <summary>
/// Quyền (nhóm quyền) được xem một khoá học.
/// </summary>
public class TrainingCoursePermission : BaseEntityWithKey<int>
{
    public int CourseId { get; set; }
    public int PermissionId { get; set; }
    public virtual TrainingCourse? Course { get; set; }
    public virtual Permission? Permission { get; set; }
}
