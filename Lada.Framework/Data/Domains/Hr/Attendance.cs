/*
 * Check-in values are required while every check-out value is nullable, so a shift can be saved
 * with only its check-in side filled and completed later; the record also keeps a type, an active
 * flag, the user and attached media.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Một ca chấm công: giờ vào, giờ ra, odo và vị trí lúc chấm.
/// </summary>
public class Attendance : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public DateTimeOffset CheckInTime { get; set; }
    public DateTimeOffset? CheckOutTime { get; set; }
    public int CheckInOdo { get; set; }
    public int? CheckOutOdo { get; set; }
    public double? CheckInLat { get; set; }
    public double? CheckInLng { get; set; }
    public double? CheckOutLat { get; set; }
    public double? CheckOutLng { get; set; }
    public AttendanceType AttendanceType { get; set; }
    public bool IsActive { get; set; }
    public virtual User? User { get; set; }
    /// <summary>
    /// AttendanceMedias starts as an empty list, so it is never null on a new record.
    /// </summary>
    public virtual ICollection<AttendanceMedia> AttendanceMedias { get; set; } = new List<AttendanceMedia>();
}
