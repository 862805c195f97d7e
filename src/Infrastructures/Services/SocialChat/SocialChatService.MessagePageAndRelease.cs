/*
 * Serves one page of a conversation's messages and releases a conversation's assigned staff member
 * back to the queue. The detail path loads the conversation with the caller's visibility and
 * counts all its messages. It then optionally resolves a cursor message and returns the newest
 * page older than that cursor in chronological order. The release path validates input, loads the
 * conversation in scope and clears its assignment. It then stamps the change, records it through
 * GhiDoiNguoiAsync and sends a notification.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class SocialChatService : ISocialChatService
    {
        /// <summary>
        /// Returns null when the conversation cannot be loaded for this user; a beforeMessageId of
        /// zero or less requests the newest page.
        /// </summary>
        public async Task<ChatConversationDetail?> GetConversationDetailAsync(int conversationId, int currentUserId, int beforeMessageId, int limit)
        {
            var (conversation, visibility) = await this.LoadWithVisibilityAsync(conversationId, currentUserId, false);
            if (conversation == null)
            {
                return null;
            }
            limit = NormalizeMessageLimit(limit);
            IQueryable<ChatMessage> query = this._messageRepository.Query().Where((ChatMessage m) => m.ConversationId == conversationId);
            // The count is taken before any cursor filter, so TotalMessages covers the whole
            // conversation rather than what remains before the cursor.
            int totalMessages = await query.CountAsync();
            if (beforeMessageId > 0)
            {
                // The cursor only counts if it belongs to this conversation; an Id from another
                // conversation resolves to null.
                var cursor = await this._messageRepository.Query()
                    .Where((ChatMessage m) => m.Id == beforeMessageId && m.ConversationId == conversationId)
                    .Select((ChatMessage m) => new { m.Id, m.SentAt })
                    .FirstOrDefaultAsync();
                // An unknown cursor still returns the conversation header, with an empty message
                // list instead of null.
                if (cursor == null)
                {
                    DateTimeOffset emptyNow = DateTimeOffset.Now;
                    return new ChatConversationDetail
                    {
                        Conversation = ChatDtoMapper.ToItem(conversation, this._messengerResolver, emptyNow, await this._staffDirectory.GetNameAsync(conversation.AssignedStaffId), await this._waitingContextProvider.GetAsync([conversation], emptyNow), conversation.ChatChannel?.AssignmentMode, visibility.AllowsWrite(conversation)),
                        Messages = new List<ChatMessageItem>(),
                        TotalMessages = totalMessages
                    };
                }
                // Id breaks ties on equal SentAt: with cursor (Id 50, time T), message 49 at T is
                // included, message 51 at T is excluded, and anything before T is included.
                query = query.Where((ChatMessage m) => m.SentAt < cursor.SentAt || (m.SentAt == cursor.SentAt && m.Id < cursor.Id));
            }
            // Sorting newest first before Take selects the newest limit messages older than the
            // cursor.
            List<ChatMessage> messages = await query
                .OrderByDescending((ChatMessage m) => m.SentAt)
                .ThenByDescending((ChatMessage m) => m.Id)
                .Take(limit)
                .ToListAsync();
            // The page is flipped to oldest first; with limit 3 and fetched ids 20, 19, 18, the
            // result is 18, 19, 20.
            messages.Reverse();
            // One timestamp is shared by the mapper and the waiting-context lookup so both see the
            // same moment.
            DateTimeOffset now = DateTimeOffset.Now;
            return new ChatConversationDetail
            {
                Conversation = ChatDtoMapper.ToItem(conversation, this._messengerResolver, now, await this._staffDirectory.GetNameAsync(conversation.AssignedStaffId), await this._waitingContextProvider.GetAsync([conversation], now), conversation.ChatChannel?.AssignmentMode, visibility.AllowsWrite(conversation)),
                Messages = await this.ToMessageItemsAsync(conversationId, messages),
                TotalMessages = totalMessages
            };
        }

        public async Task<BaseResult> ReleaseConversationAsync(int conversationId, ChatReleaseReason reason, string note, int userId, string userName)
        {
            // Input is validated before any database access, and a non-null failure is returned
            // unchanged.
            BaseResult invalid = ValidateReleaseInput(reason, note);
            if (invalid != null)
            {
                return invalid;
            }
            ChatConversation conversation = await this.LoadConversationInScopeAsync(conversationId, userId, true);
            if (conversation == null)
            {
                return new BaseResult
                {
                    Result = Result.Invalid,
                    Message = "Không tìm thấy hội thoại."
                };
            }
            // A null assignee and a non-positive assignee are both rejected.
            if (!(conversation.AssignedStaffId > 0))
            {
                return new BaseResult
                {
                    Result = Result.Invalid,
                    Message = "Hội thoại đang không có ai phụ trách."
                };
            }
            // The previous assignee is captured before clearing so the notification can report who
            // lost the conversation.
            int? previousStaffId = conversation.AssignedStaffId;
            conversation.AssignedStaffId = null;
            conversation.AssignedAt = null;
            conversation.FirstResponseAt = null;
            Stamp(conversation, userId, userName);
            // The change record has no new staff, is marked manual, and carries the release reason
            // and note.
            await this.GhiDoiNguoiAsync(conversation, new ChatAssignmentChange
            {
                ConversationId = conversation.Id,
                NewStaffId = null,
                ReleaseReason = reason,
                IsAuto = false,
                ActorUserId = userId,
                ActorUserName = userName,
                Note = note
            });
            await this.NotifyAssignmentChangedAsync(conversation, previousStaffId, null, true);
            // On success Result is left at its default, and the message text depends on whether
            // the reason keeps read access.
            return new BaseResult
            {
                Message = ChatReleaseReasonRules.KeepsReadAccess(reason) ? "Đã nhả hội thoại về hàng chờ." : "Đã nhả hội thoại về hàng chờ và thu hồi quyền xem của người phụ trách cũ."
            };
        }
    }
}
