/*
 * Wraps Zalo's OAuth server and Official Account Open API behind result objects that report
 * missing input, network faults, unreadable replies and Zalo error codes as values instead of
 * exceptions. Configuration supplies the app id, secret, redirect URI and optional PKCE verifier.
 * BuildAuthorizationLink produces the consent link, and the code it yields goes to
 * ExchangeCodeAsync; that and RefreshAccessTokenAsync both funnel into PostTokenRequestAsync. Send
 * methods validate input, build anonymous-typed JSON payloads and share PostMessageAsync, while
 * the profile and OA lookups share GetJsonAsync. Success is judged from fields in the JSON body,
 * not from the HTTP status.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Cài đặt <see cref="IZaloApiService"/> gọi OAuth server và Open API OA của Zalo
	/// qua HTTP client có tên <see cref="HttpClientName"/>.
	/// </summary>
	public class ZaloApiService : IZaloApiService
	{
		/// <summary>
		/// Name passed to the client factory on every call, so any handler or timeout settings
		/// registered under this name apply to all requests here.
		/// </summary>
		public const string HttpClientName = "Zalo";

		/// <summary>
		/// Both the authorization-code exchange and the refresh flow post their forms to this
		/// single endpoint.
		/// </summary>
		private const string OAuthEndpoint = "https://oauth.zaloapp.com/v4/oa/access_token";
		private const string PermissionEndpoint = "https://oauth.zaloapp.com/v4/oa/permission";

		private const string SendMessageEndpoint = "https://openapi.zalo.me/v3.0/oa/message/cs";
		private const string SendAnonymousMessageEndpoint = "https://openapi.zalo.me/v2.0/oa/message";
		/// <summary>
		/// Holds the same URL value as the anonymous-message endpoint; reactions are distinguished
		/// only by their payload shape.
		/// </summary>
		private const string ReactionEndpoint = "https://openapi.zalo.me/v2.0/oa/message";
		private const string UploadImageEndpoint = "https://openapi.zalo.me/v2.0/oa/upload/image";
		private const string UserDetailEndpoint = "https://openapi.zalo.me/v3.0/oa/user/detail";
		private const string OaInfoEndpoint = "https://openapi.zalo.me/v2.0/oa/getoa";

		/// <summary>
		/// Giới hạn độ dài văn bản trong một tin nhắn Zalo.
		/// </summary>
		private const int MaxTextLength = 2000;

		/// <summary>
		/// Giới hạn dung lượng ảnh tải lên Open API OA.
		/// </summary>
		private const int MaxImageBytes = 1024 * 1024;

		/// <summary>
		/// Each call asks the factory for a fresh client instead of keeping one in a field, so the
		/// service holds no per-request state.
		/// </summary>
		private readonly IHttpClientFactory _httpClientFactory;
		private readonly IConfiguration _configuration;
		private readonly ILogger<ZaloApiService> _logger;

		public ZaloApiService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<ZaloApiService> logger)
		{
			_httpClientFactory = httpClientFactory;
			_configuration = configuration;
			_logger = logger;
		}

		/// <summary>
		/// These properties re-read configuration on every access, so a changed setting takes
		/// effect on the next call; a missing key becomes an empty string, which the callers treat
		/// as "not configured".
		/// </summary>
		private string AppId => _configuration.GetValue<string>("SocialChat:Zalo:AppId") ?? string.Empty;
		private string AppSecret => _configuration.GetValue<string>("SocialChat:Zalo:AppSecret") ?? string.Empty;
		private string RedirectUri => _configuration.GetValue<string>("SocialChat:Zalo:RedirectUri") ?? string.Empty;

		private string CodeVerifier => _configuration.GetValue<string>("SocialChat:Zalo:CodeVerifier") ?? string.Empty;

		/// <summary>
		/// Tạo đường dẫn cấp quyền để gửi cho admin OA; kèm code challenge khi đã cấu hình <c>code_verifier</c>.
		/// </summary>
		public ZaloAuthorizationLink BuildAuthorizationLink(string state)
		{
			// AppId is required before RedirectUri is checked, so with both missing only the AppId
			// message is returned.
			if (string.IsNullOrEmpty(AppId))
			{
				return new ZaloAuthorizationLink { Success = false, Message = "Chưa cấu hình SocialChat:Zalo:AppId." };
			}

			if (string.IsNullOrEmpty(RedirectUri))
			{
				return new ZaloAuthorizationLink { Success = false, Message = "Chưa cấu hình SocialChat:Zalo:RedirectUri — đây phải là đường dẫn công khai HTTPS trỏ về endpoint nhận callback." };
			}

			// Every query value is percent-escaped so characters such as '&' or '=' in the state
			// or redirect URI cannot split the query string.
			var url = $"{PermissionEndpoint}?app_id={Uri.EscapeDataString(AppId)}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&state={Uri.EscapeDataString(state)}";

			// Read once so both challenge variants and the HasCodeVerifier flag come from the same
			// configuration snapshot.
			var codeVerifier = CodeVerifier;

			return new ZaloAuthorizationLink
			{
				Success = true,
				Url = url,
				RedirectUri = RedirectUri,
				HasCodeVerifier = !string.IsNullOrEmpty(codeVerifier),
				CodeChallengeBase64Url = string.IsNullOrEmpty(codeVerifier) ? null : ComputeCodeChallenge(codeVerifier, urlSafe: true),
				CodeChallengeBase64 = string.IsNullOrEmpty(codeVerifier) ? null : ComputeCodeChallenge(codeVerifier, urlSafe: false),
				Message = "Gửi đường dẫn này cho admin của OA để cấp quyền."
			};
		}

		/// <summary>
		/// Tính <c>code_challenge = Base64(SHA256(code_verifier))</c>, bỏ ký tự '=' ở cuối.
		/// </summary>
		public static string ComputeCodeChallenge(string codeVerifier, bool urlSafe)
		{
			// Hashes the ASCII bytes of the verifier, the form PKCE specifies for S256; the
			// challenge sent in the link must come from the same verifier later posted by
			// ExchangeCodeAsync.
			var digest = SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier));
			// Padding is removed in both variants. For example, an encoded value ending in "=="
			// loses those two characters.
			var base64 = Convert.ToBase64String(digest).TrimEnd('=');

			if (!urlSafe)
			{
				return base64;
			}

			// Maps standard Base64 to the URL-safe alphabet, e.g. "ab+c/d" becomes "ab-c_d", so
			// the value can sit in a URL unescaped.
			return base64.Replace('+', '-').Replace('/', '_');
		}

		/// <inheritdoc/>
		public async Task<ZaloTokenResult> ExchangeCodeAsync(string code, CancellationToken cancellationToken = default)
		{
			// Blank codes are rejected before the form is built, so no request is sent for an
			// empty callback.
			if (string.IsNullOrWhiteSpace(code))
			{
				return ZaloTokenResult.Fail("Zalo không trả về authorization code.");
			}

			var form = new Dictionary<string, string>
			{
				["code"] = code,
				["app_id"] = AppId,
				["grant_type"] = "authorization_code"
			};

			var codeVerifier = CodeVerifier;

			// The verifier is added only when configured; it has to match the challenge used in
			// the authorization link or the exchange is expected to fail on Zalo's side.
			if (!string.IsNullOrEmpty(codeVerifier))
			{
				form["code_verifier"] = codeVerifier;
			}

			return await PostTokenRequestAsync(form, "đổi authorization code", cancellationToken);
		}

		/// <inheritdoc/>
		public async Task<ZaloTokenResult> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrWhiteSpace(refreshToken))
			{
				return ZaloTokenResult.Fail("Kênh chưa có refresh token — phải cấp quyền lại từ đầu.");
			}

			var form = new Dictionary<string, string>
			{
				["refresh_token"] = refreshToken,
				["app_id"] = AppId,
				["grant_type"] = "refresh_token"
			};

			return await PostTokenRequestAsync(form, "làm mới token", cancellationToken);
		}

		/// <summary>
		/// Gửi yêu cầu lên OAuth server và dịch kết quả
		/// </summary>
		private async Task<ZaloTokenResult> PostTokenRequestAsync(Dictionary<string, string> form, string operation, CancellationToken cancellationToken)
		{
			// Checked here rather than in the callers so both the exchange and the refresh paths
			// get the same configuration guard before any network call.
			if (string.IsNullOrEmpty(AppId) || string.IsNullOrEmpty(AppSecret))
			{
				return ZaloTokenResult.Fail("Chưa cấu hình SocialChat:Zalo:AppId hoặc :AppSecret.");
			}

			try
			{
				var client = _httpClientFactory.CreateClient(HttpClientName);

				using var request = new HttpRequestMessage(HttpMethod.Post, OAuthEndpoint);
				request.Content = new FormUrlEncodedContent(form);
				// The app secret travels as a custom header rather than in the form;
				// TryAddWithoutValidation skips .NET's header-name checks for this non-standard
				// name.
				request.Headers.TryAddWithoutValidation("secret_key", AppSecret);

				using var response = await client.SendAsync(request, cancellationToken);
				var body = await response.Content.ReadAsStringAsync(cancellationToken);

				// The body is parsed regardless of HTTP status; an empty or non-JSON body throws
				// JsonException and ends up in the catch below.
				using var document = JsonDocument.Parse(body);
				var root = document.RootElement;

				// Success is decided solely by a non-empty access_token, so an error reply with a
				// 200 status still goes to the failure branch.
				var accessToken = ReadString(root, "access_token");

				if (string.IsNullOrEmpty(accessToken))
				{
					var error = DescribeOAuthError(root, response.StatusCode);

					_logger.LogWarning("Zalo từ chối {ThaoTac}: {Loi}", operation, error);

					return ZaloTokenResult.Fail(error);
				}

				// The lifetime is accepted under either field name and as a string or number,
				// since ReadString turns numbers into text.
				var expires = ReadString(root, "expires_in") ?? ReadString(root, "expire_in");

				// Mặc định 90000 giây khi Zalo không trả về thời hạn hợp lệ
				var parsedExpires = int.TryParse(expires, out var expiresInSeconds) && expiresInSeconds > 0
					? expiresInSeconds
					: 90000;

				// ExpiredAt is computed from the local clock at the moment the reply is read;
				// RefreshToken may be null when Zalo omits it.
				return new ZaloTokenResult
				{
					Success = true,
					AccessToken = accessToken,
					RefreshToken = ReadString(root, "refresh_token"),
					ExpiredAt = DateTimeOffset.Now.AddSeconds(parsedExpires)
				};
			}
			catch (JsonException)
			{
				_logger.LogWarning("Phản hồi OAuth của Zalo khi {ThaoTac} không phải JSON hợp lệ", operation);

				return ZaloTokenResult.Fail("Zalo trả về phản hồi không đọc được.");
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
			{
				_logger.LogWarning(ex, "Không gọi được endpoint OAuth của Zalo khi {ThaoTac}", operation);

				return ZaloTokenResult.Fail("Không kết nối được tới máy chủ Zalo.");
			}
		}

		/// <summary>
		/// Picks the first present description field in the listed order, then prefers a non-zero
		/// numeric error code (passed with that description to ZaloErrorCatalog), then the bare
		/// description, and finally the HTTP status.
		/// </summary>
		private static string DescribeOAuthError(JsonElement root, System.Net.HttpStatusCode statusCode)
		{
			var description = ReadString(root, "error_description")
				?? ReadString(root, "error_reason")
				?? ReadString(root, "error_name")
				?? ReadString(root, "message");

			var error = ReadString(root, "error");

			// A non-numeric error such as a text code fails int.TryParse and falls through to the
			// description branch; "0" is treated as no error.
			if (!string.IsNullOrEmpty(error) && int.TryParse(error, out var errorCode) && errorCode != 0)
			{
				return ZaloErrorCatalog.Describe(errorCode, description);
			}

			if (!string.IsNullOrEmpty(description))
			{
				return $"Zalo từ chối: {description}";
			}

			return $"Zalo từ chối với mã HTTP {(int)statusCode}.";
		}

		/// <inheritdoc/>
		public async Task<ZaloSendResult> SendTextAsync(string accessToken, string recipientId, string text, string? quoteMessageId = null, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrWhiteSpace(text))
			{
				return ZaloSendResult.Fail("Nội dung tin nhắn trống.");
			}

			// Length counts UTF-16 code units, so a 2001-unit message is rejected here rather than
			// sent.
			if (text.Length > MaxTextLength)
			{
				return ZaloSendResult.Fail($"Tin nhắn dài {text.Length} ký tự, vượt giới hạn {MaxTextLength} ký tự của Zalo.");
			}

			// Two anonymous shapes are used so quote_message_id is absent from the JSON entirely
			// when no quote is given, instead of being serialized as null.
			object payload = string.IsNullOrWhiteSpace(quoteMessageId)
				? new { recipient = new { user_id = recipientId }, message = new { text = text } }
				: new { recipient = new { user_id = recipientId }, message = new { text = text, quote_message_id = quoteMessageId } };

			return await PostMessageAsync(accessToken, payload, SendMessageEndpoint, cancellationToken);
		}

		/// <inheritdoc/>
		public async Task<ZaloSendResult> SendImageAsync(string accessToken, string recipientId, string? caption, string? attachmentId, string? imageUrl, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrEmpty(attachmentId) && string.IsNullOrEmpty(imageUrl))
			{
				return ZaloSendResult.Fail("Thiếu ảnh để gửi: cần attachment_id đã tải lên hoặc đường dẫn ảnh công khai.");
			}

			// Cắt caption về giới hạn độ dài văn bản trước khi gửi
			if (caption != null && caption.Length > MaxTextLength)
			{
				// Unlike SendTextAsync, an overlong caption is cut to the first 2000 units instead
				// of failing the send.
				caption = caption[..MaxTextLength];
			}

			// When both are supplied, the uploaded attachment id wins and the URL is ignored.
			object attachment = !string.IsNullOrEmpty(attachmentId)
				? new { type = "image", attachment_id = attachmentId }
				: new { type = "image", url = imageUrl };

			var payload = new
			{
				recipient = new { user_id = recipientId },
				message = new
				{
					text = caption ?? string.Empty,
					attachment = new
					{
						type = "template",
						payload = new
						{
							template_type = "media",
							elements = new[] { attachment }
						}
					}
				}
			};

			return await PostMessageAsync(accessToken, payload, SendMessageEndpoint, cancellationToken);
		}

		/// <inheritdoc/>
		public async Task<ZaloSendResult> SendAnonymousTextAsync(string accessToken, string anonymousId, string conversationId, string text, CancellationToken cancellationToken = default)
		{
			// Recipient identity is validated before the text, so a missing id or conversation is
			// reported even if the text is also empty.
			var invalid = ValidateAnonymousRecipient(anonymousId, conversationId);

			if (invalid != null)
			{
				return invalid;
			}

			if (string.IsNullOrWhiteSpace(text))
			{
				return ZaloSendResult.Fail("Nội dung tin nhắn trống.");
			}

			if (text.Length > MaxTextLength)
			{
				return ZaloSendResult.Fail($"Tin nhắn dài {text.Length} ký tự, vượt giới hạn {MaxTextLength} ký tự của Zalo.");
			}

			var payload = new { recipient = new { anonymous_id = anonymousId, conversation = conversationId }, message = new { text = text } };

			return await PostMessageAsync(accessToken, payload, SendAnonymousMessageEndpoint, cancellationToken);
		}

		/// <inheritdoc/>
		public async Task<ZaloSendResult> SendAnonymousImageAsync(string accessToken, string anonymousId, string conversationId, string? attachmentId, string? imageUrl, CancellationToken cancellationToken = default)
		{
			var invalid = ValidateAnonymousRecipient(anonymousId, conversationId);

			if (invalid != null)
			{
				return invalid;
			}

			if (string.IsNullOrEmpty(attachmentId) && string.IsNullOrEmpty(imageUrl))
			{
				return ZaloSendResult.Fail("Thiếu ảnh để gửi: cần attachment_id đã tải lên hoặc đường dẫn ảnh công khai.");
			}

			object attachment = !string.IsNullOrEmpty(attachmentId)
				? new { type = "image", attachment_id = attachmentId }
				: new { type = "image", url = imageUrl };

			// This payload has no text field, so the anonymous image path carries no caption.
			var payload = new
			{
				recipient = new { anonymous_id = anonymousId, conversation = conversationId },
				message = new
				{
					attachment = new
					{
						type = "template",
						payload = new { template_type = "media", elements = new[] { attachment } }
					}
				}
			};

			return await PostMessageAsync(accessToken, payload, SendAnonymousMessageEndpoint, cancellationToken);
		}

		/// <inheritdoc/>
		public async Task<ZaloSendResult> SendReactionAsync(string accessToken, string recipientId, string targetMessageId, string emoji, bool isRemove, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrWhiteSpace(targetMessageId))
			{
				return ZaloSendResult.Fail("Thiếu mã tin nhắn cần thả biểu tượng cảm xúc.");
			}

			// In remove mode the emoji argument is ignored; otherwise ZaloReactionCatalog maps it,
			// and a null result means no supported icon matched.
			var icon = isRemove ? "/-remove" : ZaloReactionCatalog.ToZaloIcon(emoji);

			if (icon == null)
			{
				return ZaloSendResult.Fail("Zalo chỉ nhận sáu biểu tượng cảm xúc cố định, biểu tượng vừa chọn không nằm trong số đó.");
			}

			// Reactions are sent as a sender_action rather than a message, referencing the target
			// by react_message_id.
			var payload = new { recipient = new { user_id = recipientId }, sender_action = new { react_icon = icon, react_message_id = targetMessageId } };

			return await PostMessageAsync(accessToken, payload, ReactionEndpoint, cancellationToken);
		}

		/// <summary>
		/// Kiểm tra hội thoại ẩn danh có đủ định danh người dùng và mã hội thoại; trả về null khi hợp lệ.
		/// </summary>
		private static ZaloSendResult? ValidateAnonymousRecipient(string anonymousId, string conversationId)
		{
			if (string.IsNullOrWhiteSpace(anonymousId))
			{
				return ZaloSendResult.Fail("Hội thoại ẩn danh thiếu định danh người dùng.");
			}

			if (string.IsNullOrWhiteSpace(conversationId))
			{
				return ZaloSendResult.Fail("Hội thoại ẩn danh thiếu mã hội thoại của Zalo — không gửi được tin cho khách ẩn danh.");
			}

			// Null means valid; callers return any non-null result directly as their failure.
			return null;
		}

		/// <summary>
		/// Gửi <paramref name="payload"/> dạng JSON tới <paramref name="endpoint"/> với <paramref name="accessToken"/>
		/// và dịch kết quả Zalo trả về.
		/// </summary>
		private async Task<ZaloSendResult> PostMessageAsync(string accessToken, object payload, string endpoint, CancellationToken cancellationToken)
		{
			// An empty token stops here before any client is created or payload serialized.
			if (string.IsNullOrEmpty(accessToken))
			{
				return ZaloSendResult.Fail("Kênh chưa có access token — cần cấp quyền lại cho ứng dụng.");
			}

			try
			{
				var client = _httpClientFactory.CreateClient(HttpClientName);

				using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
				{
					Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
				};

				// The OA token goes in a custom access_token header, not an Authorization header.
				request.Headers.TryAddWithoutValidation("access_token", accessToken);

				using var response = await client.SendAsync(request, cancellationToken);
				var body = await response.Content.ReadAsStringAsync(cancellationToken);

				using var document = JsonDocument.Parse(body);
				var root = document.RootElement;

				// A missing or unparsable error field counts as 0, so a JSON reply without one is
				// treated as success.
				var error = ReadInt(root, "error") ?? 0;

				if (error != 0)
				{
					var message = ZaloErrorCatalog.Describe(error, ReadString(root, "message"));

					_logger.LogWarning("Zalo từ chối gửi tin, mã {MaLoi}", error);

					return new ZaloSendResult { Success = false, ErrorCode = error, Error = message };
				}

				// MessageId stays null when the reply has no data object or no message_id, even
				// though Success is true.
				var messageId = root.TryGetProperty("data", out var data)
					? ReadString(data, "message_id")
					: null;

				return new ZaloSendResult { Success = true, MessageId = messageId };
			}
			catch (JsonException)
			{
				_logger.LogWarning("Phản hồi gửi tin của Zalo không phải JSON hợp lệ");

				return ZaloSendResult.Fail("Zalo trả về phản hồi không đọc được.");
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
			{
				_logger.LogWarning(ex, "Không gọi được API gửi tin của Zalo");

				return ZaloSendResult.Fail("Không kết nối được tới máy chủ Zalo.");
			}
		}

		/// <inheritdoc/>
		public async Task<ZaloUploadResult> UploadImageAsync(string accessToken, string localImagePath, CancellationToken cancellationToken = default)
		{
			// File and token checks sit outside the try, so their failures return specific
			// messages rather than the generic upload error.
			if (string.IsNullOrEmpty(accessToken))
			{
				return ZaloUploadResult.Fail("Kênh chưa có access token — cần cấp quyền lại cho ứng dụng.");
			}

			var file = new FileInfo(localImagePath);

			if (!file.Exists)
			{
				return ZaloUploadResult.Fail("Không tìm thấy file ảnh để tải lên.");
			}

			// Files of exactly 1048576 bytes are allowed; one byte more is rejected before
			// reading.
			if (file.Length > MaxImageBytes)
			{
				return ZaloUploadResult.Fail($"File dài {file.Length} byte, vượt giới hạn {MaxImageBytes} byte của Zalo.");
			}

			try
			{
				var client = _httpClientFactory.CreateClient(HttpClientName);

				using var content = new MultipartFormDataContent();

				// The whole file is loaded into memory, which the size check above keeps to at
				// most 1 MiB.
				var bytes = await File.ReadAllBytesAsync(localImagePath, cancellationToken);
				using var fileContent = new ByteArrayContent(bytes);
				fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
				// The part is always named "file" and labelled as a PNG called chat.png, whatever
				// the source file's real format.
				content.Add(fileContent, "file", "chat.png");

				using var request = new HttpRequestMessage(HttpMethod.Post, UploadImageEndpoint)
				{
					Content = content
				};

				request.Headers.TryAddWithoutValidation("access_token", accessToken);

				using var response = await client.SendAsync(request, cancellationToken);
				var body = await response.Content.ReadAsStringAsync(cancellationToken);

				using var document = JsonDocument.Parse(body);
				var root = document.RootElement;

				if (ReadInt(root, "error") is int error && error != 0)
				{
					return ZaloUploadResult.Fail(ZaloErrorCatalog.Describe(error, ReadString(root, "message")));
				}

				if (!root.TryGetProperty("data", out var data))
				{
					return ZaloUploadResult.Fail("Zalo không trả về thông tin bức ảnh vừa tải lên.");
				}

				// The id is accepted under any of three field names, tried in this order.
				var attachmentId = ReadString(data, "attachment_id") ?? ReadString(data, "attachmentid") ?? ReadString(data, "token");

				if (string.IsNullOrEmpty(attachmentId))
				{
					return ZaloUploadResult.Fail("Zalo không trả về mã đính kèm (attachment_id) cho ảnh vừa tải lên.");
				}

				return new ZaloUploadResult { Success = true, AttachmentId = attachmentId };
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
			{
				_logger.LogWarning(ex, "Không tải được ảnh lên máy chủ Zalo");

				return ZaloUploadResult.Fail("Không tải được ảnh lên máy chủ Zalo.");
			}
		}

		/// <inheritdoc/>
		public async Task<ZaloUserProfile?> GetUserProfileAsync(string accessToken, string userId, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(userId))
			{
				return null;
			}

			// The user id is sent as a URL-escaped JSON object in the data query parameter, e.g.
			// {"user_id":"42"}.
			var data = Uri.EscapeDataString(JsonSerializer.Serialize(new { user_id = userId }));
			var url = $"{UserDetailEndpoint}?data={data}";

			var root = await GetJsonAsync(accessToken, url, "truy xuất chi tiết người dùng",
				cancellationToken);

			// Null covers every failure: network error, bad JSON, a non-zero Zalo error, or a
			// reply without data.
			if (root is not { } element || !element.TryGetProperty("data", out var entry))
			{
				return null;
			}

			return new ZaloUserProfile
			{
				UserId = ReadString(entry, "user_id") ?? userId,
				DisplayName = ReadString(entry, "display_name"),
				AvatarUrl = ReadString(entry, "avatar")
			};
		}

		/// <inheritdoc/>
		public async Task<ZaloOaInfo?> GetOaInfoAsync(string accessToken, CancellationToken cancellationToken = default)
		{
			if (string.IsNullOrEmpty(accessToken))
			{
				return null;
			}

			var root = await GetJsonAsync(accessToken, OaInfoEndpoint,
				"lấy thông tin OA", cancellationToken);

			if (root is not { } element || !element.TryGetProperty("data", out var entry))
			{
				return null;
			}

			// The OA id is read under either field name; without one the whole result is null,
			// since callers need the id to identify the channel.
			var oaId = ReadString(entry, "oaid") ?? ReadString(entry, "oa_id");

			if (string.IsNullOrEmpty(oaId))
			{
				return null;
			}

			return new ZaloOaInfo
			{
				OaId = oaId,
				Name = ReadString(entry, "name") ?? string.Empty,
				AvatarUrl = ReadString(entry, "avatar")
			};
		}

		/// <summary>
		/// Gửi GET đã xác thực tới Open API OA và trả về JSON gốc khi Zalo không báo lỗi.
		/// Mọi lỗi (mạng, JSON hỏng hoặc mã lỗi khác 0) chỉ được ghi log và trả về null.
		/// </summary>
		private async Task<JsonElement?> GetJsonAsync(string accessToken, string url, string operation, CancellationToken cancellationToken)
		{
			try
			{
				var client = _httpClientFactory.CreateClient(HttpClientName);

				using var request = new HttpRequestMessage(HttpMethod.Get, url);
				request.Headers.TryAddWithoutValidation("access_token", accessToken);

				using var response = await client.SendAsync(request, cancellationToken);
				var body = await response.Content.ReadAsStringAsync(cancellationToken);

				using var document = JsonDocument.Parse(body);
				var root = document.RootElement;

				var error = ReadInt(root, "error") ?? 0;

				if (error != 0)
				{
					_logger.LogWarning("Zalo từ chối {ThaoTac}, mã {MaLoi}", operation, error);
					return null;
				}

				// Clone is required because the JsonDocument is disposed when this method returns;
				// an uncloned element would refer to released memory.
				return root.Clone();
			}
			catch (Exception ex) when (ex is JsonException or HttpRequestException or TaskCanceledException)
			{
				_logger.LogWarning(ex, "Không {ThaoTac} được từ Zalo", operation);

				return null;
			}
		}

		/// <summary>
		/// Tolerates loosely typed fields: a number such as 123 comes back as "123", JSON null or a
		/// missing property as null, and objects or arrays as their raw JSON text.
		/// </summary>
		private static string? ReadString(JsonElement element, string name)
		{
			if (!element.TryGetProperty(name, out var value))
			{
				return null;
			}

			return value.ValueKind switch
			{
				JsonValueKind.String => value.GetString(),
				JsonValueKind.Number => value.ToString(),
				JsonValueKind.Undefined or JsonValueKind.Null => null,
				_ => value.ToString()
			};
		}

		/// <summary>
		/// Accepts an integer sent as either a string ("5" gives 5) or a number; fractions like
		/// 3.5, values outside the int range and other kinds yield null.
		/// </summary>
		private static int? ReadInt(JsonElement element, string name)
		{
			if (!element.TryGetProperty(name, out var value))
			{
				return null;
			}

			if (value.ValueKind == JsonValueKind.String)
			{
				return int.TryParse(value.GetString(), out var parsedString) ? parsedString : null;
			}

			if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsedInt))
			{
				return parsedInt;
			}

			return null;
		}
	}
}
