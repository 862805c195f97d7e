namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Giá trị thô của một tiêu chí chất lượng hội thoại cùng cỡ mẫu của nó.
/// </summary>
public readonly record struct ChatQualityRawValue
{
    public decimal Value { get; init; }
    public int Sample { get; init; }

    /// <summary>Giá trị rỗng: chưa có mẫu nào.</summary>
    public static ChatQualityRawValue KhongCoMau => new() { Value = 0m, Sample = 0 };
}

/// <summary>
/// Điểm một tiêu chí.
///
/// <see cref="NormalizedScore"/> là <c>null</c> khi tiêu chí không được chấm — phân biệt với điểm 0.
/// </summary>
public sealed class ChatQualityCriterionScore
{
    public string Code { get; init; } = string.Empty;
    public decimal Weight { get; init; }
    public decimal RawValue { get; init; }
    public int Sample { get; init; }
    /// <summary>
    /// Null means not scored, while 0 is a real score; keep them apart when averaging or summing.
    /// </summary>
    public decimal? NormalizedScore { get; init; }

    /// <summary>
    /// Scored only when there is a sample and a score; a null score with a sample, or a score with
    /// zero sample, counts as not scored.
    /// </summary>
    public bool ChamDuoc => Sample > 0 && NormalizedScore is not null;
}

public sealed class ChatQualityOverall
{
    public decimal Score { get; init; }
    public decimal DistributionWeight { get; init; }
    public bool IsProvisional { get; init; }
    /// <summary>Tổng mẫu qua các tiêu chí có chấm.</summary>
    public int TotalSample { get; init; }
    /// <summary>Số tiêu chí thật sự được chấm.</summary>
    public int ScoredCriteriaCount { get; init; }
    /// <summary>Lý do điểm tổng là con số tạm.</summary>
    public string ProvisionalReason { get; init; } = string.Empty;
}
