namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

/// <summary>
/// Suggested check-out time. It is not a BaseResult, so it carries no success or failure state of
/// its own.
/// </summary>
public class SuggestCheckOutTimeResult
{
    /// <summary>
    /// Có dữ liệu lịch sử không
    /// </summary>
    public bool HasData { get; set; }
    /// <summary>
    /// Thời gian check-out được gợi ý
    /// </summary>
    public DateTimeOffset? SuggestedTime { get; set; }
}
