namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Kết quả một vòng chạy đồng bộ lịch sử hội thoại:
/// số hội thoại xử lý, số tin chèn mới, số lỗi, số sẽ thử lại ở vòng sau.</summary>
public class ChatHistorySyncRunResult
{
    /// <summary>
    /// Processed counts conversations handled in one run; the other counters count messages
    /// inserted, failures and retries deferred to the next run.
    /// </summary>
    public int Processed { get; set; }
    public int Inserted { get; set; }
    public int Failed { get; set; }
    public int WillRetry { get; set; }
}
