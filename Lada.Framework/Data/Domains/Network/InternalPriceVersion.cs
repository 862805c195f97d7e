using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một phiên bản bảng giá nội bộ (giá Fenlelix tính cho bưu cục nhượng quyền) của một loại bảng:
/// nháp → duyệt → hiệu lực từ EffectiveFrom đến EffectiveTo, áp cho toàn mạng hoặc một số bưu cục.
/// Giá từng ô sinh từ bảng giá niêm yết (BaseCustomerId) nhân hệ số, làm tròn theo RoundingStep.
/// </summary>
public class InternalPriceVersion : BaseEntityWithKey<int>
{
    public InternalPriceTableKind Kind { get; set; }
    public string VersionCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Note { get; set; }
    public InternalPriceVersionStatus Status { get; set; }

    public DateTime EffectiveFrom { get; set; }

    /// <summary>Last day the version applies; null while open ended.</summary>
    public DateTime? EffectiveTo { get; set; }

    public InternalPriceScopeType ScopeType { get; set; }
    public InternalPriceGenerationMode GenerationMode { get; set; }
    public decimal? DefaultCoefficient { get; set; }
    public int RoundingStep { get; set; }

    /// <summary>Customer whose listed price table the cells were built from.</summary>
    public int? BaseCustomerId { get; set; }
    public DateTimeOffset BaseSnapshotAt { get; set; }

    /// <summary>Version the cells were copied from.</summary>
    public int? SourceVersionId { get; set; }

    public int? ApprovedBy { get; set; }
    public string? ApprovedByUserName { get; set; }
    public DateTimeOffset? ApprovedAt { get; set; }
    public int? PublishedBy { get; set; }
    public string? PublishedByUserName { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public int? CancelledBy { get; set; }
    public string? CancelledByUserName { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public string? CancelReason { get; set; }

    public List<InternalPriceCell> Cells { get; set; } = new();

    // Names older readers use for the same columns.
    [NotMapped]
    public DateTime EffectiveDate { get => EffectiveFrom; set => EffectiveFrom = value; }

    [NotMapped]
    public DateTime? ExpireDate { get => EffectiveTo; set => EffectiveTo = value; }

    [NotMapped]
    public DateTimeOffset CreatedAt { get => CreatedTime.GetValueOrDefault(); set => CreatedTime = value; }

    [NotMapped]
    public DateTimeOffset? UpdatedAt { get => UpdatedTime; set => UpdatedTime = value; }

    /// <summary>True when an approved version covers <paramref name="day"/> (dates compare by day).</summary>
    public bool IsCurrentAt(DateTime day) =>
        Status == InternalPriceVersionStatus.Approved
        && EffectiveFrom.Date <= day.Date
        && (EffectiveTo == null || EffectiveTo.Value.Date >= day.Date);
}
