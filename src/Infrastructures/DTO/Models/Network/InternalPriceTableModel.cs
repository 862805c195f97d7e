using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>Tạo phiên bản format bảng giá từ sheet nguồn.</summary>
public class InternalPriceVersionCreateModel
{
    /// <summary>
    /// Which price table this version formats.
    /// </summary>
    public InternalPriceTableKind Kind { get; set; }
    /// <summary>
    /// All by default, so AgencyIds only matters when a narrower scope is chosen.
    /// </summary>
    public InternalPriceScopeType ScopeType { get; set; } = InternalPriceScopeType.All;
    /// <summary>
    /// Agencies the version applies to; empty by default.
    /// </summary>
    public List<int> AgencyIds { get; set; } = [];

    /// <summary>Null/empty = Fenlelix tự đặt.</summary>
    public string? VersionCode { get; set; }
    public string? Name { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Start of validity; EffectiveTo null leaves the version open-ended.
    /// </summary>
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }

    /// <summary>
    /// How cell values are produced; AreaCoefficient unless the client says otherwise.
    /// </summary>
    public InternalPriceGenerationMode GenerationMode { get; set; } = InternalPriceGenerationMode.AreaCoefficient;

    /// <summary>Hệ số khu vực áp khi generate / drop vào ô mới.</summary>
    public decimal? DefaultCoefficient { get; set; }
    /// <summary>
    /// Version to copy cells from; null starts from the source sheet.
    /// </summary>
    public int? SourceVersionId { get; set; }
    /// <summary>
    /// Rounding step applied to generated prices; 1 means no coarser rounding.
    /// </summary>
    public int RoundingStep { get; set; } = 1;
}

/// <summary>Chỉnh sửa version: lưu lần lượt từng ô đang hiển thị (Decision D3 +
/// level-2 group suggest). Chỉ cho phép khi chưa APPROVED.</summary>
public class InternalPriceVersionUpdateModel
{
    public string? VersionCode { get; set; }
    public string? Name { get; set; }
    public string? Note { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    /// <summary>
    /// Cells to save in order; null saves header fields only.
    /// </summary>
    public List<InternalPriceCellUpdateModel>? Cells { get; set; }

    /// <summary>Optimistic lock.</summary>
    public DateTimeOffset? ExpectedUpdatedTime { get; set; }
    /// <summary>
    /// Scope and agency list are resent in full with each update.
    /// </summary>
    public InternalPriceScopeType ScopeType { get; set; } = InternalPriceScopeType.All;
    public List<int> AgencyIds { get; set; } = [];
    public int RoundingStep { get; set; } = 1;
}

/// <summary>
/// One edited price cell, addressed by its id.
/// </summary>
public class InternalPriceCellUpdateModel
{
    public int Id { get; set; }
    public decimal Value { get; set; }
    public decimal? Coefficient { get; set; }

    /// <summary>
    /// Marks a hand-edited value so generation can leave it alone unless OverwriteOverridden is
    /// set.
    /// </summary>
    public bool IsOverridden { get; set; }
}

/// <summary>
/// Regenerate cell values from a coefficient.
/// </summary>
public class InternalPriceGenerateModel
{
    public decimal Coefficient { get; set; }
    /// <summary>
    /// Null keeps the version's own rounding step.
    /// </summary>
    public int? RoundingStep { get; set; }
    /// <summary>
    /// When false, cells flagged IsOverridden keep their hand-edited values.
    /// </summary>
    public bool OverwriteOverridden { get; set; }

    /// <summary>Optimistic lock.</summary>
    public DateTimeOffset? ExpectedUpdatedTime { get; set; }
}

/// <summary>Duyệt version, yêu cầu ExpectedUpdatedTime</summary>
public class InternalPriceApproveModel
{
    public DateTimeOffset? ExpectedUpdatedTime { get; set; }
}

/// <summary>Hủy version (không hủy active) </summary>
public class InternalPriceCancelModel
{
    /// <summary>
    /// Optional cancel reason.
    /// </summary>
    public string? Reason { get; set; }
}

/// <summary>
/// Changes only the end of validity; null makes the version open-ended.
/// </summary>
public class InternalPriceEffectiveToModel
{
    public DateTime? EffectiveTo { get; set; }
}
