using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Soldevel.BackEnd.Controllers.SocialChat
{
    /// <summary>
    /// Cổng nhận webhook của các kênh chat xã hội (Zalo OA, Facebook Messenger,...).
    ///
    /// Nền tảng gọi thẳng endpoint này bằng HTTP POST nên không áp ràng buộc phía trình duyệt (CORS) cũng như CSRF:
    /// - Không dùng `RequireCors(...)` — request là từ nền tảng chứ không phải trình duyệt.
    /// - Kế thừa `ControllerBase` để không bị gắn kiểm tra anti-forgery token mà nền tảng không gửi.
    /// - `[AllowAnonymous]` để bỏ qua cookie/JWT.
    /// - `[EnableRateLimiting]` gắn rõ chính sách giới hạn tần suất.
    ///
    /// Xác minh chữ ký mặc định là BẬT. Một webhook giả sẽ bị từ chối trước khi được chuyển vào service.
    /// Có thể tắt nhờ cấu hình `SocialChat:Webhook:EnforceSignature=false`, khi đó vẫn ghi log cảnh báo ở từng webhook có chữ ký không khớp.
    /// </summary>
    [Route("api/socialchat/webhook")]
    [ApiController]
    [AllowAnonymous]
    [EnableRateLimiting("socialchat-webhook")]
    public class SocialChatWebhookController : ControllerBase
    {
        /// <summary>Tiền tố đường dẫn webhook dùng chung cho cấu hình URL.</summary>
        public const string RoutePrefix = "/api/socialchat/webhook/";

        // Trần kích thước body chung cho các webhook.
        private const int MaxBodyBytes = 1024 * 1024;

        private readonly ISocialChatService _socialChatService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<SocialChatWebhookController> _logger;

        public SocialChatWebhookController(
            ISocialChatService socialChatService,
            IConfiguration configuration,
            ILogger<SocialChatWebhookController> logger)
        {
            _socialChatService = socialChatService;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Zalo OA webhook. Header num_retry cho biết Zalo đang gửi lại webhook.
        /// Trả 200 kể cả khi xử lý bị lỗi để không kích hoạt việc thử lại.
        ///
        /// Ràng buộc kích thước: 1 MB là đủ cho mọi sự kiện hợp lệ; không dùng [DisableRequestSizeLimit].
        ///
        /// Xác minh chữ ký dùng OA Secret Key khi `SocialChat:Zalo:OASecretKey` đã được cấu hình, ngược lại dùng AppSecret.
        /// </summary>
        [HttpPost("zalo")]
        [AllowAnonymous]
        [RequestSizeLimit(MaxBodyBytes)]
        public async Task<IActionResult> Zalo()
        {
            // Zalo and Facebook share one controller, but each request builds its own parser, so
            // no parser state carries over between webhooks.
            var parser = new ZaloWebhookParser();
            // The body is read once into a string up front, because signature checks and the
            // app_id check both need the exact raw text.
            var context = await ReadRequestAsync();

            // num_retry is only logged here; a retried event is still verified and processed like
            // a first delivery.
            var retry = context.Header("num_retry");
            if (!string.IsNullOrEmpty(retry))
            {
                _logger.LogInformation("Zalo gửi lại webhook lần thứ {NumRetry}", retry);
            }

            // Ưu tiên OA Secret Key nếu đã cấu hình, nếu không thì dùng AppSecret của app Zalo.
            var oaSecretKey = _configuration.GetValue<string>("SocialChat:Zalo:OASecretKey") ?? string.Empty;
            // Only one key is ever tried: the OA Secret Key when it is set, otherwise AppSecret.
            // AppSecret is never used as a fallback once an OA key exists.
            var candidateKeys = string.IsNullOrEmpty(oaSecretKey)
                ? new[] { ("AppSecret", _configuration.GetValue<string>("SocialChat:Zalo:AppSecret") ?? string.Empty) }
                : new[] { ("OASecretKey", oaSecretKey) };
            // An empty key is skipped before verification, so a missing secret counts as a
            // mismatch and never as a match. With no match, the default tuple has a null Item1.
            var matched = candidateKeys.FirstOrDefault(item => !string.IsNullOrEmpty(item.Item2) && parser.VerifySignature(context, item.Item2));
            // A non-null Item1 is the only signal of a verified signature, and the app_id check
            // further down relies on it.
            if (matched.Item1 != null)
            {
                _logger.LogInformation("Chữ ký webhook Zalo khớp bằng khoá {KeyName}", matched.Item1);
            }
            else if (EnforceSignature)
            {
                _logger.LogWarning("Từ chối webhook Zalo: chữ ký không khớp bất kỳ khoá nào đã cấu hình");
                // A 401 is only returned when enforcement is on. Every other outcome in this
                // action is a 200, so the platform sees a retry-worthy failure only for a bad
                // signature.
                return Unauthorized(new { status = "invalid_signature" });
            }
            else
            {
                // Cho phép chữ ký không khớp khi EnforceSignature=false.
                _logger.LogWarning("Chữ ký webhook Zalo không khớp khoá nào — vẫn xử lý vì SocialChat:Webhook:EnforceSignature đang tắt");
            }

            // Khi chữ ký không khớp (chỉ xảy ra lúc EnforceSignature tắt), chỉ nhận payload có app_id khớp ứng dụng đã cấu hình.
            if (matched.Item1 == null && !IsExpectedZaloApp(context.RawBody))
            {
                // This check only runs on the unverified path. It returns 200 "ignored" rather
                // than an error so that payloads from other apps are not retried.
                _logger.LogWarning("Bỏ qua webhook Zalo: app_id trong payload không khớp ứng dụng đã cấu hình");
                return Ok(new { status = "ignored" });
            }

            // Every request that reaches this point either has a matched key, or has enforcement
            // off and an app_id that matches the configured app.
            return await ProcessAsync(parser, context);
        }

        /// <summary>
        /// Bước bắt tay (Verify URL) của Facebook Messenger: trả lại hub.challenge khi hub.verify_token khớp.
        /// VerifyToken chưa cấu hình thì từ chối luôn (403).
        /// </summary>
        [HttpGet("facebook")]
        [AllowAnonymous]
        public IActionResult FacebookVerify(
            [FromQuery(Name = "hub.mode")] string mode,
            [FromQuery(Name = "hub.verify_token")] string verifyToken,
            [FromQuery(Name = "hub.challenge")] string challenge)
        {
            // If the config value is missing it becomes empty, and an empty value takes the 403
            // branch just below. An empty hub.verify_token in the request can therefore never
            // pass.
            var expectedVerifyToken = _configuration.GetValue<string>("SocialChat:Facebook:VerifyToken") ?? string.Empty;
            if (string.IsNullOrEmpty(expectedVerifyToken))
            {
                _logger.LogWarning("Từ chối bắt tay webhook Facebook: chưa cấu hình SocialChat:Facebook:VerifyToken trên máy chủ");
                return StatusCode(StatusCodes.Status403Forbidden, "verify_token_not_configured");
            }

            if (!FacebookWebhookParser.IsValidVerifyRequest(mode, verifyToken, expectedVerifyToken))
            {
                _logger.LogWarning("Từ chối bắt tay webhook Facebook: hub.mode hoặc hub.verify_token không khớp");
                return StatusCode(StatusCodes.Status403Forbidden, "invalid_verify_token");
            }

            _logger.LogInformation("Bắt tay webhook Facebook thành công");
            // The challenge is echoed back as plain text exactly as received. When it is absent,
            // an empty body is returned with 200.
            return Content(challenge ?? string.Empty, "text/plain");
        }

        /// <summary>
        /// Facebook Messenger webhook. Chữ ký X-Hub-Signature-256 được xác minh bằng App Secret.
        ///
        /// Ràng buộc kích thước: 1 MB cho mỗi lô sự kiện.
        /// </summary>
        [HttpPost("facebook")]
        [AllowAnonymous]
        [RequestSizeLimit(MaxBodyBytes)]
        public async Task<IActionResult> Facebook()
        {
            // AppId is only passed to the parser here; unlike the Zalo path, it is not checked
            // against the payload when the signature fails.
            var appId = _configuration.GetValue<string>("SocialChat:Facebook:AppId") ?? string.Empty;
            var parser = new FacebookWebhookParser(appId);
            var context = await ReadRequestAsync();

            var appSecret = _configuration.GetValue<string>("SocialChat:Facebook:AppSecret") ?? string.Empty;
            // An empty AppSecret is treated as an invalid signature without calling the parser.
            // With enforcement on, this means every Facebook POST gets a 401.
            var signatureValid = !string.IsNullOrEmpty(appSecret) && parser.VerifySignature(context, appSecret);

            if (signatureValid)
            {
                _logger.LogInformation("Chữ ký webhook Facebook khớp bằng khoá AppSecret");
            }
            else if (EnforceSignature)
            {
                _logger.LogWarning("Từ chối webhook Facebook: chữ ký X-Hub-Signature-256 không khớp");
                return Unauthorized(new { status = "invalid_signature" });
            }
            else
            {
                _logger.LogWarning("Chữ ký webhook Facebook không khớp — vẫn xử lý vì SocialChat:Webhook:EnforceSignature đang tắt");
            }

            return await ProcessAsync(parser, context);
        }

        /// <summary>
        /// This is read from configuration on every request, so toggling it takes effect without a
        /// restart. If the key is missing it defaults to true.
        /// </summary>
        private bool EnforceSignature => _configuration.GetValue<bool>("SocialChat:Webhook:EnforceSignature", true);

        /// <summary>
        /// Đọc toàn bộ body (đã bật buffering) cùng các header vào <see cref="WebhookRequestContext"/>.
        /// Đặt lại Position = 0 để phần khác vẫn đọc được body.
        /// </summary>
        private async Task<WebhookRequestContext> ReadRequestAsync()
        {
            // Bật buffering trước khi đọc để body có thể đọc lại.
            Request.EnableBuffering();
            // The position is reset before reading so the whole body is captured even if something
            // earlier in the pipeline has already read part of the buffered stream.
            Request.Body.Position = 0;

            // leaveOpen keeps Request.Body usable after the reader is disposed. Disposing it would
            // close the stream that the framework still owns.
            using var reader = new StreamReader(Request.Body, leaveOpen: true);
            var rawBody = await reader.ReadToEndAsync();
            // The position is rewound again so that later readers in the pipeline start from the
            // first byte.
            Request.Body.Position = 0;

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in Request.Headers)
            {
                // Repeated headers are joined into a single comma-separated string. Keys are
                // case-insensitive, so lookups like "num_retry" match any casing.
                headers[header.Key] = header.Value.ToString();
            }

            return new WebhookRequestContext
            {
                RawBody = rawBody,
                Headers = headers,
            };
        }

        /// <summary>
        /// Giao cho service xử lý sự kiện rồi phản hồi cho nền tảng.
        /// Trả 200 kể cả khi xử lý bị lỗi để không kích hoạt thử lại, nhưng luôn ghi log lỗi.
        /// </summary>
        private async Task<IActionResult> ProcessAsync(IWebhookParser parser, WebhookRequestContext context)
        {
            try
            {
                // Any exception here is swallowed and logged, and the response is still 200. A
                // failed event is therefore not redelivered by the platform and has to be
                // recovered from the logs.
                await _socialChatService.ProcessWebhookAsync(parser, context);
                return Ok(new { status = "ok" });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Lỗi khi xử lý webhook {Platform}", parser.Platform);
                return Ok(new { status = "error" });
            }
        }

        /// <summary>
        /// Kiểm tra <c>app_id</c> trong payload có khớp <c>SocialChat:Zalo:AppId</c> hay không.
        /// Khi thiếu cấu hình AppId, thiếu <c>app_id</c> hoặc payload không phải JSON hợp lệ thì trả false.
        /// </summary>
        private bool IsExpectedZaloApp(string rawBody)
        {
            var expectedAppId = _configuration.GetValue<string>("SocialChat:Zalo:AppId");
            if (string.IsNullOrEmpty(expectedAppId))
            {
                _logger.LogWarning("Từ chối webhook Zalo: chưa cấu hình SocialChat:Zalo:AppId nên không thể xác định payload đến từ ứng dụng nào");
                return false;
            }

            // app_id có thể là chuỗi hoặc số trong JSON.
            try
            {
                // Parse accepts any top-level JSON value. A root that is not an object makes
                // TryGetProperty throw InvalidOperationException, which this catch does not
                // handle.
                using var document = System.Text.Json.JsonDocument.Parse(rawBody);
                if (!document.RootElement.TryGetProperty("app_id", out var appIdElement))
                {
                    return false;
                }

                // Numbers are compared by their raw JSON text. For example, 123 becomes "123", but
                // 1.23e2 would not match "123".
                var actualAppId = appIdElement.ValueKind == System.Text.Json.JsonValueKind.String
                    ? appIdElement.GetString()
                    : appIdElement.ToString();
                // The comparison is ordinal and exact, so any extra whitespace or difference in
                // case in the configured AppId causes every unsigned payload to be rejected.
                return string.Equals(actualAppId, expectedAppId, StringComparison.Ordinal);
            }
            catch (System.Text.Json.JsonException)
            {
                // Payload không phải JSON hợp lệ → xem như không khớp app_id.
                return false;
            }
        }
    }
}
