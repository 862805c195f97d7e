/*
 * Calls Google Search Console for URL inspection, sitemap status, sitemap submission and a
 * connection check, authenticating with a bearer token from the token provider. Each public method
 * first reads the search settings, which gate the call (CanRead, or CanWrite for submission) and
 * supply the property's SiteUrl. It then builds the endpoint or JSON body and hands SendAsync a
 * request factory plus a parser. SendAsync retries 5xx responses and transient exceptions, turns
 * 429 into a quota exception and wraps every other outcome in a SearchApiResult carrying status
 * code and elapsed time. The parsers map JSON to result objects, keeping the raw payload trimmed
 * to MaxRawJsonLength.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines
{
    using System.Net;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;

    using Lada.Framework.Data.Enums;
    using Lada.Framework.DTO;

    /// <summary>
    /// Client gọi Google Search Console: Search Analytics, URL Inspection, Sitemaps.
    /// Truy cập bằng tài khoản dịch vụ (service account) — không qua OAuth của người dùng.
    /// </summary>
    public class GoogleSearchConsoleClient : ISearchConsoleClient
    {
        /// <summary>Tên HttpClient đăng ký trong DI (base address là endpoint riêng của mỗi API).</summary>
        public const string HttpClientName = "SearchConsole";

        /// <summary>
        /// Inspection takes the page and the property in the JSON body, while the sitemap endpoints
        /// carry both inside the URL path.
        /// </summary>
        private const string InspectEndpoint = "https://searchconsole.googleapis.com/v1/urlInspection/index:inspect";
        private const string WebmastersBase = "https://www.googleapis.com/webmasters/v3/sites";

        /// <summary>
        /// Counts every attempt including the first, so a call makes at most two retries.
        /// </summary>
        private const int MaxRetryAttempts = 3;

        /// <summary>Giữ độ dày vừa phải trong bảng snapshot, không nhồi nguyên payload.</summary>
        public const int MaxRawJsonLength = 65536;

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ISearchConsoleTokenProvider _tokenProvider;
        /// <summary>
        /// Settings are read at the start of every public call rather than once in the constructor,
        /// so each call sees the current gate and SiteUrl.
        /// </summary>
        private readonly ISearchSettingsReader _settingsReader;
        private readonly ILogger<GoogleSearchConsoleClient> _logger;

        /// <summary>Khởi tạo client.</summary>
        /// <param name="httpClientFactory">Factory tạo HttpClient.</param>
        /// <param name="tokenProvider">Lấy OAuth access token.</param>
        /// <param name="settingsReader">Đọc khoá quyết định bật/tắt kéo.</param>
        /// <param name="logger">Logger.</param>
        public GoogleSearchConsoleClient(
            IHttpClientFactory httpClientFactory,
            ISearchConsoleTokenProvider tokenProvider,
            ISearchSettingsReader settingsReader,
            ILogger<GoogleSearchConsoleClient> logger)
        {
            _httpClientFactory = httpClientFactory;
            _tokenProvider = tokenProvider;
            _settingsReader = settingsReader;
            _logger = logger;
        }

        /// <inheritdoc />
        public SearchEngine Engine => SearchEngine.Google;

        /// <inheritdoc />
        public async Task<SearchApiResult<UrlInspectionResult>> InspectAsync(string url, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsReader.ReadAsync();
            // When reading is blocked, no token is requested and no HTTP call is made; the result
            // carries the settings' BlockReason.
            if (!settings.CanRead)
                return SearchApiResult<UrlInspectionResult>.Blocked(settings.BlockReason);

            // The body is serialized once and the same string is reused by every retry attempt.
            var body = JsonSerializer.Serialize(new
            {
                inspectionUrl = url,
                siteUrl = settings.SiteUrl,
                languageCode = "vi",
            });

            // A factory rather than a ready message is passed because each attempt disposes its
            // request, and an HttpRequestMessage cannot be sent twice.
            return await SendAsync<UrlInspectionResult>(
                () => new HttpRequestMessage(HttpMethod.Post, InspectEndpoint)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                },
                ParseInspection,
                cancellationToken);
        }

        /// <inheritdoc />
        public async Task<SearchApiResult<SitemapStatusResult>> GetSitemapAsync(string sitemapUrl, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsReader.ReadAsync();
            if (!settings.CanRead)
                return SearchApiResult<SitemapStatusResult>.Blocked(settings.BlockReason);

            // Both URLs are percent-escaped as single path segments, so the colons and slashes
            // inside them cannot split the path; for example, sc-domain:shop.example becomes
            // sc-domain%3Ashop.example.
            var endpoint = BuildSitemapEndpoint(settings.SiteUrl, sitemapUrl);

            return await SendAsync<SitemapStatusResult>(
                () => new HttpRequestMessage(HttpMethod.Get, endpoint),
                ParseSitemapStatus,
                cancellationToken);
        }

        /// <inheritdoc />
        public async Task<SearchApiResult<string>> SubmitSitemapAsync(string sitemapUrl, CancellationToken cancellationToken = default)
        {
            var settings = await _settingsReader.ReadAsync();
            // Submission is a PUT that changes the property, so it is gated by CanWrite instead of
            // CanRead.
            if (!settings.CanWrite)
                return SearchApiResult<string>.Blocked(settings.BlockReason);

            var endpoint = BuildSitemapEndpoint(settings.SiteUrl, sitemapUrl);

            // The identity parser never yields null, so any 2xx response, including an empty body,
            // becomes Ok.
            return await SendAsync<string>(
                () => new HttpRequestMessage(HttpMethod.Put, endpoint),
                raw => raw,
                cancellationToken);
        }

        /// <inheritdoc />
        public async Task<BaseResult> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            var settings = await _settingsReader.ReadAsync();
            // The block reason becomes the failure message, and no request is sent.
            if (!settings.CanRead)
                return new BaseResult { Result = Result.Failed, Message = settings.BlockReason };

            // Liệt kê sitemap của chính property này là cách rẻ nhất để cho thấy token HỢP LỆ mà
            // VẪN bị Google từ chối — đúng tình huống thường gặp nhất khi mới gắn khoá.
            var endpoint = $"{WebmastersBase}/{Uri.EscapeDataString(settings.SiteUrl)}/sitemaps";

            var result = await SendAsync<string>(
                () => new HttpRequestMessage(HttpMethod.Get, endpoint),
                raw => raw,
                cancellationToken);

            // Success only proves the token was issued and the property accepted it; the sitemap
            // list itself is discarded.
            if (result.IsSuccess)
                return new BaseResult { Result = Result.Success, Message = "Kết nối Search Console thành công." };

            // 403 là lỗi phổ biến nhất và gần như luôn là thiếu quyền trên property.
            var message = result.HttpStatusCode == 403
                ? "Google từ chối (403). Thường là do service account chưa được thêm làm chủ sở hữu uỷ quyền của property, " +
                  "hoặc khoá Search.Google.SiteUrl sai dạng (Domain property phải là sc-domain:shop.example)."
                : "Không gọi được Search Console: " + result.ErrorMessage;

            // Any status other than 403, or an exception with no status, falls back to the generic
            // message built from ErrorMessage.
            return new BaseResult { Result = Result.Failed, Message = message };
        }

        /// <summary>
        /// Shared by GetSitemapAsync and SubmitSitemapAsync, so both address the same resource and
        /// differ only in HTTP method and gate.
        /// </summary>
        private static string BuildSitemapEndpoint(string siteUrl, string sitemapUrl)
            => $"{WebmastersBase}/{Uri.EscapeDataString(siteUrl)}/sitemaps/{Uri.EscapeDataString(sitemapUrl)}";

        /// <summary>
        /// Gửi một lần gọi, lấy token trước mỗi lần. Chỉ thử lại lỗi tạm thời; lỗi 4xx thì trả luôn
        /// vì lặp lại cũng không đổi kết quả (sai khoá / không có quyền).
        /// </summary>
        private async Task<SearchApiResult<T>> SendAsync<T>(Func<HttpRequestMessage> requestFactory, Func<string, T?> parser, CancellationToken cancellationToken)
            where T : class
        {
            // Started once before the loop, so the reported elapsed time covers every attempt and
            // every retry delay.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            for (int attempt = 1;; attempt++)
            {
                try
                {
                    // A token is requested on each attempt. A token provider failure such as a
                    // missing key file is not transient, so it lands in the last catch and becomes
                    // Fail without a status code.
                    var token = await _tokenProvider.GetAccessTokenAsync(cancellationToken);
                    var http = _httpClientFactory.CreateClient(HttpClientName);

                    using var request = requestFactory();
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using var response = await http.SendAsync(request, cancellationToken);
                    // The body is read before any status check so that error responses still have
                    // text for Summarize.
                    var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                    int statusCode = (int)response.StatusCode;

                    // Checked before IsSuccessStatusCode and thrown rather than returned, so the
                    // quota stop reaches the caller instead of being retried or folded into a
                    // Fail.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                        throw new SearchQuotaExceededException("Google trả 429 — đã hết hạn mức gọi. Dừng lượt chạy này, phần còn lại để lượt sau.");

                    // The stopwatch stops before parsing, so parse time is not counted. A parser
                    // that throws, for example on invalid JSON, falls into the last catch and
                    // becomes Fail with no status code.
                    if (response.IsSuccessStatusCode)
                    {
                        stopwatch.Stop();
                        var value = parser(raw);
                        return value is null
                            ? SearchApiResult<T>.Fail("Không đọc được phản hồi của Google.", statusCode, stopwatch.ElapsedMilliseconds)
                            : SearchApiResult<T>.Ok(value, statusCode, stopwatch.ElapsedMilliseconds);
                    }

                    // Only 5xx is retried; 4xx other than 429 fails at once. For example, 503 on
                    // attempts 1 and 2 waits 2s then 4s, and a third 503 returns Fail with the
                    // summarized body.
                    bool transient = (int)response.StatusCode >= 500;
                    if (!transient || attempt >= MaxRetryAttempts)
                    {
                        stopwatch.Stop();
                        return SearchApiResult<T>.Fail(Summarize(raw, statusCode), statusCode, stopwatch.ElapsedMilliseconds);
                    }

                    await DelayBeforeRetryAsync(attempt, $"HTTP {statusCode}", cancellationToken);
                }
                catch (SearchQuotaExceededException)
                {
                    // Rethrown explicitly so the catch-all clauses below cannot swallow it.
                    throw;
                }
                catch (Exception ex) when (attempt < MaxRetryAttempts && IsTransient(ex))
                {
                    // TaskCanceledException counts as transient, which covers HttpClient timeouts.
                    // If the caller's token is cancelled, the delay itself throws from inside this
                    // catch and the exception leaves the method.
                    await DelayBeforeRetryAsync(attempt, ex.GetType().Name, cancellationToken);
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    // Reached on the final attempt or for non-transient exceptions; the status is
                    // null because no response was read.
                    return SearchApiResult<T>.Fail(ex.Message, null, stopwatch.ElapsedMilliseconds);
                }
            }
        }

        private async Task DelayBeforeRetryAsync(int attempt, string reason, CancellationToken cancellationToken)
        {
            // Attempt 3 never reaches this, because the loop returns before delaying on the last
            // attempt.
            var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt)); // 2s, 4s
            _logger.LogWarning("Search Console lỗi tạm thời ({Reason}) lần {Attempt}/{Max}, chờ {Delay}s rồi thử lại.",
                reason, attempt, MaxRetryAttempts, delay.TotalSeconds);
            await Task.Delay(delay, cancellationToken);
        }

        private static bool IsTransient(Exception ex)
            => ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException;

        /// <summary>Rút gọn nội dung lỗi để ghi nhật ký và thông báo — không để JSON dài ngoằng lộ thông tin tài khoản.</summary>
        private static string Summarize(string raw, int statusCode)
        {
            // Falls back to the raw body whenever no error.message field is found.
            var text = raw;
            try
            {
                using var document = JsonDocument.Parse(raw);
                if (document.RootElement.TryGetProperty("error", out var error)
                    && error.TryGetProperty("message", out var message))
                {
                    // Google error responses nest the readable text under error.message; only that
                    // text is kept, not the whole envelope.
                    text = message.GetString() ?? raw;
                }
            }
            catch (JsonException)
            {
                // Không phải JSON thì giữ nguyên văn bản gốc.
            }

            text = text.Trim();
            // Example: a 1,200-character message keeps its first 900 characters followed by an
            // ellipsis.
            if (text.Length > 900)
                text = text[..900] + "…";

            return $"HTTP {statusCode}: {text}";
        }

        /// <summary>Giữ độ dài snapshot trong giới hạn, tránh nhồi nguyên payload vào bảng.</summary>
        public static string TrimRaw(string raw)
            => raw.Length > MaxRawJsonLength ? raw[..MaxRawJsonLength] : raw;

        /// <summary>
        /// When inspectionResult is missing, the method returns null, which SendAsync turns into
        /// the "cannot read response" failure.
        /// </summary>
        private static UrlInspectionResult? ParseInspection(string raw)
        {
            using var document = JsonDocument.Parse(raw);
            if (!document.RootElement.TryGetProperty("inspectionResult", out var inspectionElement))
                return null;

            // RawJson keeps at most MaxRawJsonLength characters of the full response.
            var result = new UrlInspectionResult { RawJson = TrimRaw(raw) };

            if (inspectionElement.TryGetProperty("indexStatusResult", out var index))
            {
                result.Verdict = ReadString(index, "verdict");
                result.CoverageState = ReadString(index, "coverageState");
                result.IndexingState = ReadString(index, "indexingState");
                result.RobotsTxtState = ReadString(index, "robotsTxtState");
                result.PageFetchState = ReadString(index, "pageFetchState");
                result.LastCrawlTime = ReadDate(index, "lastCrawlTime");
                // Blank canonicals become null so that "not reported" stays distinct from a value.
                result.GoogleCanonical = NullIfEmpty(ReadString(index, "googleCanonical"));
                result.UserCanonical = NullIfEmpty(ReadString(index, "userCanonical"));
                // Becomes true only when the sitemap field is a non-empty array; a missing or
                // empty field means false.
                result.InSitemapPerEngine = index.TryGetProperty("sitemap", out var sitemaps)
                    && sitemaps.ValueKind == JsonValueKind.Array && sitemaps.GetArrayLength() > 0;
            }

            // RichResultsVerdict stays unset when the section or its verdict is missing or blank.
            if (inspectionElement.TryGetProperty("richResultsResult", out var rich))
                result.RichResultsVerdict = NullIfEmpty(ReadString(rich, "verdict"));

            return result;
        }

        /// <summary>
        /// No branch returns null, so a valid JSON body with missing fields still succeeds: Errors
        /// and Warnings become 0 and dates become null.
        /// </summary>
        private static SitemapStatusResult? ParseSitemapStatus(string raw)
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;

            var result = new SitemapStatusResult
            {
                RawJson = TrimRaw(raw),
                LastSubmitted = ReadDate(root, "lastSubmitted"),
                LastDownloaded = ReadDate(root, "lastDownloaded"),
                IsPending = root.TryGetProperty("isPending", out var pending) && pending.ValueKind == JsonValueKind.True,
                Errors = ReadCount(root, "errors") ?? 0,
                Warnings = ReadCount(root, "warnings") ?? 0,
            };

            if (root.TryGetProperty("contents", out var contents) && contents.ValueKind == JsonValueKind.Array
                && contents.GetArrayLength() > 0)
            {
                // Only the first contents entry is read; UrlCountSubmitted stays null if there is
                // none or its count is unreadable.
                result.UrlCountSubmitted = ReadCount(contents[0], "submitted");
            }

            return result;
        }

        /// <summary>
        /// Returns an empty string for missing or non-string values, so callers never receive null.
        /// </summary>
        private static string ReadString(JsonElement element, string name)
            => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? string.Empty
                : string.Empty;

        private static string? NullIfEmpty(string value)
            => string.IsNullOrWhiteSpace(value) ? null : value;

        private static DateTimeOffset? ReadDate(JsonElement element, string name)
        {
            var text = ReadString(element, name);
            // A missing or empty field fails TryParse and yields null; a parsed value is shifted
            // to the server's local offset.
            return DateTimeOffset.TryParse(text, out var date) ? date.ToLocalTime() : null;
        }

        /// <summary>
        /// Đếm thường trả chuỗi ("0") chứ không phải số — xem ghi chú trong <see cref="SitemapStatusResult"/>.
        /// </summary>
        private static int? ReadCount(JsonElement element, string name)
        {
            // A missing field gives null so that callers can pick their own default.
            if (!element.TryGetProperty(name, out var value))
                return null;

            // Example: "12" and 12 both give 12, while 3.5, a value beyond int range, or true all
            // give null.
            return value.ValueKind switch
            {
                JsonValueKind.String => int.TryParse(value.GetString(), out var parsed) ? parsed : null,
                JsonValueKind.Number => value.TryGetInt32(out var number) ? number : null,
                _ => null,
            };
        }
    }
}
