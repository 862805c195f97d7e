namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Khóa cấu hình giọng đọc.
/// </summary>
public static class TtsConfigKeys
{
    /// <summary>
    ///     Engine đang chọn.
    /// </summary>
    public const string Engine = "Tts.Engine";

    /// <summary>
    ///     Địa chỉ máy chủ giọng đọc tự triển khai.
    /// </summary>
    public const string SelfHostBaseUrl = "Tts.SelfHost.BaseUrl";

    /// <summary>
    ///     Khóa truy cập máy chủ giọng đọc tự triển khai.
    /// </summary>
    public const string SelfHostApiKey = "Tts.SelfHost.ApiKey";

    /// <summary>
    ///     Giọng đọc của máy chủ tự triển khai.
    /// </summary>
    public const string SelfHostVoice = "Tts.SelfHost.Voice";

    /// <summary>
    ///     Phiên bản mô hình của máy chủ tự triển khai.
    /// </summary>
    public const string SelfHostModelVersion = "Tts.SelfHost.ModelVersion";

    /// <summary>
    ///     Danh sách config quản lý.
    /// </summary>
    public static readonly string[] All =
    [
        Engine, SelfHostBaseUrl, SelfHostApiKey, SelfHostVoice, SelfHostModelVersion
    ];
}
