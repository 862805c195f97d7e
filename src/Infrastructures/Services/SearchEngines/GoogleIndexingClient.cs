using System.Net;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Báo Google qua <c>Web Search Indexing API</c> (v3).
/// Chỉ được gọi cho trang đã stream xuất hiện làm
/// <c>JobPosting</c> trong kết quả Job của Google — API từ chối URL
/// không có dữ liệu có cấu trúc đó (lỗi 403).
/// </summary>
public class GoogleIndexingClient : ISearchIndexingClient
{
    /// <summary>
    /// Tên client HTTP riêng của module. Cấu hình trong
    /// <c>Program.cs</c> <b>phải</b> cấp <c>HttpMessageHandler</c>
    /// mới mỗi lượt (<c>new GoogleKeyTransportHandler(true)</c>) — nhờ đó
    /// HttpClient cũ được dispose khi IHttpClientFactory xoay vòng và kết
    /// nối không bị giữ mãi. Nếu chỉ dùng <c>AddHttpClient(Name)</c> thì
    /// có nguy cơ review dispose/factory và phá dedup transport.
    /// </summary>
    public const string HttpClientName = "SearchIndexing";

    private const string PublishEndpoint = "https://indexing.googleapis.com/v3/urlNotifications:publish";

    /// <summary>Số lần thử tối đa cho lỗi tạm thời (mạng, HTTP 5xx).</summary>
    private const int MaxRetryAttempts = 3;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISearchConsoleTokenProvider _tokenProvider;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<GoogleIndexingClient> _logger;

    public GoogleIndexingClient(
        IHttpClientFactory httpClientFactory,
        ISearchConsoleTokenProvider tokenProvider,
        ISearchSettingsReader settingsReader,
        ILogger<GoogleIndexingClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _tokenProvider = tokenProvider;
        _settingsReader = settingsReader;
        _logger = logger;
    }

    public SearchEngine Engine => SearchEngine.Google;

    // ---------------------------------------------------------------------
    // Gửi thông báo
    // ---------------------------------------------------------------------

    public async Task<SearchApiResult<string>> PublishAsync(
        string url,
        SearchNotificationType type,
        CancellationToken cancellationToken = default)
    {
        // Kiểm tra gác cổng trước MỌI thứ khác: cờ tổng rồi cờ riêng Indexing.
        SearchSettings settings = await _settingsReader.ReadAsync();
        if (!settings.CanNotify)
        {
            return SearchApiResult<string>.Blocked(settings.NotifyBlockReason);
        }

        string body = System.Text.Json.JsonSerializer.Serialize(new
        {
            url,
            type = ToApiType(type)
        });

        SearchApiResult<string> result = await SendAsync(
            () =>
            {
                // HttpRequestMessage không tái dùng được sau khi gửi →
                // mỗi lần thử tạo mới và HttpContent cũng thế.
                HttpRequestMessage request = new(HttpMethod.Post, PublishEndpoint)
                {
                    Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json")
                };
                return request;
            },
            cancellationToken);

        return result;
    }

    /// <summary>Đổi loại notification ta dùng sang giá trị API của Google.</summary>
    internal static string ToApiType(SearchNotificationType type)
    {
        return type switch
        {
            SearchNotificationType.Updated => "URL_UPDATED",
            SearchNotificationType.Deleted => "URL_DELETED",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Loại thông báo chưa có tên tương ứng trong Indexing API.")
        };
    }

