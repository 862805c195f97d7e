namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

/// <summary>
/// Kết quả làm lại phân bổ hội thoại trong một khoảng thời gian.
/// </summary>
public class ChatDistributionReplayResult
{
    /// <summary>
    /// Bounds of the replayed period.
    /// </summary>
    public DateTimeOffset From { get; set; }
    public DateTimeOffset To { get; set; }
    /// <summary>Tin inbound khách vào trong khoảng — mẫu số cho độ phủ của báo cáo kỳ này.</summary>
    public int InboundMessageCount { get; set; }
    /// <summary>
    /// Distinct conversations in the period; one conversation can yield several decisions, so
    /// DecisionCount may be higher.
    /// </summary>
    public int ConversationCount { get; set; }
    /// <summary>
    /// Số QUYẾT ĐỊNH tạo ra.
    /// </summary>
    public int DecisionCount { get; set; }
    /// <summary>Hội thoại bị trả lại — không được tính về ai cả.</summary>
    public int ClearedCount { get; set; }
    /// <summary>Một bản độc lập cho MỖI KÊNH để xem tách bạch.</summary>
    public List<ChatDistributionChannelShare> Channels { get; set; } = new();
}
