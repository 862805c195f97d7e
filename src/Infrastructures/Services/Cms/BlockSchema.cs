namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// The fixed choices of block display fields. "" (field left out) is always allowed and means the
/// site's default look.
/// </summary>
public static class BlockSchema
{
    public static readonly IReadOnlyList<string> StepsLayouts = ["", "horizontal", "vertical", "timeline"];
    public static readonly IReadOnlyList<string> SlideshowEffects = ["", "slide", "fade"];
    public static readonly IReadOnlyList<string> FeaturesLayouts = ["", "grid", "list", "cards"];
    public static readonly IReadOnlyList<string> GalleryFrames = ["", "square", "rounded", "none"];
}