    /// <summary>
    /// Gửi yêu cầu + retry 5xx / mạng cùng code path. Ôm HttpClient theo
    /// từng yêu cầu và shape lỗi giống Search Console.
    /// </summary>
    private async Task<SearchApiResult<string>> SendAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken)
    {
        // The stopwatch spans every attempt, including the retry waits, so the elapsed time on the
        // result covers the whole send and not just the last try.
        System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        int attempt = 0;

        // The loop ends only by a return or a rethrow. Each pass either returns, throws, or waits
        // and tries again, and attempt rises by one each pass, so at most MaxRetryAttempts sends
        // go out.
        while (true)
        {
            attempt++;
            try
            {
                // The token is fetched on every attempt, so a retry after a long wait still sends
                // a current token.
                string accessToken = await _tokenProvider.GetAccessTokenAsync(
                    "https://www.googleapis.com/auth/indexing", cancellationToken);

                // A client is taken from the factory on each attempt rather than kept in a field,
                // so the factory stays in charge of handler lifetime.
                HttpClient httpClient = _httpClientFactory.CreateClient(HttpClientName);
                using HttpRequestMessage request = requestFactory();
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken);
                // The body is read before the status checks, so both the success path and the
                // failure summary can use it.
                string raw = await response.Content.ReadAsStringAsync(cancellationToken);
                int code = (int)response.StatusCode;

                // The 429 check comes before the success and 5xx checks. Its exception is caught
                // by the rethrow clause below, never by the transient retry.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    throw new SearchQuotaExceededException(
                        "Google trả 429 — đã hết hạn mức báo URL (200 lượt/ngày). Dừng lượt chạy này, phần còn lại để lượt sau.");
                }

                if (response.IsSuccessStatusCode)
                {
                    // Thành công (200): body là thông tin tin báo vừa gửi — ta
                    // lưu nguyên dạng text gọn để Admin đối chiếu khi cần.
                    stopwatch.Stop();
                    return SearchApiResult<string>.Ok(GoogleSearchConsoleClient.TrimRaw(raw), code, stopwatch.ElapsedMilliseconds);
                }

                // Only 5xx is retried. A 4xx returns at once, because repeating the same request
                // cannot change the answer. On the third attempt even a 5xx returns as a failure.
                bool canRetryServer = code >= 500 && attempt < MaxRetryAttempts;
                if (!canRetryServer)
                {
                    stopwatch.Stop();
                    return SearchApiResult<string>.Fail(Summarize(raw, code), code, stopwatch.ElapsedMilliseconds);
                }

                // No catch clause handles an exception from this wait. If the token is cancelled,
                // the TaskCanceledException reaches the transient filter, and while attempts
                // remain it is caught there and another wait starts.
                await DelayBeforeRetryAsync(attempt, $"HTTP {code}", cancellationToken);
            }
            catch (SearchQuotaExceededException)
            {
                // Hết hạn mức không phải lỗi tạm thời → không retry và
                // ném nguyên kiểu ngoại lệ để phía gọi nhận ra bằng catch type.
                throw;
            }
            catch (Exception ex) when (attempt < MaxRetryAttempts && IsTransient(ex))
            {
                // Mạng chập chờn / hết giờ → thử lại cùng code path.
                await DelayBeforeRetryAsync(attempt, ex.GetType().Name, cancellationToken);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // The status code is null here because no HTTP response was received, or it could
                // not be read.
                return SearchApiResult<string>.Fail(ex.Message, null, stopwatch.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>Chờ lũy thừa 2 giây (2s → 4s) rồi cho lượt thử sau.</summary>
    private async Task DelayBeforeRetryAsync(int attempt, string reason, CancellationToken cancellationToken)
    {
        // With attempt = 1 the wait is 2 s, and with attempt = 2 it is 4 s. With MaxRetryAttempts
        // = 3 there is never a third wait, so the worst case adds 6 s of waiting.
        TimeSpan delay = TimeSpan.FromSeconds(Math.Pow(2, attempt));
        _logger.LogWarning("Indexing API lỗi tạm thời ({Reason}) lần {Attempt}/{Max}, chờ {Delay}s rồi thử lại.",
            reason, attempt, MaxRetryAttempts, delay.TotalSeconds);
        await Task.Delay(delay, cancellationToken);
    }

    private static bool IsTransient(Exception ex)
    {
        // TaskCanceledException counts as transient. It covers HttpClient timeouts, and it is also
        // what caller cancellation raises.
        return ex is HttpRequestException
               or TaskCanceledException
               or TimeoutException;
    }

    /// <summary>
    /// Đưa về dạng gọn để ghi log/lỗi. <c>message</c> của Indexing API đa
    /// số rất gọn (<c>"Permission denied. Failed to verify the URL
    /// ownership."</c>) nên chỉ lấy nó + <c>details.reason</c>, cắt ngắn.
    /// </summary>
    private static string Summarize(string raw, int statusCode)
    {
        // Until the JSON yields a message, the message stays as the raw body. A body that is not
        // JSON, or has no error.message, is therefore reported as is, trimmed and truncated.
        string message = raw;
        string reason = string.Empty;
        try
        {
            using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(raw);
            System.Text.Json.JsonElement root = document.RootElement;
            if (root.TryGetProperty("error", out System.Text.Json.JsonElement errorEl))
            {
                if (errorEl.TryGetProperty("message", out System.Text.Json.JsonElement messageEl))
                {
                    message = messageEl.GetString() ?? raw;
                }

                if (errorEl.TryGetProperty("details", out System.Text.Json.JsonElement detailsEl) &&
                    detailsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (System.Text.Json.JsonElement detail in detailsEl.EnumerateArray())
                    {
                        // Only the first details entry that has a reason is used. Later entries
                        // are ignored.
                        if (detail.TryGetProperty("reason", out System.Text.Json.JsonElement reasonEl))
                        {
                            reason = reasonEl.GetString() ?? string.Empty;
                            break;
                        }
                    }
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // giữ nguyên raw
        }

        message = message.Trim();
        if (message.Length > 900)
        {
            // For example, a 1,200-character message becomes its first 900 characters plus "…", so
            // 901 characters.
            message = message.Substring(0, 900) + "…";
        }

        // The hint is added only for 403. SERVICE_DISABLED is compared exactly and
        // case-sensitively, and any other 403 reason, or none, gets the ownership / JobPosting
        // hint.
        string hint = statusCode == 403
            ? (string.Equals(reason, "SERVICE_DISABLED", StringComparison.Ordinal)
                ? " → Indexing API chưa được bật trên project Google Cloud. Bật ở mục 'Web Search Indexing API' rồi chờ vài phút."
                : " → Thường là service account chưa được thêm làm chủ sở hữu của property trong Search Console, hoặc trang không mang dữ liệu có cấu trúc JobPosting.")
            : string.Empty;

        return $"HTTP {statusCode}: {message}{hint}";
    }
}
