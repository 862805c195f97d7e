namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines
{
    using System.Collections.Concurrent;

    using Google.Apis.Auth.OAuth2;

    /// <summary>
    /// Lấy access token cho Search Console bằng tài khoản dịch vụ (service account).
    /// Chủ sở hữu Search Console đã uỷ quyền toàn quyền cho tài khoản này, nên luồng của người dùng
    /// không phải đăng nhập Google gì cả — đây là dịch vụ ngầm chạy trên máy chủ.
    /// </summary>
    public class GoogleServiceAccountTokenProvider : ISearchConsoleTokenProvider
    {
        /// <summary>Phạm vi Search Console (đọc và ghi).</summary>
        public const string Scope = "https://www.googleapis.com/auth/webmasters";

        /// <summary>Phạm vi Indexing API — gửi URL xin cào. Luồng Search Console không dùng tới.</summary>
        public const string IndexingScope = "https://www.googleapis.com/auth/indexing";

        /// <summary>
        /// Khoá cấu hình trỏ tới TỆP KHOÁ service account (.json).
        /// Tệp đặt trong thư mục web thì IIS trả về cho ai cũng xem được — sẽ lộ khoá.
        /// Đặt tệp ngoài wwwroot rồi đường dẫn ở đây.
        /// </summary>
        public const string KeyPathConfigKey = "Search:Google:ServiceAccountKeyPath";

        private readonly IConfiguration _configuration;
        private readonly ILogger<GoogleServiceAccountTokenProvider> _logger;

        /// <summary>
        /// Static, so all instances share one credential cache and one lock no matter how the
        /// provider is registered in DI.
        /// </summary>
        private static readonly SemaphoreSlim CredentialLock = new(1, 1);
        private static string? _credentialKeyPath;
        private static DateTime _credentialWrittenAt;
        /// <summary>
        /// Keyed by the trimmed scope string with ordinal comparison, so scopes that differ only in
        /// letter case are cached separately.
        /// </summary>
        private static readonly Dictionary<string, GoogleCredential> Credentials = new(StringComparer.Ordinal);

        /// <summary>Khởi tạo. <paramref name="configuration"/> phải chứa đường dẫn <see cref="KeyPathConfigKey"/>.</summary>
        public GoogleServiceAccountTokenProvider(IConfiguration configuration, ILogger<GoogleServiceAccountTokenProvider> logger)
        {
            _configuration = configuration;
            _logger = logger;
        }

        /// <inheritdoc />
        public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
            => GetAccessTokenAsync(Scope, cancellationToken);

        /// <inheritdoc />
        public async Task<string> GetAccessTokenAsync(string scope, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(scope))
                throw new ArgumentException("Phạm vi OAuth không được để trống.", nameof(scope));

            // Trimming keeps " scope" and "scope" on the same cache entry.
            GoogleCredential credential = await GetCredentialAsync(scope.Trim(), cancellationToken);
            // Thư viện tự đổi yêu cầu thành JWT và tự cache token để dùng lại.
            return await credential.UnderlyingCredential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
        }

        private async Task<GoogleCredential> GetCredentialAsync(string scope, CancellationToken cancellationToken)
        {
            // The path is read again on every call, so a configuration reload that changes the
            // path is picked up; the existence checks run before the lock.
            var keyPath = (_configuration[KeyPathConfigKey] ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(keyPath))
                throw new InvalidOperationException(
                    $"Chưa cấu hình '{KeyPathConfigKey}' — không có tệp khoá service account thì không gọi được " +
                    $"Search Console. Đặt đường dẫn tới tệp khoá JSON nằm ngoài wwwroot.");

            if (!File.Exists(keyPath))
                throw new InvalidOperationException(
                    $"Không tìm thấy tệp khoá service account tại '{keyPath}'. Kiểm tra đường dẫn trong " +
                    $"'{KeyPathConfigKey}' và quyền đọc của tài khoản chạy ứng dụng.");

            // The lock serialises the cache check and the file load, so parallel callers do not
            // each read the key file for the same scope.
            await CredentialLock.WaitAsync(cancellationToken);
            try
            {
                // Đổi tệp thì phải nạp lại — nếu không nạp lại theo thời gian sửa tệp, hệ thống sẽ tiếp tục dùng gốc.
                var writtenAt = File.GetLastWriteTimeUtc(keyPath);
                bool sameFile = string.Equals(_credentialKeyPath, keyPath, StringComparison.Ordinal)
                    && _credentialWrittenAt == writtenAt;
                if (!sameFile)
                {
                    Credentials.Clear();
                    _credentialKeyPath = keyPath;
                    _credentialWrittenAt = writtenAt;
                }
                else if (Credentials.TryGetValue(scope, out var cached))
                {
                    return cached;
                }

                // GoogleCredential.FromFile sẽ văng lỗi chung chung khi tệp không tồn tại/hỏng,
                // nên đi qua Stream để gói thành lỗi có hướng dẫn xử lý.
                await using var stream = File.OpenRead(keyPath);
                // CreateScoped returns a new scoped credential, so each scope gets its own cache
                // entry.
                var credential = GoogleCredential.FromStream(stream).CreateScoped(scope);
                Credentials[scope] = credential;

                // Không ghi nội dung khoá vào nhật ký — chỉ ghi phạm vi.
                _logger.LogInformation("Đã nạp khoá service account cho phạm vi {Scope} từ tệp cấu hình (không ghi nội dung khoá).", scope);
                return credential;
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                throw new InvalidOperationException(
                    $"Tệp khoá service account tại '{keyPath}' không đọc được hoặc sai định dạng. " +
                    $"Tệp phải là khoá JSON tải từ Google Cloud (loại 'service account key').", ex);
            }
            finally
            {
                // Release runs only after WaitAsync has succeeded; if the wait is cancelled it
                // throws before this try block is entered.
                CredentialLock.Release();
            }
        }
    }
}
