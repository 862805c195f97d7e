namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Kết quả lưu một tệp ảnh của chat.
///
/// <c>SystemPath</c> là đường dẫn phía server; <c>Url</c> là thứ trình duyệt mở được.
/// </summary>
public class ChatAttachmentResult
{
    /// <summary>
    /// When true, SystemPath and Url are set and Error is null. When false, only Error is set.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>Lý do vì sao không lưu được.</summary>
    public string Error { get; init; }

    /// <summary>Đường dẫn trên máy lưu.</summary>
    public string SystemPath { get; init; }

    /// <summary>URL trả về cho trình duyệt.</summary>
    public string Url { get; init; }

    public static ChatAttachmentResult Ok(string systemPath, string url)
        => new() { Success = true, SystemPath = systemPath, Url = url };

    /// <summary>
    /// No defaults for the other fields, so callers must check Success before using the paths.
    /// </summary>
    public static ChatAttachmentResult Fail(string error) => new() { Success = false, Error = error };
}
