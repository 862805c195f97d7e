namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một sự kiện thô trên trang bưu cục (xem trang, bấm gọi ...). Bảng nhật ký khối lượng lớn, không
/// có trường audit; gộp theo ngày vào AgencyWebEventDaily rồi dọn bớt.
/// </summary>
public class AgencyWebEvent
{
    public long Id { get; set; }
    public int AgencyId { get; set; }
    public AgencyWebEventType EventType { get; set; }
    public string? PagePath { get; set; }

    /// <summary>Hash of the visitor session, to count sessions without keeping who it was.</summary>
    public string? SessionHash { get; set; }
    public string? SourceJson { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
