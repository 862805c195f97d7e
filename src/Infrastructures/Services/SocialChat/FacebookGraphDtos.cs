namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Kết quả khởi tạo liên kết Facebook Login for Business.</summary>
public class FacebookAuthorizationLink
{
    public bool Success { get; set; }

    public string? Url { get; set; }

    public string? Message { get; set; }

    public string? RedirectUri { get; set; }

    public string? State { get; set; }

    public bool UsesBusinessLogin { get; set; }

    public string? Scopes { get; set; }
}

/// <summary>Kết quả đổi code nhận Page Token.</summary>
public class FacebookTokenResult
{
    public bool Success { get; set; }

    public string? AccessToken { get; set; }

    public DateTimeOffset? ExpiredAt { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Helper for the failure path only: Success is false and AccessToken and ExpiredAt stay null.
    /// </summary>
    public static FacebookTokenResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Một Page Facebook nhân viên đang quản lý.</summary>
public class FacebookPage
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? AccessToken { get; set; }

    public string? AvatarUrl { get; set; }
}

/// <summary>Kết quả lấy danh sách Page.</summary>
public class FacebookPagesResult
{
    public bool Success { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can enumerate Pages even on a failed result without a
    /// null check.
    /// </summary>
    public List<FacebookPage> Pages { get; set; } = [];

    public string? Error { get; set; }

    public static FacebookPagesResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Kết quả gửi tin qua Messenger Send API.</summary>
public class FacebookSendResult
{
    public bool Success { get; set; }

    public string? MessageId { get; set; }

    /// <summary>Mã lỗi Graph API (0 khi không phải lỗi nền tảng).</summary>
    public int ErrorCode { get; set; }

    /// <summary>
    /// Zero when Facebook sent no subcode; FacebookErrorCatalog.Describe then prints only the main
    /// code.
    /// </summary>
    public int ErrorSubCode { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Leaves ErrorCode and ErrorSubCode at 0, so failures not raised by the Graph platform can be
    /// told apart from platform errors.
    /// </summary>
    public static FacebookSendResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Kết quả đăng ký webhook Page.</summary>
public class FacebookSubscribeResult
{
    public bool Success { get; set; }

    public string? Error { get; set; }

    public static FacebookSubscribeResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Kết quả upload ảnh đính kèm.</summary>
public class FacebookUploadResult
{
    public bool Success { get; set; }

    public string? AttachmentId { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Failure helper; AttachmentId stays null.
    /// </summary>
    public static FacebookUploadResult Fail(string error) => new() { Success = false, Error = error };
}

/// <summary>Hồ sơ người dùng Messenger.</summary>
public class FacebookUserProfile
{
    public string UserId { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? AvatarUrl { get; set; }
}
