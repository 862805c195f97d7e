namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Một khác biệt phát hiện được khi đối chiếu lịch của một chiến dịch Lada với
    /// dữ liệu thật trên Facebook. <see cref="Kind"/> nhận giá trị từ <see cref="AdsScheduleDriftKind"/>.
    /// </summary>
    public class AdsScheduleDriftItem
    {
        /// <summary>
        /// Holds one of the AdsScheduleDriftKind constants; KindStr is a separate display field.
        /// </summary>
        public string Kind { get; set; } = string.Empty;
        public string KindStr { get; set; } = string.Empty;

        /// <summary>Mô tả dạng đọc được, vd "FRI 08:00..17:30" — để admin so sánh bằng mắt, không phải dữ liệu
        /// máy đọc.</summary>
        public string Window { get; set; } = string.Empty;

        /// <summary>
        /// Bid values are kept as strings, so either side can be null when that side has no
        /// schedule (MissingOnPlatform or MissingInLada).
        /// </summary>
        public string? LocalBid { get; set; }
        public string? RemoteBid { get; set; }

        /// <summary>Id schedule thật trên Facebook.</summary>
        public string? ExternalId { get; set; }
    }

    public static class AdsScheduleDriftKind
    {
        /// <summary>Lada có schedule chưa có trên Facebook.</summary>
        public const string MissingOnPlatform = "MissingOnPlatform";

        /// <summary>Cùng khung giờ nhưng BidModifier lệch.</summary>
        public const string BidModifierDiffers = "BidModifierDiffers";

        /// <summary>Facebook có schedule mà Lada không biết.</summary>
        public const string MissingInLada = "MissingInLada";

        /// <summary>
        /// Lists every kind value; adding a new constant without adding it here leaves it out of
        /// anything that iterates All.
        /// </summary>
        public static readonly IReadOnlyCollection<string> All =
            new[] { MissingOnPlatform, BidModifierDiffers, MissingInLada };
    }

    /// <summary>
    /// Kết quả đối chiếu lịch của một chiến dịch Lada với Facebook. <see cref="HasDrift"/> và
    /// <see cref="Items"/> tách riêng.
    /// </summary>
    public class AdsScheduleDriftResult
    {
        public Guid CampaignId { get; set; }
        public string CampaignName { get; set; } = string.Empty;
        /// <summary>
        /// Checked false with SkipReason or Error set means the campaign was not compared, so
        /// HasDrift carries no meaning then.
        /// </summary>
        public bool Checked { get; set; }
        /// <summary>
        /// HasDrift is set on its own and is not computed from Items.
        /// </summary>
        public bool HasDrift { get; set; }
        public List<AdsScheduleDriftItem> Items { get; set; } = new();

        /// <summary>Lý do chưa kiểm tra được campaign này (ngoài drift/không drift). Null khi kiểm tra
        /// bình thường.</summary>
        public string? SkipReason { get; set; }

        public string? Error { get; set; }

        /// <summary>True khi đây là kết quả sau "Xoá lịch lệch", không phải kiểm tra lần
        /// đầu nào.</summary>
        public bool ClearedDrift { get; set; }
    }

    /// <summary>Kết quả một lượt "Kiểm tra schedule", với số lượng và từng campaign cụ thể.</summary>
    public class AdsScheduleReconcileResult
    {
        /// <summary>
        /// Counts are stored separately from Items, so they must be kept in step with the
        /// per-campaign results by whoever fills them.
        /// </summary>
        public int CheckedCount { get; set; }
        public int DriftCount { get; set; }
        public int ClearedCount { get; set; }
        public int SkippedCount { get; set; }
        public int FailedCount { get; set; }
        public List<AdsScheduleDriftResult> Items { get; set; } = new();
        public string Summary { get; set; } = string.Empty;
    }
}
