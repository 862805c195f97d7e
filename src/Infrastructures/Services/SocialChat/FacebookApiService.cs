using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Cài đặt dịch vụ Facebook: gọi Facebook Login và Send API cho Fanpage qua HttpClient có đặt nền, sinh link cấp quyền, đổi mã lấy token và đăng ký webhook.
    /// </summary>
    public class FacebookApiService : IFacebookApiService
    {
        /// <summary>
        /// Tên HTTP client đặt nền trong Global.cs
        /// </summary>
        public const string HttpClientName = "Facebook";

        /// <summary>
        /// Phiên bản Graph API Facebook dùng cho toàn bộ lời gọi. Đổi tại một chỗ duy nhất.
        /// </summary>
        public const string GraphVersion = "v25.0";

        private const string GraphBase = $"https://graph.facebook.com/{GraphVersion}";
        private const string DialogBase = $"https://www.facebook.com/{GraphVersion}";

        /// <summary>
        /// Bộ quyền Facebook Messenger sẽ xin khi đăng nhập Facebook.
        /// pages_show_list: liệt kê Page — pages_messaging: nhắn tin qua Page — pages_manage_metadata: đăng ký webhook cho Page — business_management: Page thuộc doanh nghiệp
        /// </summary>
        public const string LoginScopes = "pages_show_list,pages_messaging,pages_manage_metadata,business_management";

        /// <summary>
        /// Số ký tự tối đa của một tin nhắn Messenger
        /// </summary>
        private const int MaxTextLength = 2000;

        /// <summary>
        /// Kích thước tối đa của ảnh tải lên Facebook qua multipart
        /// </summary>
        private const long MaxImageBytes = 1024 * 1024;

        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<FacebookApiService> _logger;

        /// <summary>
        /// Tên sự kiện bot đăng ký nhận trên từng Page.
        /// messages: Tin gửi tới Page — message_echoes: Tin đã được gửi từ Page
        /// message_deliveries: Báo đã nhận tin — message_reactions: Biểu tượng cảm xúc của người dùng
        /// </summary>
        public const string SubscribedFields = "messages,message_echoes,message_deliveries,message_reactions";

        /// <summary>
        /// Mã lỗi Facebook trả về khi không cho đọc hồ sơ người dùng
        /// </summary>
        private const int ProfileDeniedCode = 100;
        private const int ProfileDeniedSubCode = 33;

        public FacebookApiService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<FacebookApiService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _logger = logger;
        }

        private string AppId => _configuration.GetValue<string>("SocialChat:Facebook:AppId") ?? string.Empty;

        private string AppSecret => _configuration.GetValue<string>("SocialChat:Facebook:AppSecret") ?? string.Empty;

        private string RedirectUri => _configuration.GetValue<string>("SocialChat:Facebook:RedirectUri") ?? string.Empty;

        private string LoginConfigId => _configuration.GetValue<string>("SocialChat:Facebook:LoginConfigId") ?? string.Empty;

        /// <summary>
        /// Dựng link cấp quyền Facebook
        /// <para>
        /// Nếu đã cấu hình SocialChat:Facebook:LoginConfigId thì dùng cấu hình đăng nhập qua <c>config_id</c>.
        /// Còn không thì dùng dialog OAuth với bộ quyền truyền qua <c>scope</c>.
        /// </para>
        /// </summary>
        public FacebookAuthorizationLink BuildAuthorizationLink(string state)
        {
            // Every missing setting is collected before returning, so the message names both keys
            // at once instead of reporting them one at a time.
            var missing = new List<string>();
            if (string.IsNullOrEmpty(AppId)) missing.Add("SocialChat:Facebook:AppId");
            if (string.IsNullOrEmpty(RedirectUri)) missing.Add("SocialChat:Facebook:RedirectUri");
            if (missing.Count > 0)
            {
                return new FacebookAuthorizationLink
                {
                    Success = false,
                    Message = "Máy chủ chưa cấu hình " + string.Join(" và ", missing)
                        + " nên chưa dựng được đường cấp quyền Facebook. Vẫn kết nối được bằng cách dán user access token."
                };
            }

            // Read once into a local so the URL branch and the returned flags see the same value
            // even if configuration reloads between reads.
            var configId = LoginConfigId;
            var url = $"{DialogBase}/dialog/oauth"
                + $"?client_id={Uri.EscapeDataString(AppId)}"
                + $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}"
                + $"&state={Uri.EscapeDataString(state)}"
                + "&response_type=code";
            // config_id and scope are mutually exclusive: with a login configuration the
            // permissions come from that configuration, so LoginScopes is sent only when no config
            // id is set.
            if (string.IsNullOrEmpty(configId))
            {
                url += "&scope=" + Uri.EscapeDataString(LoginScopes);
                //Xin lại quyền cho cả tài khoản đã lỡ cấp ít quyền hơn trước đó
                url += "&auth_type=rerequest";
            }
            else
            {
                //Cấu hình đăng nhập đã chứa bộ quyền nên không truyền scope
                url += "&config_id=" + Uri.EscapeDataString(configId);
            }

            return new FacebookAuthorizationLink
            {
                Success = true,
                Url = url,
                State = state,
                RedirectUri = RedirectUri,
                UsesBusinessLogin = !string.IsNullOrEmpty(configId),
                Scopes = string.IsNullOrEmpty(configId) ? LoginScopes : null,
            };
        }

        /// <summary>
        /// Đổi mã cấp quyền lấy user access token qua <c>GET oauth/access_token</c>
        /// </summary>
        public async Task<FacebookTokenResult> ExchangeCodeAsync(string code, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(code))
                return FacebookTokenResult.Fail("Facebook không gửi kèm mã cấp quyền.");
            if (string.IsNullOrEmpty(AppId) || string.IsNullOrEmpty(AppSecret))
                return FacebookTokenResult.Fail("Chưa cấu hình SocialChat:Facebook:AppId và SocialChat:Facebook:AppSecret trên máy chủ.");
            if (string.IsNullOrEmpty(RedirectUri))
                return FacebookTokenResult.Fail("Chưa cấu hình SocialChat:Facebook:RedirectUri trên máy chủ.");

            var url = $"{GraphBase}/oauth/access_token"
                + $"?client_id={Uri.EscapeDataString(AppId)}"
                + $"&client_secret={Uri.EscapeDataString(AppSecret)}"
                + $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}"
                + $"&code={Uri.EscapeDataString(code)}";
            var (root, message, _) = await GetJsonAsync(url, null, "đổi mã cấp quyền lấy token", cancellationToken);
            if (root is null)
                return FacebookTokenResult.Fail(message ?? "Không đổi được mã cấp quyền lấy token.");

            var accesstoken = ReadString(root.Value, "access_token");
            if (string.IsNullOrEmpty(accesstoken))
                return FacebookTokenResult.Fail("Facebook không trả về access_token.");

            var expiresIn = ReadLong(root.Value, "expires_in");
            return new FacebookTokenResult
            {
                Success = true,
                AccessToken = accesstoken,
                ExpiredAt = expiresIn is > 0 ? DateTimeOffset.Now.AddSeconds(expiresIn.Value) : null,
            };
        }

        /// <summary>
        /// Đổi user access token ngắn hạn sang dài hạn.
        /// User access token nhận qua đường cấp quyền chỉ sống khoảng hai giờ; đổi sang dài hạn để không phải đăng nhập lại.
        /// </summary>
        public async Task<FacebookTokenResult> ExchangeLongLivedUserTokenAsync(string userAccessToken, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(userAccessToken))
                return FacebookTokenResult.Fail("Chưa dán user access token của Facebook.");
            if (string.IsNullOrEmpty(AppId) || string.IsNullOrEmpty(AppSecret))
                return FacebookTokenResult.Fail("Chưa cấu hình SocialChat:Facebook:AppId và SocialChat:Facebook:AppSecret trên máy chủ.");

            var url = "https://graph.facebook.com/" + GraphVersion + "/oauth/access_token"
                + "?grant_type=fb_exchange_token"
                + "&client_id=" + Uri.EscapeDataString(AppId)
                + "&client_secret=" + Uri.EscapeDataString(AppSecret)
                + "&fb_exchange_token=" + Uri.EscapeDataString(userAccessToken);
            var (root, message, _) = await GetJsonAsync(url, null, "đổi token dài hạn", cancellationToken);
            if (root is null)
                return FacebookTokenResult.Fail(message ?? "Không đổi được token dài hạn.");

            var accessToken = ReadString(root.Value, "access_token");
            if (string.IsNullOrEmpty(accessToken))
                return FacebookTokenResult.Fail("Facebook không trả về access_token.");

            // Same expiry rule as the code exchange: only a positive expires_in produces an
            // ExpiredAt.
            var expiresIn = ReadLong(root.Value, "expires_in");
            return new FacebookTokenResult
            {
                Success = true,
                AccessToken = accessToken,
                ExpiredAt = expiresIn is > 0 ? DateTimeOffset.Now.AddSeconds(expiresIn.Value) : null,
            };
        }

        /// <summary>
        /// Lấy danh sách Page mà người dùng quản lý, mỗi Page kèm Page access token.
        /// </summary>
        public async Task<FacebookPagesResult> GetManagedPagesAsync(string userAccessToken, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(userAccessToken))
                return FacebookPagesResult.Fail("Chưa dán user access token của Facebook.");

            // The picture field is requested as picture{url} with braces percent-encoded; the
            // response nests it as picture.data.url, read below. Only the first 100 Pages are
            // fetched; later pages of results are not followed.
            var url = $"{GraphBase}/me/accounts?fields=id,name,access_token,category,picture%7Burl%7D&limit=100";
            var (root, message, _) = await GetJsonAsync(url, userAccessToken, "lấy danh sách Page", cancellationToken);
            if (root is null)
                return FacebookPagesResult.Fail(message ?? "Không lấy được danh sách Page.");

            if (!root.Value.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                return FacebookPagesResult.Fail("Facebook không trả về danh sách Page nào.");

            var pages = new List<FacebookPage>();
            foreach (var item in data.EnumerateArray())
            {
                var id = ReadString(item, "id");
                // Entries without an id are skipped, so the returned list can be shorter than the
                // array Facebook sent.
                if (string.IsNullOrEmpty(id)) continue;
                pages.Add(new FacebookPage
                {
                    Id = id,
                    Name = ReadString(item, "name") ?? string.Empty,
                    AccessToken = ReadString(item, "access_token"),
                    AvatarUrl = ReadString(GetObject(GetObject(item, "picture"), "data"), "url"),
                });
            }
            return new FacebookPagesResult { Success = true, Pages = pages };
        }

        /// <summary>
        /// Gửi tin văn bản cho khách qua <c>POST /{page-id}/messages</c>.
        /// </summary>
        public async Task<FacebookSendResult> SendTextAsync(
            string pageAccessToken, string pageId, string recipientId, string text,
            string? replyToMessageId = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(text))
                return FacebookSendResult.Fail("Nội dung tin nhắn trống.");
            // The limit compares string.Length, which counts UTF-16 code units, so an emoji
            // outside the basic plane uses two of the 2000.
            if (text.Length > MaxTextLength)
                return FacebookSendResult.Fail($"Tin nhắn dài {text.Length} ký tự, vượt giới hạn {MaxTextLength} ký tự của Facebook Messenger.");

            // Two anonymous shapes keep reply_to out of the JSON entirely when there is no reply
            // target, instead of serialising it as null.
            object payload = string.IsNullOrWhiteSpace(replyToMessageId)
                ? new
                {
                    recipient = new { id = recipientId },
                    messaging_type = "RESPONSE",
                    message = new { text },
                }
                : new
                {
                    recipient = new { id = recipientId },
                    messaging_type = "RESPONSE",
                    message = new { text },
                    reply_to = new { mid = replyToMessageId },
                };
            return await PostMessageAsync(pageAccessToken, pageId, payload, cancellationToken);
        }

        /// <summary>
        /// Gửi ảnh theo <c>attachment_id</c> hoặc URL công khai.
        /// </summary>
        public async Task<FacebookSendResult> SendImageAsync(
            string pageAccessToken, string pageId, string recipientId,
            string? attachmentId, string? imageUrl, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(attachmentId) && string.IsNullOrEmpty(imageUrl))
                return FacebookSendResult.Fail("Thiếu ảnh để gửi: cần attachment_id đã tải lên hoặc đường dẫn ảnh công khai.");

            // attachmentId wins when both are given; the URL is only used when no attachment id
            // was supplied.
            object payload = !string.IsNullOrEmpty(attachmentId)
                ? new { attachment_id = attachmentId }
                : new { url = imageUrl, is_reusable = true };
            var data = new
            {
                recipient = new { id = recipientId },
                messaging_type = "RESPONSE",
                message = new
                {
                    attachment = new { type = "image", payload },
                },
            };
            return await PostMessageAsync(pageAccessToken, pageId, data, cancellationToken);
        }

        /// <summary>
        /// Thả hoặc gỡ biểu tượng cảm xúc lên tin nhắn <c>POST /{page-id}/messages</c> kiểu <c>react</c>/<c>unreact</c>.
        /// </summary>
        public async Task<FacebookSendResult> SendReactionAsync(
            string pageAccessToken, string pageId, string recipientId,
            string targetMessageId, string? emoji, bool isRemove,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(targetMessageId))
                return FacebookSendResult.Fail("Thiếu mã tin nhắn cần thả biểu tượng cảm xúc.");
            // The emoji is required only when adding a reaction; removal sends no reaction field.
            if (!isRemove && string.IsNullOrWhiteSpace(emoji))
                return FacebookSendResult.Fail("Thiếu biểu tượng cảm xúc cần thả.");

            object payload = isRemove
                ? new { recipient = new { id = recipientId }, sender_action = "unreact", payload = new { message_id = targetMessageId } }
                : new { recipient = new { id = recipientId }, sender_action = "react", payload = new { message_id = targetMessageId, reaction = emoji } };
            return await PostMessageAsync(pageAccessToken, pageId, payload, cancellationToken);
        }

        private async Task<FacebookSendResult> PostMessageAsync(
            string pageAccessToken, string pageId, object payload, CancellationToken cancellationToken)
        {
            // Token and Page id are checked here so that all three send methods share the same
            // failure messages.
            if (string.IsNullOrEmpty(pageAccessToken))
                return FacebookSendResult.Fail("Kênh chưa có Page access token — cần kết nối lại Page.");
            if (string.IsNullOrEmpty(pageId))
                return FacebookSendResult.Fail("Kênh chưa có định danh Page.");

            try
            {
                var client = _httpClientFactory.CreateClient(HttpClientName);
                using var request = new HttpRequestMessage(
                    HttpMethod.Post, $"{GraphBase}/{pageId}/messages");
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pageAccessToken);

                using var response = await client.SendAsync(request, cancellationToken);
                // The body is parsed whatever the HTTP status, because Facebook reports refusals
                // as an "error" object in the JSON body; TryReadError decides success, not the
                // status code.
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (TryReadError(root, out var failure))
                {
                    _logger.LogWarning("Facebook từ chối gửi tin, mã {MaLoi}/{MaPhu}", failure.Code, failure.SubCode);
                    return new FacebookSendResult
                    {
                        Success = false,
                        ErrorCode = failure.Code,
                        ErrorSubCode = failure.SubCode,
                        Error = FacebookErrorCatalog.Describe(failure.Code, failure.SubCode, failure.Message),
                    };
                }
                // A response with no error is treated as sent even if message_id is missing, in
                // which case MessageId is null.
                return new FacebookSendResult { Success = true, MessageId = ReadString(root, "message_id") };
            }
            catch (JsonException)
            {
                _logger.LogWarning("Phản hồi gửi tin của Facebook không phải JSON hợp lệ");
                return FacebookSendResult.Fail("Facebook trả về phản hồi không đọc được.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning(ex, "Không gọi được API gửi tin của Facebook");
                return FacebookSendResult.Fail("Không kết nối được tới máy chủ Facebook.");
            }
        }

        /// <summary>
        /// Đăng ký Page nhận webhook <c>POST /{page-id}/subscribed_apps</c>.
        /// </summary>
        public async Task<FacebookSubscribeResult> SubscribePageAsync(string pageAccessToken, string pageId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(pageAccessToken))
                return FacebookSubscribeResult.Fail("Kênh chưa có Page access token — cần kết nối lại Page.");
            if (string.IsNullOrEmpty(pageId))
                return FacebookSubscribeResult.Fail("Kênh chưa có định danh Page.");

            try
            {
                var client = _httpClientFactory.CreateClient(HttpClientName);
                //Đăng ký app trên Page kèm các sự kiện bot cần nhận
                using var request = new HttpRequestMessage(
                    HttpMethod.Post, $"{GraphBase}/{pageId}/subscribed_apps?subscribed_fields={SubscribedFields}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pageAccessToken);

                using var response = await client.SendAsync(request, cancellationToken);
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                if (TryReadError(root, out var failure))
                {
                    _logger.LogWarning("Facebook từ chối đăng ký webhook cho Page {PageId}, mã {MaLoi}/{MaPhu}", pageId, failure.Code, failure.SubCode);
                    return FacebookSubscribeResult.Fail(FacebookErrorCatalog.Describe(failure.Code, failure.SubCode, failure.Message));
                }

                // A reply without an error is still rejected unless it carries a boolean true
                // "success"; a string "true" does not count.
                var confirmed = root.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True;
                if (!confirmed)
                {
                    _logger.LogWarning("Đăng ký webhook cho Page {PageId} trả phản hồi không xác nhận thành công", pageId);
                    return FacebookSubscribeResult.Fail("Facebook không xác nhận việc đăng ký webhook.");
                }
                return new FacebookSubscribeResult
                {
                    Success = true,
                };
            }
            catch (JsonException)
            {
                _logger.LogWarning("Phản hồi đăng ký webhook của Facebook không phải JSON hợp lệ");
                return FacebookSubscribeResult.Fail("Facebook trả về phản hồi không đọc được.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning(ex, "Không gọi được API đăng ký webhook của Facebook");
                return FacebookSubscribeResult.Fail("Không kết nối được tới máy chủ Facebook.");
            }
        }

        /// <summary>
        /// Tải tệp ảnh lên Facebook <c>POST /{page-id}/message_attachments</c> dạng multipart.
        /// <para>
        /// Ảnh được gửi theo <c>multipart/form-data</c>.
        /// Mã trả về dùng để gửi tin bằng <c>attachment_id</c>.
        /// </para>
        /// </summary>
        public async Task<FacebookUploadResult> UploadImageAsync(string pageAccessToken, string pageId, string localImagePath, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(pageAccessToken))
                return FacebookUploadResult.Fail("Kênh chưa có Page access token — cần kết nối lại Page.");
            // The existence check and the later read are separate, so a file removed in between
            // surfaces as an IOException, caught below.
            if (string.IsNullOrWhiteSpace(localImagePath) || !File.Exists(localImagePath))
                return FacebookUploadResult.Fail("Không tìm thấy tệp ảnh trên máy chủ.");

            var fileInfo = new FileInfo(localImagePath);
            // Size is checked before reading so files over 1 MB (1048576 bytes) are never loaded
            // into memory; for example 1572864 bytes reports 1536 KB against a 1024 KB limit.
            if (fileInfo.Length > MaxImageBytes)
                return FacebookUploadResult.Fail($"Ảnh nặng {fileInfo.Length / 1024} KB, vượt giới hạn {MaxImageBytes / 1024} KB.");

            var extension = fileInfo.Extension.ToLowerInvariant();
            try
            {
                var client = _httpClientFactory.CreateClient(HttpClientName);
                using var content = new MultipartFormDataContent();
                //Phần message khai báo tệp đính kèm là ảnh dùng lại được
                content.Add(new StringContent(JsonSerializer.Serialize(new { attachment = new { type = "image", payload = new { is_reusable = true } } }), Encoding.UTF8), "message");
                var bytes = await File.ReadAllBytesAsync(localImagePath, cancellationToken);
                var file = new ByteArrayContent(bytes);
                // Extension was lowercased above, so ".PNG" still maps to image/png.
                file.Headers.ContentType = new MediaTypeHeaderValue(ResolveImageMediaType(extension));
                content.Add(file, "filedata", fileInfo.Name);

                using var request = new HttpRequestMessage(HttpMethod.Post, $"{GraphBase}/{pageId}/message_attachments");
                request.Content = content;
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", pageAccessToken);

                using var response = await client.SendAsync(request, cancellationToken);
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;
                if (TryReadError(root, out var failure))
                    return FacebookUploadResult.Fail(FacebookErrorCatalog.Describe(failure.Code, failure.SubCode, failure.Message));

                var attachmentId = ReadString(root, "attachment_id");
                if (string.IsNullOrEmpty(attachmentId))
                    return FacebookUploadResult.Fail("Facebook không trả về attachment_id cho ảnh vừa tải lên.");
                return new FacebookUploadResult { Success = true, AttachmentId = attachmentId };
            }
            catch (JsonException)
            {
                return FacebookUploadResult.Fail("Facebook trả về phản hồi không đọc được.");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                _logger.LogWarning(ex, "Không tải được ảnh lên Facebook");
                return FacebookUploadResult.Fail("Không tải được ảnh lên máy chủ Facebook.");
            }
        }

        /// <summary>
        /// Chọn kiểu MIME theo phần mở rộng của tệp ảnh. Phần mở rộng khác thì dùng <c>image/jpeg</c>.
        /// </summary>
        private static string ResolveImageMediaType(string extension) => extension switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/jpeg",
        };

        /// <summary>
        /// Lấy hồ sơ tên/ảnh đại diện của người nhắn tin qua: <c>GET /{psid}?fields=name,first_name,last_name,profile_pic</c>.
        /// <para>
        /// Nếu Facebook từ chối với lỗi <c>(#100, subcode 33)</c> thì thử tra tên qua hội thoại của Page.
        /// Nếu không lấy được hồ sơ thì trả <c>null</c>.
        /// </para>
        /// </summary>
        public async Task<FacebookUserProfile?> GetUserProfileAsync(string pageAccessToken, string psid, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(pageAccessToken) || string.IsNullOrEmpty(psid)) return null;

            var url = $"{GraphBase}/{Uri.EscapeDataString(psid)}?fields=name,first_name,last_name,profile_pic";
            var (root, _, failure) = await GetJsonAsync(url, pageAccessToken, "truy xuất hồ sơ người dùng", cancellationToken);
            if (root is null)
                return failure is (ProfileDeniedCode, ProfileDeniedSubCode)
                    ? await GetNameFromConversationAsync(pageAccessToken, psid, cancellationToken)
                    : null;

            var name = ReadString(root.Value, "name");
            if (string.IsNullOrWhiteSpace(name))
                name = string.Join(' ', new[] { ReadString(root.Value, "first_name"), ReadString(root.Value, "last_name") }
                    .Where(x => !string.IsNullOrWhiteSpace(x))).Trim();

            return new FacebookUserProfile
            {
                UserId = ReadString(root.Value, "id") ?? psid,
                DisplayName = string.IsNullOrWhiteSpace(name) ? null : name,
                AvatarUrl = ReadString(root.Value, "profile_pic"),
            };
        }

        /// <summary>
        /// Lấy tên người nhắn tin qua hội thoại của Page: <c>GET me/conversations?platform=messenger&amp;user_id={psid}&amp;fields=participants{id,name}</c>.
        /// <para>
        /// Dùng khi <c>GET /{psid}</c> bị từ chối với lỗi <c>(#100, subcode 33)</c>.
        /// </para>
        /// <para>
        /// Trả về <c>null</c> nếu không tìm được tên.
        /// </para>
        /// </summary>
        private async Task<FacebookUserProfile?> GetNameFromConversationAsync(string pageAccessToken, string psid, CancellationToken cancellationToken)
        {
            var url = $"{GraphBase}/me/conversations?platform=messenger&user_id={Uri.EscapeDataString(psid)}&fields={Uri.EscapeDataString("participants{id,name}")}";
            var (root, _, _) = await GetJsonAsync(url, pageAccessToken, "tra tên khách qua hội thoại", cancellationToken);
            if (root is null) return null;

            var data = GetObject(root.Value, "data");
            if (data.ValueKind != JsonValueKind.Array) return null;

            foreach (var conversation in data.EnumerateArray())
            {
                var participants = GetObject(GetObject(conversation, "participants"), "data");
                if (participants.ValueKind != JsonValueKind.Array) continue;
                foreach (var participant in participants.EnumerateArray())
                {
                    // The conversation lists both the Page and the customer as participants, so
                    // only the entry whose id equals the psid is taken.
                    if (ReadString(participant, "id") != psid) continue;
                    var name = ReadString(participant, "name")?.Trim();
                    if (!string.IsNullOrEmpty(name))
                        return new FacebookUserProfile { UserId = psid, DisplayName = name, AvatarUrl = null };
                }
            }
            return null;
        }

        /// <summary>
        /// Kéo lịch sử hội thoại gần đây với khách qua Conversations API của Page.
        /// </summary>
        public async Task<PlatformHistoryResult> GetRecentMessagesAsync(string pageAccessToken, string pageId, string psid, CancellationToken cancellationToken = default)
        {
            const string messageFields = "id,message,from,created_time,sticker,attachments{mime_type,name,file_url,image_data,video_data}";
            var url = $"{GraphBase}/me/conversations?platform=messenger&user_id={Uri.EscapeDataString(psid)}"
                + $"&fields={Uri.EscapeDataString("messages.limit(20){" + messageFields + "}")}";
            var (root, message, failure) = await GetJsonAsync(url, pageAccessToken, "kéo lịch sử hội thoại", cancellationToken);
            if (root is null)
            {
                // A null failure means the call never got an answer or the reply was not JSON;
                // codes 4, 32 and 613 are rate-limit style refusals. All of these are flagged as
                // denied so the caller can treat the history as temporarily unavailable rather
                // than absent.
                bool denied = failure is null or (4, _) or (32, _) or (613, _);
                return PlatformHistoryResult.Fail(message ?? "Không kéo được lịch sử hội thoại từ Facebook.", denied);
            }
            // The Page id and psid are passed so the reader can tell which side sent each message.
            return PlatformHistoryResult.Ok(FacebookHistoryReader.Parse(root.Value, pageId, psid));
        }

        /// <summary>
        /// Gửi yêu cầu <c>GET</c> tới Graph API, kèm token nếu có.
        /// <para>
        /// Khi Facebook trả lỗi thì ghi log và trả mô tả lỗi cùng mã lỗi/mã phụ.
        /// Khi không gọi được hoặc phản hồi không phải JSON thì trả thông báo lỗi, không kèm mã lỗi.
        /// Trả <c>(root, message, failure)</c> — <c>root</c> là <c>null</c> nếu thất bại.
        /// </para>
        /// </summary>
        private async Task<(JsonElement? Root, string? Message, (int Code, int SubCode)? Failure)> GetJsonAsync(string url, string? accessToken, string operation, CancellationToken cancellationToken)
        {
            try
            {
                var client = _httpClientFactory.CreateClient(HttpClientName);
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Calls without a token, such as the code exchange whose credentials are in the
                // query string, send no Authorization header.
                if (!string.IsNullOrEmpty(accessToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                using var response = await client.SendAsync(request, cancellationToken);
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                using var doc = JsonDocument.Parse(raw);
                if (TryReadError(doc.RootElement, out var failure))
                {
                    _logger.LogWarning("Facebook từ chối {ThaoTac}, mã {MaLoi}/{MaPhu}", operation, failure.Code, failure.SubCode);
                    return (null, FacebookErrorCatalog.Describe(failure.Code, failure.SubCode, failure.Message), (failure.Code, failure.SubCode));
                }
                // Clone detaches the element from the JsonDocument, which is disposed when this
                // method returns; returning RootElement without it would leave the caller reading
                // a disposed buffer.
                return (doc.RootElement.Clone(), null, null);
            }
            catch (Exception ex) when (ex is JsonException or HttpRequestException or TaskCanceledException)
            {
                _logger.LogWarning(ex, "Không {ThaoTac} được từ Facebook", operation);
                return (null, $"Không {operation} được từ Facebook.", null);
            }
        }

        /// <summary>
        /// Đọc lỗi từ cấu trúc <c>{"error": {"message": ..., "code": ..., "error_subcode": ...}}</c>. Không có lỗi thì trả <c>false</c>.
        /// </summary>
        private static bool TryReadError(JsonElement root, out (int Code, int SubCode, string? Message) failure)
        {
            failure = default;
            // Only an object-valued "error" property counts as a failure; a string or array
            // "error", or a non-object root such as a bare array, is treated as success.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object)
                return false;
            // Missing or non-numeric code and subcode become 0, so a caller matching on (100, 33)
            // never matches an error body that lacks them. A code beyond the int range is
            // truncated by the cast.
            failure = ((int)(ReadLong(error, "code") ?? 0), (int)(ReadLong(error, "error_subcode") ?? 0), ReadString(error, "message"));
            return true;
        }

        private static JsonElement GetObject(JsonElement parent, string name)
        {
            if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
                return default;
            return value;
        }

        private static string? ReadString(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty(name, out var value)) return null;
            // Numbers and any other kind are returned as their JSON text, so numeric ids come back
            // as strings; explicit null yields null.
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.ToString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => value.ToString(),
            };
        }

        private static long? ReadLong(JsonElement element, string name)
        {
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty(name, out var value)) return null;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
            // Numbers sent as strings, such as "5183944", are also accepted; anything else gives
            // null.
            if (value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number)) return number;
            return null;
        }
    }
}
