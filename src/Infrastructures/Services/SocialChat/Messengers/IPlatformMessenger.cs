using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    /// <summary>
    /// Adapter gửi tin nhắn qua từng nền tảng cho hộp chat (read-chat). Mỗi nền tảng (Zalo,
    /// Facebook, ...) tự tuân thủ quy tắc căn giờ của riêng họ qua các thuộc tính
    /// <see cref="ReplyWindow"/> và <see cref="SupportsReadReceipt"/>, đồng thời khớp người
    /// nhận bằng <see cref="PlatformRecipient"/> thay vì tham số riêng biệt cho từng nền tảng.
    /// </summary>
    public interface IPlatformMessenger
    {
        /// <summary>
        /// Key under which PlatformMessengerResolver files this adapter. If two registered adapters
        /// return the same value, the one enumerated last replaces the earlier one, so give each
        /// platform a single adapter. Adapters that do not override SupportsHistorySync and
        /// FetchRecentMessagesAsync get the interface defaults: false, and a failed
        /// PlatformHistoryResult built with false. Callers should check SupportsQuotedReply and
        /// SupportsReaction per recipient before sending. On Zalo the same channel can accept
        /// quotes and reactions for one customer and reject them for an anonymous one.
        /// </summary>
        SocialPlatform Platform { get; }

        /// <summary>
        /// Khoảng thời gian kể từ tin nhắn cuối của khách mà nền tảng còn cho phép phản hồi
        /// miễn phí. Zalo là 48 giờ.
        /// </summary>
        TimeSpan ReplyWindow { get; }

        /// <summary>
        /// Nền tảng có phát tín hiệu "đã đọc" (read receipt) mà mình đọc được qua webhook hay
        /// không.
        /// </summary>
        bool SupportsReadReceipt { get; }

        /// <summary>
        /// <paramref name="recipient"/> có hỗ trợ trích dẫn tin nhắn khi trả lời hay không.
        /// </summary>
        bool SupportsQuotedReply(PlatformRecipient recipient);

        /// <summary>
        /// <paramref name="recipient"/> có hỗ trợ thả cảm xúc (reaction) với tin nhắn hay
        /// không — Zalo chỉ mở cho người dùng đã xác định danh tính, không với khách ẩn danh.
        /// </summary>
        bool SupportsReaction(PlatformRecipient recipient);

        /// <summary>
        /// Bộ biểu tượng cảm xúc mà nền tảng chấp nhận cho reaction.
        /// </summary>
        IReadOnlyList<string> ReactionEmojis { get; }

        /// <param name="quotedExternalMessageId">
        /// Id tin nhắn cần trích dẫn trong lần trả lời này. Nếu nền tảng không hỗ trợ trích dẫn
        /// với người nhận này (<c>recipient.IsAnonymous == true</c> trên Zalo), lời gửi trả về lỗi.
        /// </param>
        Task<SendResult> SendTextAsync(ChatChannel channel, PlatformRecipient recipient, string text, string? quotedExternalMessageId = null);

        /// <summary>
        /// Thả hoặc gỡ một biểu tượng cảm xúc lên tin nhắn của khách qua API của nền tảng.
        /// Trả về lỗi với người nhận ẩn danh vì Zalo không hỗ trợ phản ứng đó.
        /// </summary>
        Task<SendResult> SendReactionAsync(ChatChannel channel, PlatformRecipient recipient, string targetExternalMessageId, string emoji, bool isRemove);

        /// <summary>
        /// Gửi một tin nhắn dạng ảnh. <paramref name="localImagePath"/> là đường dẫn tệp trên
        /// máy chủ; <paramref name="publicUrl"/> là một URL trỏ thẳng tới ảnh (dùng khi không có
        /// đường dẫn cục bộ).
        /// </summary>
        Task<SendResult> SendImageAsync(ChatChannel channel, PlatformRecipient recipient, string? caption, string? localImagePath, string? publicUrl);

        /// <summary>
        /// Lấy thông tin định danh công khai (tên hiển thị và ảnh đại diện) của người dùng này
        /// qua API của nền tảng. Trả về <c>null</c> khi kênh chưa có access_token hoặc lời gọi
        /// quá hạn chờ — người gọi tự xử lý trường hợp đó.
        /// </summary>
        Task<PlatformUserProfile?> TryGetUserProfileAsync(ChatChannel channel, string externalUserId);

        /// <summary>
        /// Nền tảng có hỗ trợ kéo lại lịch sử tin nhắn cũ qua API của hãng hay không. Mặc định
        /// <c>false</c>; có lớp con hỗ trợ mới ghi đè.
        /// </summary>
        bool SupportsHistorySync => false;

        /// <summary>
        /// Gọi API nền tảng để lấy các tin nhắn gần đây của kênh này.
        /// </summary>
        Task<PlatformHistoryResult> FetchRecentMessagesAsync(ChatChannel channel, PlatformRecipient recipient, CancellationToken cancellationToken = default) =>
            Task.FromResult(PlatformHistoryResult.Fail("Nền tảng này chưa hỗ trợ kéo lại lịch sử tin nhắn.", false));
    }
}
