/*
 * Editable state of a content topic: its system name, title, the footer columns it appears in, its
 * content blocks, and publishing metadata.
 */
using Lada.Framework.Data.Domains.Cms;
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class TopicModel : Lada.Framework.DTO.BaseModel<int>
{
    public string SystemName { get; set; } = string.Empty;
    public string Title { get; set; }
    /// <summary>
    /// Unlike PostModel, a new topic defaults to Published for both status and visibility.
    /// </summary>
    public PostStatus Status { get; set; } = PostStatus.Published;
    public PostVisibility Visibility { get; set; } = PostVisibility.Published;
    public bool IncludeInFooterColumn1 { get; set; }
    public bool IncludeInFooterColumn2 { get; set; }
    public bool IncludeInFooterColumn3 { get; set; }
    public bool IncludeInFooterBottom { get; set; }
    public string Description { get; set; }
    public string TOC { get; set; }
    /// <summary>
    /// There is no initializer, so Blocks is null until set.
    /// </summary>
    public List<ProductBlockModel> Blocks { get; set; }
    public DateTimeOffset? PublishedAt { get; set; }
    public string PublishedByUserName { get; set; }
    public bool HasUnpublishedChanges { get; set; }
    public string DraftVersion { get; set; }
}
