/*
 * Stores the style text and an optional do-not text for one lane of image prompts, with default
 * and active flags.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Khối STYLE BASE của một làn ảnh; Code khớp ContentImage.StyleBaseVersion.</summary>
public class ContentStyleBase : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public string Lane { get; set; }
    public string? DisplayName { get; set; }
    public string StyleBaseText { get; set; }
    public string? DoNotText { get; set; }
    /// <summary>
    /// A per-row flag; this class does not tie it to one row per Lane.
    /// </summary>
    public bool IsDefault { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
}
