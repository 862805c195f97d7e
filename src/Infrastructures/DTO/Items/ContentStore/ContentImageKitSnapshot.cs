/*
 * Bundles the style bases, frames and references into one object; each list starts empty, so a
 * fresh snapshot needs no null checks.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

public class ContentImageKitSnapshot
{
    public List<ContentStyleBaseItem> StyleBases { get; set; } = new();
    public List<ContentImageFrameItem> Frames { get; set; } = new();
    public List<ContentImageReferenceItem> References { get; set; } = new();
}
