namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Key AppConfig == chất lượng hội thoại.
/// </summary>
public static class ChatQualityConfigKeys
{
    /// <summary>Tính hệ số chất lượng vào thứ tự chia việc.</summary>
    public const string AffectsDistribution = "Chat.Quality.AffectsDistribution";

    /// <summary>Số ngày tối thiểu nhân viên phải có lịch sử.</summary>
    public const string MinDays = "Chat.Quality.MinDays";

    /// <summary>Số mẫu tối thiểu để tính hệ số.</summary>
    public const string MinSamples = "Chat.Quality.MinSamples";

    /// <summary>Điểm chất lượng mặc định cho nhân viên chưa đủ dữ liệu.</summary>
    public const string DefaultScore = "Chat.Quality.DefaultScore";
}
