using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.InternalNews;

/// <summary>
/// A file (document, video) attached to internal news.
/// </summary>
public class InternalNewsFile : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public InternalNewsFileKind Kind { get; set; }
    public string? Title { get; set; }
    public string? FileName { get; set; }
    public string? OriginalExtension { get; set; }
    public string? ContentType { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>Path of the file below the internal news storage root.</summary>
    public string? StoragePath { get; set; }
    public string? Url { get; set; }
    public virtual InternalNewsPost? Post { get; set; }
}
