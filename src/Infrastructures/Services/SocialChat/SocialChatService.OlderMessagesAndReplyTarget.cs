/*
 * Loads older chat pages by handing the cursor and page size to the conversation-detail loader,
 * and resolves which platform message a quoted reply points at. The resolver runs its checks in
 * sequence and stops at the first one that fails, returning a failed result with a null id;
 * success is a platform id with a null Error.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class SocialChatService : ISocialChatService
    {
        /// <summary>Trang tin cũ hơn <paramref name="beforeMessageId"/>, xếp từ cũ tới mới.</summary>
        public Task<Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat.ChatConversationDetail?> GetOlderMessagesAsync(
            int conversationId, int beforeMessageId, int limit, int currentUserId = 0)
            => GetConversationDetailAsync(conversationId, currentUserId, beforeMessageId, limit);

        #region helpers

        /// <summary>Dẫn tin nhắn trả lời trích dẫn tới <c>ExternalMessageId</c> của tin được trả lời; lỗi thì trả về lý do.</summary>
        private async Task<(String? ExternalMessageId, BaseResult? Error)> ResolveReplyTargetAsync(SendChatMessageParam param, ChatConversation conversation, IPlatformMessenger messenger, PlatformRecipient recipient)
        {
            // Without a reply target this is not an error: both parts are null, so the caller
            // sends an ordinary message.
            if (param.ReplyToMessageId == null) return (null, null);

            if (param.ContentType != ChatContentType.Text)
                return (null, new BaseResult { Result = Result.Failed, Message = "Chỉ trả lời trích dẫn được bằng tin văn bản." });

            if (!messenger.SupportsQuotedReply(recipient))
                return (null, new BaseResult { Result = Result.Failed, Message = $"Hội thoại này trên nền tảng {conversation.Platform} không hỗ trợ trả lời trích dẫn." });

            // Matching the conversation id as well keeps a reply from quoting a message in another
            // conversation; only the platform id is fetched.
            var target = await _messageRepository.Query()
                .Where(m => m.Id == param.ReplyToMessageId.Value && m.ConversationId == conversation.Id)
                .Select(m => new { m.ExternalMessageId })
                .FirstOrDefaultAsync();

            if (target == null)
                return (null, new BaseResult { Result = Result.Failed, Message = "Không tìm thấy tin nhắn cần trả lời trong hội thoại này." });

            // A stored message with no platform id cannot be referenced on the platform.
            if (String.IsNullOrEmpty(target.ExternalMessageId))
                return (null, new BaseResult { Result = Result.Failed, Message = "Tin nhắn này chưa được nền tảng ghi nhận nên không trích dẫn được." });

            return (target.ExternalMessageId, null);
        }

        #endregion
    }
}
