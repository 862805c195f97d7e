using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

/// <summary>
/// List-view item for an article image. <para/>
/// Includes both the top-level columns and the typed brief sub-fields so the
/// FE doesn't need to re-project after every read.
/// </summary>
public class ContentImageItem
{
    /// <summary>
    /// OrderNo gives the image's position inside its article.
    /// </summary>
    public int Id { get; set; }
    public int ArticleId { get; set; }
    public int OrderNo { get; set; }
    public ContentImageRole Role { get; set; }
    public string? RoleStr { get; set; }

    // ----- Placement -----
    public string? H2Key { get; set; }
    /// <summary>
    /// NoneReason goes with a decision that no image is placed.
    /// </summary>
    public ContentImageDecision Decision { get; set; }
    public string? DecisionStr { get; set; }
    public string? NoneReason { get; set; }

    // ----- Brief (top-level cached + sub-fields) -----
    public string? FrameCode { get; set; }

    public string? Lane { get; set; }
    /// <summary>
    /// Tool and the size fields are nullable because a brief may not be filled in yet.
    /// </summary>
    public ContentImageTool? Tool { get; set; }
    public string? ToolStr { get; set; }
    public int? WidthPx { get; set; }
    public int? HeightPx { get; set; }
    /// <summary>
    /// Null here means there is no text list, which is different from an empty list.
    /// </summary>
    public List<ContentTextOnImageModel>? TextOnImage { get; set; }

    /// <summary>Brief in Vietnamese.</summary>
    public string? BriefVi { get; set; }
    public string? CaptionAlt { get; set; }
    public string? PromptEn { get; set; }
    public string? StyleBaseVersion { get; set; }
    public string? DoNotExtra { get; set; }

    // ----- Display fields -----
    public string? FullPromptEn { get; set; }
    /// <summary>
    /// Flags that the style base could not be found. StyleBaseCodeUsed records which style base was
    /// actually applied.
    /// </summary>
    public bool StyleBaseMissing { get; set; }
    public string? StyleBaseCodeUsed { get; set; }
    public string? FrameName { get; set; }
    public string? FrameDescription { get; set; }
    public string? FrameTemplateUrl { get; set; }
    public bool FrameIsManual { get; set; }

    // ----- Curation status -----
    public ContentImageStatus Status { get; set; }
    public string? StatusStr { get; set; }

    // ----- Asset -----
    public string? AssetUrl { get; set; }
    /// <summary>
    /// Second asset URL, kept apart from AssetUrl.
    /// </summary>
    public string? OgAssetUrl { get; set; }
}
