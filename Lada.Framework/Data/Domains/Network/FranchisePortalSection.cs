using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một mục của cổng thông tin nhượng quyền: nội dung lấy từ một Topic (CMS) hoặc mục dữ liệu
/// (bảng giá ...), kèm lời thuyết minh đọc bằng giọng nói.
/// </summary>
public class FranchisePortalSection : BaseEntityWithKey<int>
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? IconKey { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public FranchisePortalSectionKind Kind { get; set; }
    public int? TopicId { get; set; }

    public FranchisePortalNarrationStatus NarrationStatus { get; set; }
    public string? NarrationScript { get; set; }
    public DateTimeOffset? NarrationScriptAt { get; set; }
    public string? NarrationVoiceKey { get; set; }
    public int? NarrationAudioFileId { get; set; }
    public DateTimeOffset? NarrationAudioAt { get; set; }
    public int? NarrationDurationSec { get; set; }
    public string? NarrationError { get; set; }
}
