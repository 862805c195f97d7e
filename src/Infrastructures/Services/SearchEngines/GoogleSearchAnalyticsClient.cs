namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines
{
    using System.Net;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Text.Json;

    using Lada.Framework.Data.Enums;

    /// <summary>Tham số một truy vấn Search Analytics.</summary>
    public sealed class SearchAnalyticsRequest
    {
        /// <summary>Số dòng tối đa Google cho trả trong một lần (giới hạn cứng của Google).</summary>
        public const int MaxRowLimit = 25000;

        /// <summary>Đầu khoảng ngày (theo giờ Pacific Time — Google tính thế).</summary>
        public DateOnly StartDate { get; init; }

        /// <summary>Cuối khoảng ngày.</summary>
        public DateOnly EndDate { get; init; }

        /// <summary>Vị trí bắt đầu đọc. Dùng khi <c>CoTheConTrangSau</c> của lần trước là true.</summary>
        public int StartRow { get; init; }

        /// <summary>
        /// Các chiều nhóm kết quả: <c>query</c>, <c>page</c>, <c>date</c>, <c>device</c>, <c>country</c>, <c>searchAppearance</c>.
        /// Sắp thứ tự: <c>query</c> hoặc <c>page</c> trước <c>date</c>.
        /// </summary>
        public IReadOnlyList<string> Dimensions { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Số dòng muốn lấy trong lần gọi này — cao hơn sẽ bị cắt logic ở đây. <c>25_000</c> mặc định.
        /// Phần còn lại lấy tiếp bằng <c>StartRow</c> cho lần gọi sau.
        /// </summary>
        public int RowLimit { get; init; } = MaxRowLimit;
    }

    /// <summary>Một trang kết quả Search Analytics.</summary>
    public sealed class SearchAnalyticsPage
    {
        /// <summary>Các dòng đọc được trong trang này.</summary>
        public IReadOnlyList<SearchAnalyticsRow> Rows { get; init; } = Array.Empty<SearchAnalyticsRow>();

        /// <summary>
        /// True khi số dòng đã trả bằng đúng trần <c>RowLimit</c> yêu cầu — tức còn dữ liệu ở sau.
        /// Gọi tiếp với <c>StartRow = số dòng đã nhận</c> để lấy tiếp.
        /// </summary>
        public bool CoTheConTrangSau { get; init; }
    }

    /// <summary>Một dòng kết quả Search Analytics (một tổ hợp giá trị các chiều nhóm ngang tổ hợp).</summary>
    public sealed class SearchAnalyticsRow
    {
        /// <summary>
        /// Giá trị các chiều nhóm, đúng thứ tự chiều đã yêu cầu trong <c>Dimensions</c>.
        /// Ví dụ <c>dimensions=["date","query"]</c> → <c>[ "2026-07-05", "ve xe ha tinh" ]</c>.
        /// </summary>
        public IReadOnlyList<string> Keys { get; init; } = Array.Empty<string>();

        /// <summary>Số lượt click. Ở dạng số nguyên trên wire nhưng Google trả kiểu số thực, nên quy đổi tại đây.</summary>
        public long Clicks { get; init; }

        /// <summary>Số lượt hiển thị.</summary>
        public long Impressions { get; init; }

        /// <summary>Vị trí trung bình (thấp hơn = tốt hơn; 1 là hạng nhất).</summary>
        public double Position { get; init; }
    }

    /// <summary>
    /// Client gọi Google Search Analytics — <c>POST sites/{siteUrl}/searchAnalytics/query</c>.
    /// Đây là lõi xếp hạng theo từ khoá: trả hiển thị, click, vị trí trung bình cho từng từ khoá,
    /// chia nhỏ được theo ngày, url, thiết bị, vùng.
    /// </summary>
    public class GoogleSearchAnalyticsClient : ISearchAnalyticsClient
    {
        /// <summary>Tên HttpClient đăng ký trong DI.</summary>
        public const string HttpClientName = "SearchAnalytics";

        /// <summary>
        /// The site URL is escaped into one path segment after this base, so a Domain property
        /// value keeps its prefix intact inside the path.
        /// </summary>
        private const string WebmastersBase = "https://www.googleapis.com/webmasters/v3/sites";

        /// <summary>
        /// Counts every attempt including the first, so at most three sends happen and at most two
        /// waits, of 2s and then 4s.
        /// </summary>
        private const int MaxRetryAttempts = 3;

        // Lần gọi đầu tiên có thể trả dữ liệu CHƯA chốt (fresh). Dùng final để số liệu ổn định giữa các lần chạy.
        private const string DataState = "final";

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ISearchConsoleTokenProvider _tokenProvider;
        private readonly ISearchSettingsReader _settingsReader;
        private readonly ILogger<GoogleSearchAnalyticsClient> _logger;

        /// <summary>Khởi tạo client.</summary>
        public GoogleSearchAnalyticsClient(
            IHttpClientFactory httpClientFactory,
            ISearchConsoleTokenProvider tokenProvider,
            ISearchSettingsReader settingsReader,
            ILogger<GoogleSearchAnalyticsClient> logger)
        {
            _httpClientFactory = httpClientFactory;
            _tokenProvider = tokenProvider;
            _settingsReader = settingsReader;
            _logger = logger;
        }

        /// <inheritdoc />
        public SearchEngine Engine => SearchEngine.Google;

        /// <inheritdoc />
        public async Task<SearchApiResult<SearchAnalyticsPage>> QueryAsync(SearchAnalyticsRequest request, CancellationToken cancellationToken = default)
        {
            // Settings are read on every call, so turning reads off takes effect on the next query
            // without a restart.
            SearchSettings settings = await _settingsReader.ReadAsync();
            if (!settings.CanRead)
                return SearchApiResult<SearchAnalyticsPage>.Blocked(settings.BlockReason);

            // Rejected before any token or HTTP work, so an inverted range costs no quota.
            if (request.EndDate < request.StartDate)
                return SearchApiResult<SearchAnalyticsPage>.Fail($"Khoảng ngày ngược: {request.StartDate:yyyy-MM-dd} > {request.EndDate:yyyy-MM-dd}.");

            // A limit of 0 or below becomes 1 and anything above 25000 becomes 25000; ParsePage
            // must get this clamped value, not the requested one, or the next-page check compares
            // against the wrong ceiling.
            int rowLimit = Math.Clamp(request.RowLimit, 1, SearchAnalyticsRequest.MaxRowLimit);

            // The body is serialized once and reused by every retry; each attempt wraps it in
            // fresh content because a sent HttpRequestMessage cannot be sent again.
            var body = JsonSerializer.Serialize(new
            {
                startDate = request.StartDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                endDate = request.EndDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                dimensions = request.Dimensions,
                rowLimit,
                startRow = Math.Max(0, request.StartRow),
                dataState = DataState,
            });

            // The whole site URL is escaped, so a value like sc-domain:shop.example has its colon
            // percent-encoded.
            var endpoint = $"{WebmastersBase}/{Uri.EscapeDataString(settings.SiteUrl)}/searchAnalytics/query";

            return await SendAsync<SearchAnalyticsPage>(
                () => new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                },
                raw => ParsePage(raw, rowLimit),
                cancellationToken);
        }

        /// <summary>Tách phản hồi Search Analytics. Tách riêng để test được không cần mạng.</summary>
        public static SearchAnalyticsPage? ParsePage(string raw, int rowLimit)
        {
            // Only malformed JSON is caught here; the null it returns is turned by SendAsync into
            // a failed result that still carries the success status code.
            try
            {
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                // A success response with no rows array means no data for the range, so it yields
                // an empty page with no next page rather than a failure.
                if (!root.TryGetProperty("rows", out var rowsElement) || rowsElement.ValueKind != JsonValueKind.Array)
                    return new SearchAnalyticsPage { Rows = Array.Empty<SearchAnalyticsRow>(), CoTheConTrangSau = false };

                var rows = new List<SearchAnalyticsRow>(rowsElement.GetArrayLength());
                foreach (var rowElement in rowsElement.EnumerateArray())
                {
                    var keys = new List<string>();
                    if (rowElement.TryGetProperty("keys", out var keysElement) && keysElement.ValueKind == JsonValueKind.Array)
                    {
                        // A key that is not a string is read through GetString, which throws
                        // InvalidOperationException; that escapes this method and is reported by
                        // SendAsync as a failure without retry.
                        foreach (var key in keysElement.EnumerateArray())
                            keys.Add(key.GetString() ?? string.Empty);
                    }

                    // Keys may be empty when the row has no keys array; callers should not index
                    // into it by dimension position without checking.
                    rows.Add(new SearchAnalyticsRow
                    {
                        Keys = keys,
                        Clicks = ReadLong(rowElement, "clicks"),
                        Impressions = ReadLong(rowElement, "impressions"),
                        Position = ReadDouble(rowElement, "position"),
                    });
                }

                // Đầy trần = còn dữ liệu. Google không trả tổng số dòng nên đây là cách duy nhất biết còn trang sau.
                return new SearchAnalyticsPage { Rows = rows, CoTheConTrangSau = rows.Count >= rowLimit };
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A missing or non-numeric field reads as 0, so a zero count cannot be told apart from an
        /// absent one.
        /// </summary>
        private static long ReadLong(JsonElement row, string name)
        {
            if (!row.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
                return 0;
            // Google trả số thực dù là đếm nguyên.
            return (long)Math.Round(v.GetDouble());
        }

        private static double ReadDouble(JsonElement row, string name)
            => row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

        /// <summary>
        /// Both the token and the HttpClient are fetched inside the loop so that every retry gets a
        /// token that is still valid and a fresh client.
        /// </summary>
        private async Task<SearchApiResult<T>> SendAsync<T>(Func<HttpRequestMessage> requestFactory, Func<string, T?> parser, CancellationToken cancellationToken)
            where T : class
        {
            // Elapsed time covers all attempts and retry waits, not only the last request.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            for (int attempt = 1;; attempt++)
            {
                try
                {
                    var token = await _tokenProvider.GetAccessTokenAsync(GoogleServiceAccountTokenProvider.Scope, cancellationToken);
                    var http = _httpClientFactory.CreateClient(HttpClientName);

                    using var request = requestFactory();
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using var response = await http.SendAsync(request, cancellationToken);
                    var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                    int statusCode = (int)response.StatusCode;

                    // 429 is checked before the success and 5xx branches and is rethrown past the
                    // generic catch, so the whole run stops instead of retrying or continuing.
                    if (response.StatusCode == HttpStatusCode.TooManyRequests)
                        throw new SearchQuotaExceededException("Google trả 429 — đã hết hạn mức gọi. Dừng lượt chạy này, phần còn lại để lượt sau.");

                    if (response.IsSuccessStatusCode)
                    {
                        stopwatch.Stop();
                        var value = parser(raw);
                        return value is null
                            ? SearchApiResult<T>.Fail("Không đọc được phản hồi của Google.", statusCode, stopwatch.ElapsedMilliseconds)
                            : SearchApiResult<T>.Ok(value, statusCode, stopwatch.ElapsedMilliseconds);
                    }

                    // Only 5xx is retried; 4xx such as 400 or 403 returns at once with a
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
                    throw;
                }
                catch (Exception ex) when (attempt < MaxRetryAttempts && IsTransient(ex))
                {
                    await DelayBeforeRetryAsync(attempt, ex.GetType().Name, cancellationToken);
                }
                catch (Exception ex)
                {
                    stopwatch.Stop();
                    return SearchApiResult<T>.Fail(ex.Message, null, stopwatch.ElapsedMilliseconds);
                }
            }
        }

        private async Task DelayBeforeRetryAsync(int attempt, string reason, CancellationToken cancellationToken)
        {
            // The wait is 2^attempt seconds: attempt 1 waits 2s and attempt 2 waits 4s.
            var delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
            _logger.LogWarning("Search Analytics lỗi tạm thời ({Reason}) lần {Attempt}/{Max}, chờ {Delay}s rồi thử lại.",
                reason, attempt, MaxRetryAttempts, delay.TotalSeconds);
            await Task.Delay(delay, cancellationToken);
        }

        private static bool IsTransient(Exception ex)
            => ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException;

        /// <summary>Rút gọn nội dung lỗi để ghi nhật ký — không để JSON dài ngoằng lộ thông tin tài khoản.</summary>
        private static string Summarize(string raw, int statusCode)
        {
            // Anything beyond 500 characters is cut and an ellipsis is added, so the message stays
            // at most 500 characters plus the marker and the status prefix.
            var text = (raw ?? string.Empty).Trim();
            if (text.Length > 500)
                text = text[..500] + "…";
            return $"HTTP {statusCode}: {text}";
        }
    }
}
