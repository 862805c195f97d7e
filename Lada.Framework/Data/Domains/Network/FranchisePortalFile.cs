using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Tệp (ảnh, tài liệu, video, âm thanh) gắn với một mục cổng.</summary>
public class FranchisePortalFile : BaseEntityWithKey<int>
{
    public FranchisePortalFileKind Kind { get; set; }
    public int? SectionId { get; set; }
    public string? Title { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string StoragePath { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string? Sha256 { get; set; }

    /// <summary>Text read out of a document, fed to the portal assistant.</summary>
    public string? ExtractedText { get; set; }
    public int SortOrder { get; set; }
}
