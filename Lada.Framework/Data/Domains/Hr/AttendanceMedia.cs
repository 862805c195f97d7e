using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Ảnh vào ca, ra ca của một bản chấm công.
/// </summary>
public class AttendanceMedia : BaseEntityWithKey<int>
{
    public Guid AttendanceId { get; set; }
    public Guid MediaId { get; set; }
    public AttendanceMediaType Type { get; set; }
    public virtual Attendance? Attendance { get; set; }
    public virtual Media? Media { get; set; }
}
