/*
 * Reference image entity with a code, a stored asset URL, an optional lane and sort order;
 * IsActive starts true for new instances.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Ảnh tham chiếu dùng khi làm ảnh cho bài.</summary>
public class ContentImageReference : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string AssetUrl { get; set; }
    public string? Lane { get; set; }
    public bool IsActive { get; set; } = true;
    public int OrderNo { get; set; }
}
