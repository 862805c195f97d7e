namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

using Adapters;
using DTO.Items.Ads;
using Lada.Framework.DTO;

/// <summary>
/// Kết quả đọc lịch chạy hiện tại — chỉ đọc, không sửa gì.
/// </summary>
public class AdsScheduleViewResult
{
    /// <summary>
    /// Múi giờ tài khoản.
    /// </summary>
    public string? AccountTimeZone { get; set; }
    public string? AccountName { get; set; }
    /// <summary>
    /// Chiến dịch đã được đăng lên nền tảng hay chưa.
    /// </summary>
    public bool IsCampaignPublished { get; set; }
    public bool IsManagerAccount { get; set; }
    public bool CanFetchSchedules { get; set; }
    public bool CanEditSchedules { get; set; }
    /// <summary>
    /// Tells whether the platform can check operations without applying them, which a preview
    /// depends on.
    /// </summary>
    public bool SupportsValidateOnly { get; set; }
    public AdsScheduleBidModifierSupport BidModifierSupport { get; set; }
    /// <summary>
    /// Cảnh báo dành cho người dùng về điều chỉnh giá thầu mỗi khung.
    /// </summary>
    public string? BidModifierWarning { get; set; }
    /// <summary>
    /// True when LADA's schedule differs from what is live on the platform.
    /// </summary>
    public bool HasPendingChanges { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public List<AdsScheduleItem> Items { get; set; } = [];
    /// <summary>
    /// Chiến lược giá thầu của chiến dịch.
    /// </summary>
    public string? BiddingStrategy { get; set; }
    public AdsScheduleViewResult() { }
}
/// <summary>
/// Kết quả của một lần áp dụng lịch.
/// </summary>
public class AdsScheduleApplyResult : BaseResult
{
    /// <summary>
    /// When true, the changes were only computed or checked. Operations lists their descriptions
    /// and nothing was applied.
    /// </summary>
    public bool IsPreview { get; set; }
    public bool HasChanges { get; set; }
    /// <summary>
    /// Only meaningful when not a preview. PlatformErrorCode holds the reason when the platform
    /// refuses.
    /// </summary>
    public bool PlatformAccepted { get; set; }
    public string? PlatformErrorCode { get; set; }
    public string? BidModifierWarning { get; set; }
    public string Summary { get; set; } = string.Empty;
    public List<string> Operations { get; set; } = [];
    public List<string> ValidationErrors { get; set; } = [];
    public List<AdsScheduleItem> Items { get; set; } = [];
    public AdsScheduleApplyResult() { }
}
public class AdsScheduleSyncResult : BaseResult
{
    public int CreatedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int RemovedCount { get; set; }
    public int TotalCount { get; set; }
    /// <summary>
    /// Số khung còn lệch so với LADA sau khi đồng bộ.
    /// </summary>
    public int? RemainingDriftCount { get; set; }
    public AdsScheduleSyncResult() { }
}
public class AdsScheduleBulkItemResult
{
    public Guid CampaignId { get; set; }
    public string CampaignName { get; set; } = string.Empty;
    public AdsScheduleBulkOutcome Outcome { get; set; }
    /// <summary>
    /// Any outcome other than Success or Skipped is shown as failed.
    /// </summary>
    public string OutcomeStr => Outcome == AdsScheduleBulkOutcome.Success ? "Thành công" : Outcome == AdsScheduleBulkOutcome.Skipped ? "Bỏ qua" : "Thất bại";
    public string Message { get; set; } = string.Empty;
    public int OperationCount { get; set; }
    public string? PlatformErrorCode { get; set; }
    public string? BidModifierWarning { get; set; }
    public AdsScheduleBulkItemResult() { }
}
/// <summary>
/// Thành công/thất bại/bỏ qua theo từng chiến dịch. Dùng chung cho áp mẫu và đồng bộ.
/// </summary>
public abstract class AdsScheduleBulkResultBase : BaseResult
{
    /// <summary>
    /// Set when the whole bulk request is refused up front rather than per campaign; Items may then
    /// be empty.
    /// </summary>
    public bool Rejected { get; set; }
    public int SuccessCount => Items.Count(x => x.Outcome == AdsScheduleBulkOutcome.Success);
    public int FailedCount => Items.Count(x => x.Outcome == AdsScheduleBulkOutcome.Failed);
    public int SkippedCount => Items.Count(x => x.Outcome == AdsScheduleBulkOutcome.Skipped);
    /// <summary>
    /// Counts are derived from Items on each read, so they always match the per-campaign list.
    /// </summary>
    public int TotalOperationCount => Items.Sum(x => x.OperationCount);
    public List<AdsScheduleBulkItemResult> Items { get; set; } = [];
    protected AdsScheduleBulkResultBase() { }
}
public class AdsScheduleBulkResult : AdsScheduleBulkResultBase
{
    public bool IsPreview { get; set; }
    public string TemplateKey { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public AdsScheduleBulkResult() { }
}
public class AdsScheduleBulkSyncResult : AdsScheduleBulkResultBase
{
    /// <summary>
    /// Campaigns that were already in sync and needed no operations.
    /// </summary>
    public int InSyncCount { get; set; }
    public AdsScheduleBulkSyncResult() { }
}
