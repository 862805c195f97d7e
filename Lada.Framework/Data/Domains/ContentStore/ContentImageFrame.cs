/*
 * Describes an image frame that ContentImage rows name through FrameCode, with a default pixel
 * size, a template address and an order.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Khuôn ảnh (mã FrameCode): kích thước mặc định và mẫu.</summary>
public class ContentImageFrame : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Nullable, so a frame may leave its default size unset.
    /// </summary>
    public int? DefaultWidthPx { get; set; }
    public int? DefaultHeightPx { get; set; }
    public string? TemplateUrl { get; set; }
    public bool IsManual { get; set; }
    public bool IsActive { get; set; } = true;
    public int OrderNo { get; set; }
}
