/*
 * Declares the contracts for the social chat feature: setting keys for chat SLA, a conversation
 * service, a channel service, and API clients for Facebook and Zalo. Inbound traffic reaches the
 * conversation service in one of two ways. It can arrive as a whole webhook, through
 * ProcessWebhookAsync with an IWebhookParser and the request context. It can also arrive as
 * per-event calls that take a channel plus a NormalizedMessage, a delivery status or a reaction
 * update. Staff actions work on internal conversation and message ids, while the platform clients
 * work on access tokens and external ids.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Because these are const fields, their string values are compiled into each calling assembly, so
/// a changed value only takes effect where callers are rebuilt.
/// </summary>
public static class ChatSlaConfigKeys
{
    public const string Enabled = "Chat.Sla.Enabled";
    public const string RemindMinutes = "Chat.Sla.RemindMinutes";
    public const string ReclaimMinutes = "Chat.Sla.ReclaimMinutes";
}

/// <summary>
/// Methods that change state take the acting userId and userName and report through BaseResult;
/// read methods take currentUserId, which defaults to 0 and so may be omitted.
/// </summary>
public interface ISocialChatService
{
    /// <summary>
    /// Unlike the other lookups, this returns the domain ChatConversation entity rather than a DTO
    /// item.
    /// </summary>
    Task<Lada.Framework.Data.Domains.SocialChat.ChatConversation> GetOrCreateConversationAsync(Lada.Framework.Data.Domains.SocialChat.ChatChannel channel, NormalizedMessage message);
    Task<Lada.Framework.DTO.BaseResult> ReceiveExternalMessageAsync(Lada.Framework.Data.Domains.SocialChat.ChatChannel channel, NormalizedMessage message);
    Task<Lada.Framework.DTO.BaseResult> UpdateDeliveryStatusAsync(Lada.Framework.Data.Domains.SocialChat.ChatChannel channel, string externalMessageId, ChatDeliveryStatus status);
    /// <summary>
    /// Unlike UpdateDeliveryStatusAsync, this is keyed by the external user id and a watermark time
    /// instead of one external message id.
    /// </summary>
    Task<Lada.Framework.DTO.BaseResult> UpdateDeliveryStatusByWatermarkAsync(Lada.Framework.Data.Domains.SocialChat.ChatChannel channel, string externalUserId, DateTimeOffset watermark, ChatDeliveryStatus status);
    Task<Lada.Framework.DTO.BaseResult> ApplyReactionAsync(Lada.Framework.Data.Domains.SocialChat.ChatChannel channel, MessageReactionUpdate update);
    /// <summary>
    /// Outbound counterpart of ApplyReactionAsync: it names the target by internal conversation and
    /// message ids, not by channel and external ids.
    /// </summary>
    Task<Lada.Framework.DTO.BaseResult> SendReactionAsync(int conversationId, int messageId, string emoji, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> ProcessWebhookAsync(IWebhookParser parser, WebhookRequestContext context);
    Task<Lada.Framework.DTO.BaseResult> SendMessageAsync(SendChatMessageParam param, int userId, string userName);
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatConversationItem>> SearchConversationsAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param, int currentUserId = 0);
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatConversationDetail> GetConversationDetailAsync(int conversationId, int messageLimit, int currentUserId = 0);
    Task<Lada.Framework.DTO.BaseResult> MarkConversationReadAsync(int conversationId, int userId, string userName);
    Task<int> GetTotalUnreadAsync(int currentUserId = 0);
    Task<Lada.Framework.DTO.BaseResult> EnsureCanSendAsync(int conversationId, int currentUserId = 0);
    /// <summary>
    /// Returns the same ChatConversationDetail shape as GetConversationDetailAsync, but pages by
    /// beforeMessageId and limit rather than a single messageLimit.
    /// </summary>
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatConversationDetail> GetOlderMessagesAsync(int conversationId, int beforeMessageId, int limit, int currentUserId = 0);
    Task<Lada.Framework.DTO.BaseResult> LinkCustomerAsync(int conversationId, int customerId, bool writeContact, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> UnlinkCustomerAsync(int conversationId, int userId, string userName);
    /// <summary>
    /// assignedStaffId is nullable, so the signature allows a call with no staff id.
    /// </summary>
    Task<Lada.Framework.DTO.BaseResult> AssignConversationAsync(int conversationId, int? assignedStaffId, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> ChangeStatusAsync(int conversationId, ChatConversationStatus status, int userId, string userName);
    /// <summary>
    /// Release, transfer and read-access revocation all take a ChatReleaseReason and a free-text
    /// note alongside the acting user.
    /// </summary>
    Task<Lada.Framework.DTO.BaseResult> ReleaseConversationAsync(int conversationId, ChatReleaseReason reason, string note, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> TransferConversationAsync(int conversationId, int toStaffId, ChatReleaseReason reason, string note, int userId, string userName);
    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatAssignmentItem>> GetAssignmentHistoryAsync(int conversationId, int currentUserId = 0);
    Task<Lada.Framework.DTO.BaseResult> RevokeReadAccessAsync(int conversationId, int staffId, ChatReleaseReason reason, string note, int userId, string userName);
    Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatConversationItem>> SearchQueueAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param, int currentUserId = 0);
}

/// <summary>
/// Zalo's authorization link takes no arguments while Facebook's takes a userId, and both callbacks
/// carry a code and state. Facebook adds a page step: ListFacebookPagesAsync and
/// ConnectFacebookPageAsync both take the user access token and state, and the latter also takes
/// the chosen pageId.
/// </summary>
public interface IChatChannelService
{
    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatChannelItem>> GetAllAsync();
    Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatChannelItem> GetByIdAsync(int id);
    ZaloAuthorizationLink GetZaloAuthorizationLink();
    Task<Lada.Framework.DTO.BaseResult> HandleZaloCallbackAsync(string code, string oaId, string state);
    FacebookAuthorizationLink GetFacebookAuthorizationLink(int userId);
    Task<Lada.Framework.DTO.BaseResult> HandleFacebookCallbackAsync(string code, string state);
    Task<FacebookPageLookupResult> ListFacebookPagesAsync(string userAccessToken, string state, int userId);
    Task<Lada.Framework.DTO.BaseResult> ConnectFacebookPageAsync(string userAccessToken, string state, string pageId, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> ResubscribeFacebookPageAsync(int channelId);
    Task<Lada.Framework.DTO.BaseResult> SetActiveAsync(int id, bool isActive, int userId, string userName);
    Task<Lada.Framework.DTO.BaseResult> DeleteAsync(int id, int userId, string userName);
    /// <summary>
    /// Takes the remaining-lifetime threshold as a TimeSpan and returns a ChatTokenRefreshReport
    /// rather than a BaseResult.
    /// </summary>
    Task<ChatTokenRefreshReport> RefreshExpiringTokensAsync(TimeSpan remainingThreshold, CancellationToken cancellationToken = default);
}

/// <summary>
/// Send, upload, profile, history and subscribe calls take the page access token as an argument, so
/// callers must pass the right page's token on each call; only GetManagedPagesAsync and the
/// long-lived exchange take a user token.
/// </summary>
public interface IFacebookApiService
{
    FacebookAuthorizationLink BuildAuthorizationLink(string state);
    Task<FacebookTokenResult> ExchangeCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<FacebookTokenResult> ExchangeLongLivedUserTokenAsync(string userAccessToken, CancellationToken cancellationToken = default);
    Task<FacebookPagesResult> GetManagedPagesAsync(string userAccessToken, CancellationToken cancellationToken = default);
    Task<FacebookSendResult> SendTextAsync(string pageAccessToken, string pageId, string recipientId, string text, string replyToMessageId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Image sending is split in two: UploadImageAsync takes a local file path and returns a
    /// FacebookUploadResult, and SendImageAsync accepts both an attachmentId and an imageUrl.
    /// </summary>
    Task<FacebookUploadResult> UploadImageAsync(string pageAccessToken, string pageId, string localImagePath, CancellationToken cancellationToken = default);
    Task<FacebookSendResult> SendImageAsync(string pageAccessToken, string pageId, string recipientId, string attachmentId, string imageUrl, CancellationToken cancellationToken = default);
    Task<FacebookSendResult> SendReactionAsync(string pageAccessToken, string pageId, string recipientId, string targetMessageId, string emoji, bool isRemove, CancellationToken cancellationToken = default);
    Task<FacebookUserProfile> GetUserProfileAsync(string pageAccessToken, string psid, CancellationToken cancellationToken = default);
    Task<Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers.PlatformHistoryResult> GetRecentMessagesAsync(string pageAccessToken, string pageId, string psid, CancellationToken cancellationToken = default);
    Task<FacebookSubscribeResult> SubscribePageAsync(string pageAccessToken, string pageId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Calls take the access token as an argument; RefreshAccessTokenAsync renews it from a refresh
/// token, a method the Facebook client does not declare.
/// </summary>
public interface IZaloApiService
{
    ZaloAuthorizationLink BuildAuthorizationLink(string state);
    Task<ZaloTokenResult> ExchangeCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<ZaloTokenResult> RefreshAccessTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
    Task<ZaloSendResult> SendTextAsync(string accessToken, string recipientId, string text, string quoteMessageId = null, CancellationToken cancellationToken = default);
    Task<ZaloUploadResult> UploadImageAsync(string accessToken, string localImagePath, CancellationToken cancellationToken = default);
    Task<ZaloSendResult> SendImageAsync(string accessToken, string recipientId, string caption, string attachmentId, string imageUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// The anonymous variants address the user by anonymousId plus conversationId instead of a
    /// recipientId, and cover only text and images.
    /// </summary>
    Task<ZaloSendResult> SendAnonymousTextAsync(string accessToken, string anonymousId, string conversationId, string text, CancellationToken cancellationToken = default);
    Task<ZaloSendResult> SendAnonymousImageAsync(string accessToken, string anonymousId, string conversationId, string attachmentId, string imageUrl, CancellationToken cancellationToken = default);
    Task<ZaloSendResult> SendReactionAsync(string accessToken, string recipientId, string targetMessageId, string emoji, bool isRemove, CancellationToken cancellationToken = default);
    Task<ZaloUserProfile> GetUserProfileAsync(string accessToken, string userId, CancellationToken cancellationToken = default);
    Task<ZaloOaInfo> GetOaInfoAsync(string accessToken, CancellationToken cancellationToken = default);
}
