/*
 * Editable state of a post, with its categories, tags, images, visibility, validity start and
 * optional agency.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Infrastructures.Helpers;
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class PostModel : Lada.Framework.DTO.BaseModel<int>
{
    /// <summary>
    /// The constructor gives a new post empty category and tag lists, Draft status, and a ValidFrom
    /// equal to the current time returned by the helper when the object is constructed.
    /// </summary>
    public PostModel()
    {
        PostCategoryModels = new List<PostCategoryModel>();
        Tags = new List<PostTagModel>();
        Status = PostStatus.Draft;
        ValidFrom = DateTimeHelper.CurrentTime();
    }

    public string OgImage { get; set; } = string.Empty;
    public string Thumbnail { get; set; }
    public string Title { get; set; }
    public string ShortDescription { get; set; }
    public string Description { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public PostStatus Status { get; set; }
    public PostVisibility Visibility { get; set; }
    public bool IsFeatured { get; set; }
    public string TOC { get; set; }
    public int UrlRecordId { get; set; }
    /// <summary>
    /// Nullable, so a post can leave the agency id unset.
    /// </summary>
    public int? AgencyId { get; set; }
    public List<PostCategoryModel> PostCategoryModels { get; set; }
    public List<PostTagModel> Tags { get; set; }
}
