using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    /// <summary>
    /// Kết quả kéo lịch sử tin nhắn từ nền tảng. Lỗi tạm thời (IsTransient) thì lượt sau thử lại;
    /// lỗi hẳn thì hội thoại được đánh dấu đã đồng bộ.
    /// </summary>
    public class PlatformHistoryResult
    {
        public bool Success { get; init; }

        public string? Error { get; init; }

        public bool IsTransient { get; init; }

        public IReadOnlyList<NormalizedMessage> Messages { get; init; } = Array.Empty<NormalizedMessage>();

        public static PlatformHistoryResult Ok(IReadOnlyList<NormalizedMessage> messages) => new()
        {
            Success = true,
            Messages = messages ?? Array.Empty<NormalizedMessage>()
        };

        public static PlatformHistoryResult Fail(string error, bool isTransient) => new()
        {
            Success = false,
            Error = error,
            IsTransient = isTransient
        };
    }
}
