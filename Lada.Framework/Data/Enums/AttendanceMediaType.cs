/*
 * Attendance photo kinds, where each base name has an alias sharing its value.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại ảnh chấm công.
/// </summary>
public enum AttendanceMediaType
{
    [Description("Ảnh vào ca")]
    CheckIn = 1,
    [Description("Ảnh ra ca")]
    CheckOut = 2,
    /// <summary>
    /// CheckInPhoto equals 1 and CheckOutPhoto equals 2, so both names of a pair store the same
    /// number.
    /// </summary>
    [Description("Ảnh vào ca")]
    CheckInPhoto = CheckIn,
    [Description("Ảnh ra ca")]
    CheckOutPhoto = CheckOut
}
