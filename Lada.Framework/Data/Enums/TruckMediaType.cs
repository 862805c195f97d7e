/*
 * Kinds of truck photo, covering four sides, the cabin, three document types and Other.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại ảnh của xe tải.
/// </summary>
public enum TruckMediaType
{
    /// <summary>
    /// Numbering starts at 1, so 0 matches no member.
    /// </summary>
    [Description("Mặt trước")]
    Front = 1,
    [Description("Mặt sau")]
    Back = 2,
    [Description("Bên trái")]
    Left = 3,
    [Description("Bên phải")]
    Right = 4,
    [Description("Cabin")]
    Cabin = 5,
    [Description("Giấy đăng ký")]
    Registration = 6,
    [Description("Giấy đăng kiểm")]
    Inspection = 7,
    [Description("Bảo hiểm")]
    Insurance = 8,
    [Description("Khác")]
    Other = 9
}
