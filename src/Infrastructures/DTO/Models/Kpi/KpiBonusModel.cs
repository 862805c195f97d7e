using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;

/// <summary>
/// Bonus policy mapping KPI scores to bonus through tiers.
/// </summary>
public class KpiBonusPolicyModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Tiered fixed amounts by default; factor mode uses BonusFactor instead.
    /// </summary>
    public KpiBonusMode Mode { get; set; } = KpiBonusMode.TieredAmount;
    public bool IsActive { get; set; } = true;
    /// <summary>Null = policy default/fallback. Non-null = áp CHỈ cho nhân viên (User)
    /// ở SalaryMode này (Fixed/Probation/Official) trong KpiBonusSetting.</summary>
    public SalaryMode? SalaryMode { get; set; }
    /// <summary>Null = không gán chức danh cụ thể. Non-null = định danh viết tắt chức danh do Nhân sự cấu hình (VD "TBH", "BH", "GĐ", "HCKT").</summary>
    public string? LevelCode { get; set; }
    /// <summary>Ghi chú/mô tả nội bộ.</summary>
    public string? Note { get; set; }
    /// <summary>
    /// Score bands of the policy; empty by default.
    /// </summary>
    public List<KpiBonusPolicyTierModel> Tiers { get; set; } = new();
}

/// <summary>
/// One score band; MaxScore null leaves the band open upward.
/// </summary>
public class KpiBonusPolicyTierModel
{
    public decimal MinScore { get; set; }
    public decimal? MaxScore { get; set; }
    /// <summary>
    /// Fixed amount for the band; BonusFactor instead scales the base bonus, e.g. factor 1.2 on
    /// 5000000 gives 6000000.
    /// </summary>
    public decimal? BonusAmount { get; set; }
    public decimal? BonusFactor { get; set; }
}

/// <summary>
/// Bonus setup of one user for one month.
/// </summary>
public class KpiBonusSettingModel
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    /// <summary>
    /// Score is taken from the user by default, but another subject can be chosen.
    /// </summary>
    public KpiSubjectKind ScoreSubjectKind { get; set; } = KpiSubjectKind.User;
    public int ScoreSubjectId { get; set; }
    public int BonusPolicyId { get; set; }
    /// <summary>
    /// Base amount that tier factors are applied to.
    /// </summary>
    public decimal BaseBonusAmount { get; set; }
    public string? Note { get; set; }
}

public class KpiBonusSettingBulkModel
{
    /// <summary>Thiết lập thưởng hàng loạt cho nhiều nhân viên trong cùng kỳ.
    /// Items = List&lt;KpiBonusSettingModel&gt; giống single (1 bản ghi per nv).</summary>
    public int PeriodYear { get; set; }

    /// <summary>
    /// Month of the bulk setup, shared by every item.
    /// </summary>
    public int PeriodMonth { get; set; }

    /// <summary>
    /// Users to set up; each gets at most one row in the period.
    /// </summary>
    public List<int> UserIds { get; set; } = new();

    /// <summary>
    /// Per-user rows, same shape as a single setting.
    /// </summary>
    public List<KpiBonusSettingModel> Items { get; set; } = new();

    /// <summary>Kỳ nguồn để copy dữ liệu thưởng.</summary>
    public int? CopyFromYear { get; set; }

    /// <summary>
    /// Used together with CopyFromYear; both null means no copy.
    /// </summary>
    public int? CopyFromMonth { get; set; }

    /// <summary>true → ghi đè mọi row hiện có cùng kỳ; false → skip nv nào đã có row.</summary>
    public bool OverwriteExisting { get; set; }
}

/// <summary>
/// Runs the bonus calculation for one user and month against the given score subject.
/// </summary>
public class KpiBonusRunModel
{
    public int PeriodYear { get; set; }
    public int PeriodMonth { get; set; }
    public int UserId { get; set; }
    public KpiSubjectKind ScoreSubjectKind { get; set; }
    public int ScoreSubjectId { get; set; }
}
