using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Khoản thưởng hay phạt cộng vào bảng lương một tháng.
/// </summary>
public class PayrollAdjustment : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public int AppliesToMonth { get; set; }
    public int AppliesToYear { get; set; }
    public decimal Amount { get; set; }
    public bool IsPenalty { get; set; }
    public string? Reason { get; set; }
    /// <summary>Khoản thưởng sinh từ cấu hình thưởng KPI; null khi nhập tay.</summary>
    public int? KpiBonusSettingId { get; set; }
    public virtual User? User { get; set; }
}
