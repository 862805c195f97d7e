using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Stage of a scouted premise; a new premise starts as Draft.
/// </summary>
public enum PremiseStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đang khảo sát")]
    Surveying = 1,
    [Description("Đang đàm phán")]
    Negotiating = 2,
    [Description("Đã duyệt")]
    Approved = 3,
    [Description("Đã thuê")]
    Rented = 4,
    [Description("Từ chối")]
    Rejected = 5,
}
