namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

/// <summary>Khung thời gian chấm điểm chất lượng [From, To) cùng giờ làm việc chung.</summary>
public sealed class ChatQualityWindow
{
    public DateTimeOffset From { get; init; }

    public DateTimeOffset To { get; init; }

    public ChatWorkingHours WorkingHours { get; init; }
}
