using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Một ảnh của bài: chỗ đặt, brief, prompt, trạng thái duyệt và đường dẫn ảnh đã làm.</summary>
public class ContentImage : BaseEntityWithKey<int>
{
    public int ArticleId { get; set; }
    public ContentArticle? Article { get; set; }
    public int OrderNo { get; set; }
    public ContentImageRole Role { get; set; }
    public string? H2Key { get; set; }
    public ContentImageDecision Decision { get; set; }
    public string? NoneReason { get; set; }
    public string? FrameCode { get; set; }
    public string? Lane { get; set; }
    public ContentImageTool? Tool { get; set; }
    public int? WidthPx { get; set; }
    public int? HeightPx { get; set; }
    public string? TextOnImageJson { get; set; }
    public string? BriefVi { get; set; }
    public string? CaptionAlt { get; set; }
    public string? PromptEn { get; set; }
    public string? StyleBaseVersion { get; set; }
    public string? DoNotExtra { get; set; }
    public ContentImageStatus Status { get; set; }
    public string? AssetUrl { get; set; }
    public string? OgAssetUrl { get; set; }
    /// <summary>QA checklist of the image as JSON; the admin's QA note is kept in it as qaNote.</summary>
    public string? QaChecklistJson { get; set; }
}
