using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái mã khuyến mãi.
/// </summary>
public enum PromotionCodeStatus
{
    Active = 1,
    Used = 2,
    Expired = 3,
    Blocked = 4,
}
