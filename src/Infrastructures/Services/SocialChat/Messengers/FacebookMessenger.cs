/*
 * Connects a Facebook Page channel to the platform messenger contract. Every send, profile lookup
 * and history fetch first gets the Page access token from ReadAccessToken and returns a failure
 * without calling Facebook if that fails. Otherwise it calls IFacebookApiService with the page id
 * from ExternalChannelId and the recipient's external user id. ToSendResult converts send results,
 * supplying a fallback message when Facebook gives no error text. Capability members report quoted
 * replies, reactions, read receipts and history sync as supported for every recipient.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    /// <summary>
    /// Messenger của Fanpage qua <see cref="IFacebookApiService"/>; kênh là Page
    /// (<c>ExternalChannelId</c> = page id), người nhận là PSID.
    /// </summary>
    public class FacebookMessenger : IPlatformMessenger
    {
        private readonly IFacebookApiService _facebookApiService;
        private readonly ISecretProtector _secretProtector;
        private readonly ILogger<FacebookMessenger> _logger;
        /// <summary>
        /// Profile lookups are abandoned after 1.2 seconds.
        /// </summary>
        private static readonly TimeSpan ProfileLookupTimeout = TimeSpan.FromMilliseconds(1200);

        /// <summary>
        /// The heart carries U+FE0F, the variation selector requesting emoji presentation.
        /// </summary>
        private static readonly IReadOnlyList<string> Emojis = ["❤\uFE0F", "😆", "😮", "😢", "😡", "👍"];

        public FacebookMessenger(IFacebookApiService facebookApiService, ISecretProtector secretProtector, ILogger<FacebookMessenger> logger)
        {
            _facebookApiService = facebookApiService;
            _secretProtector = secretProtector;
            _logger = logger;
        }

        public SocialPlatform Platform => SocialPlatform.Facebook;

        /// <summary>Messenger cho phép trả lời tự do trong 24 giờ kể từ tin cuối của khách.</summary>
        public TimeSpan ReplyWindow => TimeSpan.FromHours(24);

        /// <summary>Facebook gửi sự kiện message_reads qua webhook.</summary>
        public bool SupportsReadReceipt => true;

        public bool SupportsQuotedReply(PlatformRecipient recipient) => true;

        public bool SupportsReaction(PlatformRecipient recipient) => true;

        public IReadOnlyList<string> ReactionEmojis => Emojis;

        public bool SupportsHistorySync => true;

        public async Task<SendResult> SendTextAsync(ChatChannel channel, PlatformRecipient recipient, string text, string? quotedExternalMessageId = null)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                return SendResult.Fail(error);
            }

            // An empty quoted id is turned into null, so the API receives no quote.
            var result = await _facebookApiService.SendTextAsync(accessToken!, channel.ExternalChannelId, recipient.ExternalUserId, text,
                string.IsNullOrEmpty(quotedExternalMessageId) ? null : quotedExternalMessageId);
            return ToSendResult(result);
        }

        public async Task<SendResult> SendReactionAsync(ChatChannel channel, PlatformRecipient recipient, string targetExternalMessageId, string emoji, bool isRemove)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                return SendResult.Fail(error);
            }

            var result = await _facebookApiService.SendReactionAsync(accessToken!, channel.ExternalChannelId, recipient.ExternalUserId,
                targetExternalMessageId, emoji, isRemove);
            return ToSendResult(result);
        }

        public async Task<SendResult> SendImageAsync(ChatChannel channel, PlatformRecipient recipient, string? caption, string? localImagePath, string? publicUrl)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                return SendResult.Fail(error);
            }

            string? attachmentId = null;
            // A local file is uploaded first and sent by attachment id; otherwise the public URL
            // is sent as it is.
            if (!string.IsNullOrWhiteSpace(localImagePath))
            {
                // An upload failure returns before any caption or image is sent.
                var upload = await _facebookApiService.UploadImageAsync(accessToken!, channel.ExternalChannelId, localImagePath);
                if (!upload.Success)
                {
                    return SendResult.Fail(upload.Error ?? "Không tải được ảnh lên Facebook.");
                }
                attachmentId = upload.AttachmentId;
            }
            else if (string.IsNullOrWhiteSpace(publicUrl))
            {
                // With neither a local path nor a public URL, nothing is sent to Facebook.
                return SendResult.Fail("Gửi ảnh qua Facebook cần đường dẫn tệp trên máy chủ hoặc một URL ảnh công khai.");
            }

            // A Messenger image carries no caption, so a caption goes first as its own text.
            if (!string.IsNullOrWhiteSpace(caption))
            {
                // If the caption fails, the image is not sent. If the caption succeeds and the
                // image fails, the customer has only the caption and the returned failure is the
                // image's.
                var textResult = await _facebookApiService.SendTextAsync(accessToken!, channel.ExternalChannelId, recipient.ExternalUserId, caption);
                if (!textResult.Success)
                {
                    return ToSendResult(textResult);
                }
            }

            // attachmentId is null when only publicUrl was given. When a local file was uploaded,
            // publicUrl is still passed along with the id.
            var imageResult = await _facebookApiService.SendImageAsync(accessToken!, channel.ExternalChannelId, recipient.ExternalUserId,
                attachmentId, publicUrl);
            return ToSendResult(imageResult);
        }

        public async Task<PlatformUserProfile?> TryGetUserProfileAsync(ChatChannel channel, string externalUserId)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                _logger.LogDebug("Không lấy được hồ sơ người dùng Facebook của kênh {ChannelId}: {Error}", channel.Id, error);
                return null;
            }

            // Disposing the source at the end of the method also clears its timer. Only
            // cancellation is caught below, so other API exceptions propagate.
            using var timeout = new CancellationTokenSource(ProfileLookupTimeout);
            try
            {
                var profile = await _facebookApiService.GetUserProfileAsync(accessToken!, externalUserId, timeout.Token);
                // A null profile from the API is passed on as null rather than as an empty
                // profile.
                return profile == null ? null : new PlatformUserProfile { DisplayName = profile.DisplayName, AvatarUrl = profile.AvatarUrl };
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Quá hạn chờ khi lấy hồ sơ người dùng Facebook trên kênh {ChannelId}", channel.Id);
                return null;
            }
        }

        public async Task<PlatformHistoryResult> FetchRecentMessagesAsync(ChatChannel channel, PlatformRecipient recipient, CancellationToken cancellationToken = default)
        {
            var (accessToken, error) = ReadAccessToken(channel);
            if (error != null)
            {
                // A channel without a usable token will not get one by waiting, so this is final.
                return PlatformHistoryResult.Fail(error, false);
            }

            // The caller's cancellation token reaches the history request.
            return await _facebookApiService.GetRecentMessagesAsync(accessToken!, channel.ExternalChannelId, recipient.ExternalUserId, cancellationToken);
        }

        private static SendResult ToSendResult(FacebookSendResult result)
            => result.Success
                ? SendResult.Ok(result.MessageId)
                : SendResult.Fail(result.Error ?? "Facebook từ chối tin nhắn.");

        /// <summary>
        /// Same checks as the Zalo adapter: missing, expired, then undecryptable.
        /// </summary>
        private (string?, string?) ReadAccessToken(ChatChannel channel)
        {
            if (string.IsNullOrEmpty(channel.AccessTokenEnc))
            {
                return (null, $"Kênh \"{channel.Name}\" chưa được cấp quyền — vào trang quản lý kênh bấm \"Kết nối\" trước.");
            }

            // A null TokenExpiredAt skips the expiry check. Expiry is compared with local now, and
            // a token that expires exactly now counts as expired.
            if (channel.TokenExpiredAt != null && channel.TokenExpiredAt <= DateTimeOffset.Now)
            {
                _logger.LogWarning("Kênh {ChannelId} có Page access token hết hạn lúc {ExpiredAt}", channel.Id, channel.TokenExpiredAt);
                return (null, $"Access token của kênh \"{channel.Name}\" đã hết hạn. Cần kết nối lại Page.");
            }

            // Decryption is attempted only after the two checks above pass, and an empty result is
            // reported as undecryptable.
            var token = _secretProtector.Unprotect(channel.AccessTokenEnc);
            if (string.IsNullOrEmpty(token))
            {
                return (null, $"Không giải mã được access token của kênh \"{channel.Name}\". Kết nối lại Page để lưu token mới.");
            }

            return (token, null);
        }
    }
}
