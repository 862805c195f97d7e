/*
 * Sends text, reactions and images, and fetches user profiles, through the Zalo API service for
 * one chat channel. Every public method first calls ReadAccessToken, which decrypts the channel's
 * stored token and turns a missing, expired or undecryptable token into an error message.
 * Recipients flagged anonymous go through separate anonymous send calls that take the conversation
 * id, and quoted replies and reactions are refused for them. API outcomes are mapped into
 * SendResult.Ok or SendResult.Fail, so send failures reach the caller as values.
 */
using System.Collections.Concurrent;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    public class ZaloMessenger : IPlatformMessenger
    {
        private readonly IZaloApiService _zaloApiService;
        private readonly ISecretProtector _secretProtector;
        private readonly ILogger<ZaloMessenger> _logger;
        /// <summary>
        /// Caps the profile lookup at 1.2 seconds, so a slow API answer yields null instead of
        /// holding up the caller.
        /// </summary>
        private static readonly TimeSpan ProfileLookupTimeout = TimeSpan.FromMilliseconds(1200);

        public ZaloMessenger(IZaloApiService zaloApiService, ISecretProtector secretProtector, ILogger<ZaloMessenger> logger)
        {
            _zaloApiService = zaloApiService;
            _secretProtector = secretProtector;
            _logger = logger;
        }

        public SocialPlatform Platform => SocialPlatform.Zalo;

        public TimeSpan ReplyWindow => TimeSpan.FromHours(48);

        public bool SupportsReadReceipt => false;

        /// <summary>
        /// Quoting and reactions are offered only to identified recipients; SendTextAsync and
        /// SendReactionAsync apply the same rule when they send.
        /// </summary>
        public bool SupportsQuotedReply(PlatformRecipient recipient) => !recipient.IsAnonymous;

        public bool SupportsReaction(PlatformRecipient recipient) => !recipient.IsAnonymous;

        public IReadOnlyList<string> ReactionEmojis => ZaloReactionCatalog.SupportedEmojis;

        public async Task<SendResult> SendTextAsync(ChatChannel channel, PlatformRecipient recipient, string text, string? quotedExternalMessageId = null)
        {
            // The token check runs first, so a channel without a usable token fails before any API
            // call is made.
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                return SendResult.Fail(error);
            }

            // A null or empty quote id means no quote, so anonymous recipients can still get plain
            // text.
            if (!string.IsNullOrEmpty(quotedExternalMessageId) && recipient.IsAnonymous)
            {
                return SendResult.Fail("Zalo không hỗ trợ trả lời trích dẫn với khách ẩn danh.");
            }

            // The anonymous call gets the conversation id, or an empty string when it is null; it
            // takes no quote id, which the check above guarantees is absent.
            var result = recipient.IsAnonymous
                ? await _zaloApiService.SendAnonymousTextAsync(accessToken!, recipient.ExternalUserId, recipient.ExternalConversationId ?? string.Empty, text)
                : await _zaloApiService.SendTextAsync(accessToken!, recipient.ExternalUserId, text, quotedExternalMessageId);
            return result.Success
                ? SendResult.Ok(result.MessageId)
                : SendResult.Fail(result.Error);
        }

        public async Task<SendResult> SendReactionAsync(ChatChannel channel, PlatformRecipient recipient, string targetExternalMessageId, string emoji, bool isRemove)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                return SendResult.Fail(error);
            }

            if (recipient.IsAnonymous)
            {
                return SendResult.Fail("Zalo không hỗ trợ thả biểu tượng cảm xúc với khách ẩn danh.");
            }

            var result = await _zaloApiService.SendReactionAsync(accessToken!, recipient.ExternalUserId, targetExternalMessageId, emoji, isRemove);
            return result.Success ? SendResult.Ok(result.MessageId) : SendResult.Fail(result.Error);
        }

        public async Task<SendResult> SendImageAsync(ChatChannel channel, PlatformRecipient recipient, string? caption, string? localImagePath, string? publicUrl)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                return SendResult.Fail(error);
            }

            string? attachmentId = null;
            // When a local path is given the file is uploaded first and its attachment id is sent;
            // publicUrl is still passed along with it in the calls below.
            if (!string.IsNullOrWhiteSpace(localImagePath))
            {
                var upload = await _zaloApiService.UploadImageAsync(accessToken!, localImagePath);
                if (!upload.Success)
                {
                    return SendResult.Fail(upload.Error);
                }
                attachmentId = upload.AttachmentId;
            }
            else if (string.IsNullOrWhiteSpace(publicUrl))
            {
                // Reached only when both the local path and the public URL are blank; with only a
                // URL, attachmentId stays null.
                return SendResult.Fail("Gửi ảnh qua Zalo cần đường dẫn tệp trên máy chủ hoặc một URL ảnh công khai.");
            }

            if (!recipient.IsAnonymous)
            {
                // Identified users get the caption and image in a single API call.
                var result = await _zaloApiService.SendImageAsync(accessToken!, recipient.ExternalUserId, caption, attachmentId, publicUrl);
                return result.Success ? SendResult.Ok(result.MessageId) : SendResult.Fail(result.Error);
            }

            // Anonymous recipients get the caption as a separate text message first; if that fails
            // the image is never sent, and if the image fails afterwards the caption has already
            // been delivered. The returned id is the image message's.
            var conversationId = recipient.ExternalConversationId ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(caption))
            {
                var textResult = await _zaloApiService.SendAnonymousTextAsync(accessToken!, recipient.ExternalUserId, conversationId, caption);
                if (!textResult.Success)
                {
                    return SendResult.Fail(textResult.Error);
                }
            }

            var imageResult = await _zaloApiService.SendAnonymousImageAsync(accessToken!, recipient.ExternalUserId, conversationId, attachmentId, publicUrl);
            return imageResult.Success ? SendResult.Ok(imageResult.MessageId) : SendResult.Fail(imageResult.Error);
        }

        /// <summary>
        /// Lấy hồ sơ người dùng với thời hạn chờ ngắn; quá hạn chờ thì trả về <c>null</c> thay
        /// vì chặn luồng chính.
        /// </summary>
        public async Task<PlatformUserProfile?> TryGetUserProfileAsync(ChatChannel channel, string externalUserId)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                _logger.LogDebug("Không lấy được hồ sơ người dùng Zalo của kênh {ChannelId}: {Error}", channel.Id, error);
                return null;
            }

            // The source cancels its token after ProfileLookupTimeout; the using disposes its
            // timer when the method returns.
            using var timeout = new CancellationTokenSource(ProfileLookupTimeout);
            try
            {
                var profile = await _zaloApiService.GetUserProfileAsync(accessToken!, externalUserId, timeout.Token);
                // A null profile from the API stays null; otherwise only the display name and
                // avatar URL are copied.
                return profile == null ? null : new PlatformUserProfile { DisplayName = profile.DisplayName, AvatarUrl = profile.AvatarUrl };
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is caught here; any other exception from the API call
                // propagates to the caller.
                _logger.LogDebug("Quá hạn chờ khi lấy hồ sơ người dùng Zalo trên kênh {ChannelId}", channel.Id);
                return null;
            }
        }

        /// <summary>
        /// Kiểm tra trước hạn dùng: nếu đã hết hạn thì trả lỗi thẳng.
        /// </summary>
        private (string?, string?) ReadAccessToken(ChatChannel channel)
        {
            // Checks run in order (missing, expired, undecryptable), and each returns (null,
            // message); callers use the token only when the error is null, which is why they apply
            // the null-forgiving operator.
            if (string.IsNullOrEmpty(channel.AccessTokenEnc))
            {
                return (null, $"Kênh \"{channel.Name}\" chưa được cấp quyền — vào trang quản lý kênh bấm \"Kết nối\" trước.");
            }

            // A null expiry is treated as never expiring, and an expiry equal to the current time
            // already counts as expired. DateTimeOffset comparison uses the UTC instant, so the
            // local offset of Now does not change the result.
            if (channel.TokenExpiredAt != null && channel.TokenExpiredAt <= DateTimeOffset.Now)
            {
                _logger.LogWarning("Kênh {ChannelId} có access token hết hạn lúc {ExpiredAt} — job làm mới token có thể đang hỏng", channel.Id, channel.TokenExpiredAt);
                return (null, $"Access token của kênh \"{channel.Name}\" đã hết hạn. Cần làm mới token hoặc cấp quyền lại cho ứng dụng.");
            }

            var token = _secretProtector.Unprotect(channel.AccessTokenEnc);
            // A null or empty result from Unprotect is treated as a decryption failure rather than
            // passed on as a token.
            if (string.IsNullOrEmpty(token))
            {
                return (null, $"Không giải mã được access token của kênh \"{channel.Name}\". Cấp quyền lại cho ứng dụng để lưu token mới.");
            }

            return (token, null);
        }
    }
}
