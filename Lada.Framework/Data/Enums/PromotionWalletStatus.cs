using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái ví khuyến mãi.
/// </summary>
public enum PromotionWalletStatus
{
    [Description("Hoạt động")] Active = 1,
    [Description("Đã khoá")] Locked = 2,
}
