namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Tổng kết một lượt đọc hết hàng đợi. <see cref="ConfigMissing"/> = chưa có cấu hình để lưu trữ.
/// </summary>
public class ChatMediaArchiveRunResult
{
    public bool ConfigMissing { get; set; }

    /// <summary>
    /// Counters only move through Count, so Processed stays the sum of the four outcomes; a new
    /// outcome needs its own counter and case here.
    /// </summary>
    public int Archived { get; private set; }
    public int AlreadyOwn { get; private set; }
    public int WillRetry { get; private set; }
    public int Gone { get; private set; }

    /// <summary>Tổng số đã đọc — kể cả lượt <c>AlreadyOwn</c>.</summary>
    public int Processed => Archived + AlreadyOwn + WillRetry + Gone;

    /// <summary>
    /// Ghi nhận một kết quả vào đúng bộ đếm; giá trị <paramref name="outcome"/> khác bị bỏ qua.
    /// </summary>
    public void Count(ArchiveOutcome outcome)
    {
        // Any other outcome value falls through without a default, so it is not counted and does
        // not show up in Processed.
        switch (outcome)
        {
            case ArchiveOutcome.Archived:
                Archived++;
                break;
            case ArchiveOutcome.AlreadyOwn:
                AlreadyOwn++;
                break;
            case ArchiveOutcome.WillRetry:
                WillRetry++;
                break;
            case ArchiveOutcome.Gone:
                Gone++;
                break;
        }
    }
}
