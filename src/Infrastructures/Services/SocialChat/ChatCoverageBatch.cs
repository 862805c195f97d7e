namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Lịch trực của nhiều kênh và giờ làm của người trực, đọc sẵn một lượt.
/// </summary>
public sealed class ChatCoverageBatch
{
    /// <summary>Kênh → lịch trực; kênh chưa khai báo vắng mặt.</summary>
    public required IReadOnlyDictionary<int, ChatCoverage> Channels { get; init; }

    /// <summary>Người trực → giờ làm; ai chưa cài thì vắng mặt.</summary>
    public required IReadOnlyDictionary<int, ChatStaffWorkingHours> WorkingHours { get; init; }

    /// <summary>Dùng khi chưa có nghĩa vụ giám sát nào dính tới lịch trực.</summary>
    public static ChatCoverageBatch Empty { get; } = new()
    {
        Channels = new Dictionary<int, ChatCoverage>(),
        WorkingHours = new Dictionary<int, ChatStaffWorkingHours>()
    };
}
