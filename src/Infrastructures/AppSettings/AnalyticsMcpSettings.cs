using System.Security.Cryptography;

namespace Soldevel.BackEnd.Infrastructures.AppSettings;

/// <summary>
/// Cấu hình MCP số liệu — section <c>Analytics</c>.
///
/// <para>Đường đọc dùng chuỗi kết nối riêng <c>ConnectionStrings:AnalyticsConnection</c> và khoá
/// băm riêng <see cref="CodeHashKey"/>. Trên production, khi bật <see cref="Enabled"/> mà thiếu
/// một trong hai thì <see cref="Resolve"/> ném lỗi; ở môi trường khác thì dùng đường lùi và ghi
/// cảnh báo vào <see cref="StartupWarnings"/>.</para>
/// </summary>
public class AnalyticsMcpSettings
{
    public const string SectionName = "Analytics";
    public const string ConnectionName = "AnalyticsConnection";
    public const string DefaultPath = "/analytics";

    /// <summary>Bật lớp số liệu.</summary>
    public bool Enabled { get; set; } = false;

    /// <summary>Đường dẫn endpoint MCP số liệu, mặc định <c>/analytics</c>.</summary>
    public string Path { get; set; } = DefaultPath;

    /// <summary>
    /// <see cref="Path"/> đã chuẩn hoá: bỏ khoảng trắng và dấu <c>/</c> ở hai đầu, thêm một <c>/</c>
    /// ở đầu; rỗng thì dùng <see cref="DefaultPath"/>.
    /// </summary>
    public string McpPath
    {
        get
        {
            // Trims whitespace and slashes, so for example " /stats/ " becomes "/stats" and "/"
            // becomes the default "/analytics".
            var path = (Path ?? string.Empty).Trim().Trim('/');
            return path.Length != 0 ? "/" + path : DefaultPath;
        }
    }

    /// <summary>
    /// Chuỗi kết nối đã resolve cho đường đọc: <c>ConnectionStrings:AnalyticsConnection</c> khi có,
    /// ngược lại là kết nối chính (<see cref="UsesFallbackConnection"/> = true).
    /// </summary>
    public string ReadConnectionString { get; private set; } = string.Empty;

    /// <summary>Kết nối chính (<c>ConnectionStrings:FenlelixConnection</c>).</summary>
    public string MainConnectionString { get; private set; } = string.Empty;

    /// <summary>True khi thiếu <c>ConnectionStrings:AnalyticsConnection</c> và đường đọc dùng kết nối chính.</summary>
    public bool UsesFallbackConnection { get; private set; }

    /// <summary>Cảnh báo phát sinh trong lúc resolve cấu hình, để ghi log khi khởi động.</summary>
    public List<string> StartupWarnings { get; } = [];

    /// <summary>Base64 (≥ 32 byte) của khoá HMAC. Sinh bằng `openssl rand -base64 32`.</summary>
    public string? CodeHashKey { get; set; }

    /// <summary>Khoá HMAC đã giải mã từ <see cref="CodeHashKey"/> sau resolve cấu hình.</summary>
    public byte[] CodeHashKeyBytes { get; private set; } = Array.Empty<byte>();

    /// <summary>True khi <see cref="CodeHashKey"/> rỗng → dùng khoá ngẫu nhiên từng phiên
    /// (mã định danh đổi sau mỗi lần khởi động).</summary>
    public bool UsesTemporaryHashKey { get; private set; }

    /// <summary>
    /// Nạp section <c>Analytics</c> từ <c>IConfiguration</c> rồi resolve với
    /// <c>ConnectionStrings:AnalyticsConnection</c> / <c>FenlelixConnection</c> và môi trường hiện tại.
    /// </summary>
    public static AnalyticsMcpSettings Load(IConfiguration configuration, IHostEnvironment environment)
    {
        // A missing section gives default settings, which are disabled, and is still resolved so
        // the fallbacks and warnings are applied.
        var settings = configuration.GetSection(SectionName).Get<AnalyticsMcpSettings>()
                       ?? new AnalyticsMcpSettings();

        settings.Resolve(
            configuration.GetConnectionString(ConnectionName),
            configuration.GetConnectionString("FenlelixConnection"),
            environment.IsProduction());

        return settings;
    }

    /// <summary>
    /// Bước resolve thuần (không đụng ILogger/host) — tách riêng khỏi <see cref="Load"/>.
    /// </summary>
    public void Resolve(string? analyticsConnection, string? mainConnection, bool isProduction)
    {
        // Kept free of logging and host access so that it can be called directly with plain
        // values.
        MainConnectionString = mainConnection ?? string.Empty;

        // A whitespace-only analytics connection counts as missing.
        if (!string.IsNullOrWhiteSpace(analyticsConnection))
        {
            ReadConnectionString = analyticsConnection;
            UsesFallbackConnection = false;
        }
        else
        {
            // A fallback connection is allowed only when production is not running with the
            // feature enabled; otherwise startup fails.
            if (isProduction && Enabled)
            {
                throw new InvalidOperationException(
                    $"Production bật '{SectionName}:Enabled' nhưng thiếu 'ConnectionStrings:{ConnectionName}' (login chỉ đọc thành viên db_analytics_reader) — xem appsettings.example.json và checklist production MCP số liệu.");
            }

            ReadConnectionString = MainConnectionString;
            UsesFallbackConnection = true;
            StartupWarnings.Add($"ConnectionStrings:{ConnectionName} trống — MCP số liệu đọc schema analytics bằng FenlelixConnection (có quyền dbo). Chỉ chấp nhận ở máy dev; production phải dùng login chỉ đọc.");
        }

        // A key that is present is always validated, even when disabled or outside production, so
        // a malformed or short key fails at startup.
        if (!string.IsNullOrWhiteSpace(CodeHashKey))
        {
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(CodeHashKey.Trim());
            }
            catch (FormatException)
            {
                throw new InvalidOperationException($"'{SectionName}:CodeHashKey' phải là base64 của ≥ 32 byte (openssl rand -base64 32).");
            }

            // At least 32 bytes are required, so a base64 string of 44 characters with padding is
            // the shortest accepted value.
            if (decoded.Length < 32)
            {
                throw new InvalidOperationException($"'{SectionName}:CodeHashKey' phải dài ≥ 32 byte.");
            }

            CodeHashKeyBytes = decoded;
            UsesTemporaryHashKey = false;
        }
        else
        {
            if (isProduction && Enabled)
            {
                throw new InvalidOperationException(
                    $"Production bật '{SectionName}:Enabled' nhưng thiếu '{SectionName}:CodeHashKey' — mã KH-/NV-/LX-/XE- phải ổn định qua các lần khởi động (openssl rand -base64 32).");
            }

            // A random key differs on each start, so every code derived from it changes after a
            // restart.
            CodeHashKeyBytes = RandomNumberGenerator.GetBytes(32);
            UsesTemporaryHashKey = true;
            StartupWarnings.Add($"{SectionName}:CodeHashKey trống — dùng khoá băm TẠM: mã KH-/NV-/LX-/XE- đổi sau mỗi lần khởi động, dữ liệu Dim nạp trước đó mang mã cũ.");
        }

        // Only a warning, not an error: production may run with the feature turned off.
        if (isProduction && !Enabled)
        {
            StartupWarnings.Add($"{SectionName}:Enabled = false — MCP số liệu trả UNAVAILABLE, job nạp đêm bỏ qua.");
        }
    }
}
