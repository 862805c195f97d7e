namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Kết quả một lượt quét hàng đợi chat.
/// </summary>
public sealed record ChatQueueSweepResult
{
    public int QueuedCount { get; init; }
    public int AssignedCount { get; init; }
    public int AlertedCount { get; init; }
    /// <summary>
    /// Counted separately from alerts, for items that were left alone because no one was on shift.
    /// </summary>
    public int SkippedNoOneOnShiftCount { get; init; }
}
