namespace Soldevel.BackEnd.Infrastructures.AppSettings;

/// <summary>
/// Cấu hình MCP đọc (tin tức, bài viết, mẫu hồ sơ) — section <c>ContentStore</c>.
/// </summary>
public class ContentStoreMcpSettings
{
    public const string SectionName = "ContentStore";

    /// <summary>
    /// URL MCP public đầy đủ, ví dụ <c>https://mcp.example.com/mcp</c>.
    /// </summary>
    public string McpPublicUrl { get; set; } = "https://mcp.portal.example/mcp";

    /// <summary>Bộ khoá/timeout access-refresh token của MCP đọc.</summary>
    public ContentStoreOAuthSettings OAuth { get; set; } = new();

    /// <summary>
    /// Parsed on every access and throws on a missing or relative URL, so McpResource, Issuer and
    /// McpPath throw the same way.
    /// </summary>
    public Uri McpPublicUri
    {
        get
        {
            if (!Uri.TryCreate(McpPublicUrl?.Trim(), UriKind.Absolute, out var mcpUri))
            {
                throw new InvalidOperationException(
                    $"'{SectionName}:McpPublicUrl' phải là URL tuyệt đối, ví dụ https://mcp.portal.example/mcp.");
            }

            return mcpUri;
        }
    }

    /// <summary>
    /// Resource MCP: URL tuyệt đối của endpoint MCP, không có trailing slash.
    /// Ví dụ <c>http://localhost:5137/mcp</c>.
    /// </summary>
    public string McpResource => McpPublicUri.AbsoluteUri.TrimEnd('/');

    /// <summary>Issuer: scheme + host + port của URL MCP.</summary>
    public string Issuer => McpPublicUri.GetLeftPart(UriPartial.Authority);

    /// <summary>Path MCP từ URL cấu hình, ví dụ <c>http://localhost:5137/mcp</c> → <c>/mcp</c>;
    /// URL gốc vẫn là <c>/mcp</c>; không bao giờ biến path thành <c>/</c>.</summary>
    public string McpPath
    {
        get
        {
            var path = McpPublicUri.AbsolutePath.TrimEnd('/');
            // A root URL has the path "/", which trims to empty and is then replaced by "/mcp".
            return string.IsNullOrEmpty(path) ? "/mcp" : path;
        }
    }

    /// <summary>Mỗi item là thông điệp an toàn cho log, không bao gồm giá trị khoá.</summary>
    public List<string> StartupWarnings { get; } = [];
}

/// <summary>
/// Cấu hình OAuth của MCP đọc (<see cref="ContentStoreMcpSettings"/>).
/// </summary>
public class ContentStoreOAuthSettings
{
    /// <summary>Chuỗi PEM của khoá ký token truy cập.</summary>
    public string? SigningKeyPem { get; set; }

    /// <summary>Khoá mã hoá code/refresh trên server.</summary>
    public string? EncryptionKey { get; set; }

    /// <summary>Thời gian sống access token (phút).</summary>
    public int AccessTokenMinutes { get; set; } = 60;

    /// <summary>
    /// Lifetime of a refresh token, in days.
    /// </summary>
    public int RefreshTokenDays { get; set; } = 14;

    /// <summary>Chỉ dùng khi chạy trực tiếp trên localhost; KHÔNG bật sau IIS/HTTPS.</summary>
    public bool AllowInsecureHttp { get; set; }
}
