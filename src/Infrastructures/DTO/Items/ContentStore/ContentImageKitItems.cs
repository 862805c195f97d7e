/*
 * Three list rows for image-building blocks: style bases, image frames and reference images. All
 * three carry an Id, a Code, an IsActive flag and nullable creation and update times. Only frames
 * and references have an OrderNo for sorting, and only style bases and references have a Lane.
 * None of the three types refers to another, so each is filled and listed on its own.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

/// <summary>A STYLE BASE block; ImageCount is how many images name its code.</summary>
public class ContentStyleBaseItem
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Lane { get; set; }
    public string? DisplayName { get; set; }
    public string? StyleBaseText { get; set; }
    public string? DoNotText { get; set; }
    public bool IsDefault { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
    public int ImageCount { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

public class ContentImageFrameItem
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Both default sizes are nullable, so a frame may have no preset width or height.
    /// </summary>
    public int? DefaultWidthPx { get; set; }
    public int? DefaultHeightPx { get; set; }
    public string? TemplateUrl { get; set; }
    public bool IsManual { get; set; }
    public bool IsActive { get; set; }
    public int OrderNo { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

public class ContentImageReferenceItem
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? AssetUrl { get; set; }
    public string? Lane { get; set; }
    public bool IsActive { get; set; }
    public int OrderNo { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}
