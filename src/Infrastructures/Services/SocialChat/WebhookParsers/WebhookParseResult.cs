namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

/// <summary>
/// Sự kiện đã chuẩn hoá bóc từ một payload webhook, hoặc lý do cả payload bị bỏ qua.
/// </summary>
public class WebhookParseResult
{
    public IReadOnlyList<NormalizedMessage> Messages { get; init; } = Array.Empty<NormalizedMessage>();

    public IReadOnlyList<DeliveryStatusUpdate> DeliveryUpdates { get; init; } = Array.Empty<DeliveryStatusUpdate>();

    public IReadOnlyList<DeliveryWatermarkUpdate> WatermarkUpdates { get; init; } = Array.Empty<DeliveryWatermarkUpdate>();

    public IReadOnlyList<MessageReactionUpdate> ReactionUpdates { get; init; } = Array.Empty<MessageReactionUpdate>();

    /// <summary>Sự kiện chưa hỗ trợ lẫn trong một payload vẫn có sự kiện xử lý được.</summary>
    public IReadOnlyList<string> UnsupportedNotices { get; init; } = Array.Empty<string>();

    /// <summary>Cả payload không có gì để xử lý.</summary>
    public bool IsIgnored { get; init; }

    public string? IgnoreReason { get; init; }

    public WebhookIgnoreKind IgnoreKind { get; init; }

    /// <summary>Tên sự kiện của nền tảng, null khi không đọc được.</summary>
    public string? EventName { get; init; }

    public static WebhookParseResult Ignore(string reason, string? eventName = null) => new()
    {
        IsIgnored = true,
        IgnoreReason = reason,
        IgnoreKind = WebhookIgnoreKind.ByDesign,
        EventName = eventName
    };

    public static WebhookParseResult Unsupported(string reason, string? eventName = null) => new()
    {
        IsIgnored = true,
        IgnoreReason = reason,
        IgnoreKind = WebhookIgnoreKind.Unsupported,
        EventName = eventName
    };
}
