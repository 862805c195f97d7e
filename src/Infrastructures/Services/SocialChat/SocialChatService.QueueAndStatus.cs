using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Hội thoại mạng xã hội — Đang xử lý / Đang chờ / Hoàn thành / Xếp hàng.
    /// Tách khỏi class chính để tập trung nghiệp vụ gán người, trả tin hàng đợi, tiếp quản, lịch sử.
    /// </summary>
    public partial class SocialChatService
    {
        /// <summary>
        /// Tìm hội thoại trong hàng đợi — hội thoại chưa gán nhân viên.
        /// Chỉ lấy hội thoại mà người dùng hiện tại được phép ghi theo quyền hạn hàng đợi; cũ nhất lên trước.
        /// </summary>
        public async Task<SmartTableResult<ChatConversationItem>> SearchQueueAsync(SmartTableParam param, int currentUserId = 0)
        {
            // Queue visibility comes from ResolveForQueueAsync, not ResolveAsync. The scope for
            // unassigned chats can differ from the scope used for opening a single chat.
            ChatVisibility quyen = await _visibilityResolver.ResolveForQueueAsync(currentUserId);

            IQueryable<ChatConversation> q = _conversationRepository
                .Query()
                .Where(quyen.BuildWritableConversationFilter())
                .Where(c => c.AssignedStaffId == null)
                .Include(c => c.ChatChannel)
                .Include(c => c.Customer);

            if (param?.Search?.PredicateObject is { } predicate)
            {
                if (predicate.ChatChannelId != null)
                {
                    // The filter value is copied into a typed local so the lambda captures a plain
                    // value; an expression tree cannot hold a dynamic member access.
                    int channelId = predicate.ChatChannelId;
                    q = q.Where(c => c.ChatChannelId == channelId);
                }

                if (predicate.Platform != null)
                {
                    SocialPlatform platform = predicate.Platform;
                    q = q.Where(c => c.Platform == platform);
                }

                if (predicate.Keyword != null)
                {
                    // Both sides are lowercased, so the match ignores case. A keyword that is
                    // empty after trimming adds no filter at all.
                    string keyword = ((string)predicate.Keyword).Trim().ToLower();
                    if (keyword.Length > 0)
                    {
                        q = q.Where(c =>
                            c.ExternalUserName.ToLower().Contains(keyword)
                            || c.LastMessage.ToLower().Contains(keyword));
                    }
                }
            }

            // The caller's sort is always replaced. The queue is ordered by LastMessageAt
            // ascending, so the chat that has waited longest comes first. A null param is accepted
            // and gets default paging.
            param ??= new SmartTableParam();
            param.Sort = new Sort
            {
                Predicate = nameof(ChatConversation.LastMessageAt),
                Reverse = false
            };

            // The time is read once, so the waiting context and every mapped row measure waiting
            // time from the same instant.
            DateTimeOffset now = DateTimeOffset.Now;
            SmartTableResult<ChatConversation> page = await q.ToSmartTableResultAsync(
                param, c => c);

            // The waiting context is built only for the rows on this page, not for the whole
            // filtered queue.
            ChatWaitingContext dangCho = await _waitingContextProvider.GetAsync([.. page.Items], now);

            return MapPage(page, c => ChatDtoMapper.ToItem(c, _messengerResolver, now,
                string.Empty, dangCho, c.ChatChannel?.AssignmentMode,
                quyen.AllowsWrite(c)));
        }

        /// <summary>
        /// Lịch sử chuyển đổi người xử lý của một hội thoại.
        /// Kiểm quyền trước khi trả để không lộ dữ liệu hội thoại ngoài phạm vi.
        /// </summary>
        public async Task<List<ChatAssignmentItem>> GetAssignmentHistoryAsync(int conversationId, int currentUserId = 0)
        {
            ChatConversation conversation = await LoadConversationInScopeAsync(conversationId, currentUserId);
            if (conversation == null)
            {
                // A conversation outside the user's scope returns the same empty list as a missing
                // one, so the caller cannot tell whether it exists.
                return [];
            }

            return await _assignmentJournal.GetHistoryAsync(conversationId);
        }

        /// <summary>
        /// Đổi trạng thái hội thoại (Đang xử lý / Đang chờ / Hoàn thành).
        /// Hội thoại phải thuộc phạm vi được phép ghi của người dùng hiện tại.
        /// </summary>
        public async Task<BaseResult> ChangeStatusAsync(int conversationId, ChatConversationStatus status, int userId, string userName)
        {
            // Enum chấp nhận giá trị số tùy ý (ép kiểu `(ChatConversationStatus)99`); nếu lọt vào thì rác sẽ ghi vào cột trạng thái.
            if (!Enum.IsDefined(status))
            {
                return new BaseResult { Result = Result.Error, Message = "Trạng thái không hợp lệ." };
            }

            // forWrite makes a conversation that the user can only view count as not found here.
            ChatConversation conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);
            if (conversation == null)
            {
                return new BaseResult { Result = Result.Error, Message = "Không tìm thấy hội thoại." };
            }

            // Setting the current status again returns success without stamping, saving or
            // notifying. Repeated clicks leave no audit change.
            if (conversation.Status == status)
            {
                return new BaseResult { Message = "Hội thoại đã ở trạng thái này." };
            }

            conversation.Status = status;
            // The audit fields are stamped before the save so they are persisted together with the
            // new status.
            Stamp(conversation, userId, userName);
            await _conversationRepository.UpdateAsync(conversation);
            // Staff are notified only after the update has been awaited, so clients reload the
            // saved state.
            await _realtimeNotifier.ConversationUpdatedAsync(conversation);

            return new BaseResult { Message = $"Đã chuyển hội thoại sang \"{status.GetDescription()}\"." };
        }

        /// <summary>
        /// Nạp hội thoại trong phạm vi của người dùng — chỉ trả hội thoại, không kèm quyền hạn.
        /// </summary>
        private async Task<ChatConversation> LoadConversationInScopeAsync(int cuocTroChuyenId, int nguoiDungHienTai, bool forWrite = false)
        {
            (ChatConversation conversation, _) = await LoadWithVisibilityAsync(cuocTroChuyenId, nguoiDungHienTai, forWrite);
            return conversation;
        }

        /// <summary>
        /// Nạp hội thoại trong phạm vi của người dùng — trả luôn cả quyền hạn để
        /// người gọi có thể đặt cờ "chỉ-xem" (theo AllowsWrite) trên kết quả.
        /// <paramref name="forWrite"/> true dùng bộ lọc hội thoại được phép ghi; false dùng bộ lọc hội thoại được phép xem.
        /// </summary>
        private async Task<(ChatConversation Conversation, ChatVisibility QuyenHan)> LoadWithVisibilityAsync(int cuocTroChuyenId, int nguoiDungHienTai, bool forWrite = false)
        {
            ChatVisibility vis = await _visibilityResolver.ResolveAsync(nguoiDungHienTai);

            // The visibility filter is applied before the id match, so an id outside the scope
            // yields null instead of the row.
            ChatConversation conversation = await _conversationRepository
                .Query()
                .Where(forWrite ? vis.BuildWritableConversationFilter() : vis.BuildConversationFilter())
                .Include(c => c.ChatChannel)
                .Include(c => c.Customer)
                .FirstOrDefaultAsync(c => c.Id == cuocTroChuyenId);

            return (conversation, vis);
        }

        /// <summary>
        /// The method returns null when the input is valid and an error result otherwise. Callers
        /// must check for null, not for Result.
        /// </summary>
        private static BaseResult ValidateReleaseInput(ChatReleaseReason lyDo, string giaiThich)
        {
            if (!Enum.IsDefined(lyDo))
            {
                return new BaseResult { Result = Result.Error, Message = "Lý do không hợp lệ." };
            }

            // A reason made only of whitespace is rejected just like a missing one.
            if (string.IsNullOrWhiteSpace(giaiThich))
            {
                return new BaseResult { Result = Result.Error, Message = "Vui lòng nhập lý do cụ thể." };
            }

            return null;
        }

        private async Task NotifyAssignmentChangedAsync(ChatConversation conversation, int? previousStaffId, int? newStaffId, bool staffChanged)
        {
            // Khi người xử lý thay đổi, thông báo cho cả nhân viên cũ lẫn mới để cả hai làm mới phạm vi;
            // nếu không, danh sách của nhân viên cũ sẽ vẫn hiển thị hội thoại vừa trả cho đến lần làm mới tiếp theo.
            if (staffChanged)
            {
                // The pattern "is > 0" skips null as well as zero or negative ids, so no scope
                // notice goes to a nonexistent staff member.
                if (previousStaffId is > 0)
                {
                    await _realtimeNotifier.ScopeChangedAsync(previousStaffId.Value);
                }

                if (newStaffId is > 0)
                {
                    await _realtimeNotifier.ScopeChangedAsync(newStaffId.Value);
                }
            }

            // The conversation update is sent every time, even when the handler did not change.
            await _realtimeNotifier.ConversationUpdatedAsync(conversation);
        }

        /// <summary>
        /// Nạp hội thoại trong hàng đợi (chưa gán nhân viên) mà người dùng được phép ghi —
        /// trả null khi không tìm thấy hoặc hội thoại nằm ngoài phạm vi.
        /// </summary>
        private async Task<ChatConversation> LoadQueuedConversationAsync(int cuocTroChuyenId, int nguoiDungHienTai)
        {
            ChatVisibility quyen = await _visibilityResolver.ResolveForQueueAsync(nguoiDungHienTai);

            return await _conversationRepository
                .Query()
                .Where(quyen.BuildWritableConversationFilter())
                .Where(c => c.AssignedStaffId == null)
                .Include(c => c.ChatChannel)
                .Include(c => c.Customer)
                .FirstOrDefaultAsync(c => c.Id == cuocTroChuyenId);
        }

        private Task GhiDoiNguoiAsync(ChatConversation conversation, ChatAssignmentChange change)
            => _assignmentJournal.ApplyChangeAsync(conversation, change);

        private static void Stamp(ChatConversation conversation, int userId, string userName)
        {
            // This uses the server's local time with its offset, the same clock as the queue's
            // waiting time.
            conversation.UpdatedTime = DateTimeOffset.Now;
            conversation.UpdatedBy = userId;
            conversation.UpdatedByUserName = userName;
        }
    }
}
