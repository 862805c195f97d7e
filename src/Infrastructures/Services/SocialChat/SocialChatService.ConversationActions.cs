/*
 * Conversation-level actions for the chat hub: reading one conversation with its newest messages,
 * marking it read, counting unread, checking whether a reply can be sent, linking or unlinking a
 * CRM customer, and assigning, transferring or revoking staff access. Each public method first
 * resolves the caller's scope, either through a scoped loader or through the visibility resolver's
 * writable filter, and returns a Failure result or null when the conversation is outside it.
 * Mutating methods change fields, persist, then call the realtime notifier, so clients are told
 * only after the change is stored. Assignment changes go through GhiDoiNguoiAsync with a
 * ChatAssignmentChange record instead of a plain repository update.
 */
using System.Linq.Expressions;

using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Extensions;

using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Nghiệp vụ hội thoại của Chat Hub. Các lần đọc/ghi đều đi qua <see cref="IChatVisibilityResolver"/>.
/// </summary>
public partial class SocialChatService : ISocialChatService
{
    /// <summary>
    /// Returns null when LoadWithVisibilityAsync yields no conversation. Otherwise builds the
    /// detail from one page of messages plus the total count, and passes the visibility's write
    /// decision into the item so read-only viewers still get the data. For example, with a
    /// normalized limit of 50 and 120 stored messages, TotalMessages is 120 and Messages holds the
    /// 50 newest in ascending time order.
    /// </summary>
    public async Task<ChatConversationDetail?> GetConversationDetailAsync(int conversationId,
        int messageLimit, int currentUserId = 0)
    {
        var (conversation, visibility) = await LoadWithVisibilityAsync(conversationId, currentUserId);
        if (conversation == null)
        {
            return null;
        }

        // The platform profile is fetched only when the stored display name is blank. The channel
        // comes from the loaded navigation or, failing that, a query by ChatChannelId, and a
        // missing channel skips the fill without error.
        if (string.IsNullOrWhiteSpace(conversation.ExternalUserName))
        {
            var channel = conversation.ChatChannel
                          ?? await _channelRepository.Query()
                              .FirstOrDefaultAsync(c => c.Id == conversation.ChatChannelId);
            if (channel != null)
            {
                await FillProfileFromPlatformAsync(channel, conversation);
            }
        }

        messageLimit = NormalizeMessageLimit(messageLimit);
        var messageQuery = _messageRepository.Query().Where(m => m.ConversationId == conversationId);
        // The count runs on the unpaged query, so TotalMessages covers the whole conversation
        // rather than the returned page.
        var totalMessages = await messageQuery.CountAsync();

        // Page đầu lấy những tin mới nhất, rồi đảo lại thành thứ tự thời gian để hiển thị.
        var messages = await messageQuery
            .OrderByDescending(m => m.SentAt).ThenByDescending(m => m.Id)
            .Take(messageLimit)
            .ToListAsync();
        // The Id tie-break keeps messages with equal SentAt in a stable order. The reversal then
        // happens in memory after the newest-first page is taken.
        messages.Reverse();

        // One timestamp is shared by the mapper and the waiting-context lookup so both judge
        // waiting time against the same instant.
        var now = DateTimeOffset.Now;
        return new ChatConversationDetail
        {
            Conversation = ChatDtoMapper.ToItem(conversation, _messengerResolver, now,
                await _staffDirectory.GetNameAsync(conversation.AssignedStaffId),
                await _waitingContextProvider.GetAsync([conversation], now),
                conversation.ChatChannel?.AssignmentMode,
                visibility.AllowsWrite(conversation)),
            Messages = await ToMessageItemsAsync(conversationId, messages),
            TotalMessages = totalMessages,
        };
    }

    /// <summary>
    /// Needs write scope. Returns without the Failure result, without saving and without notifying
    /// when UnreadCount is already 0, so repeated calls cause no extra realtime traffic. Audit
    /// fields are set inline here rather than through Stamp.
    /// </summary>
    public async Task<BaseResult> MarkConversationReadAsync(int conversationId, int userId,
        string userName)
    {
        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        if (conversation.UnreadCount == 0)
        {
            return new BaseResult { Message = "Hội thoại đã đọc hết." };
        }

        conversation.UnreadCount = 0;
        conversation.UpdatedTime = DateTimeOffset.Now;
        conversation.UpdatedBy = userId;
        conversation.UpdatedByUserName = userName;
        await _conversationRepository.UpdateAsync(conversation);

        await _realtimeNotifier.ConversationUpdatedAsync(conversation);
        return new BaseResult { Message = "Đã đánh dấu đã đọc." };
    }

    /// <summary>
    /// The sum covers only conversations in the caller's writable scope. The nullable projection
    /// with ?? 0 turns a null sum into 0.
    /// </summary>
    public async Task<int> GetTotalUnreadAsync(int currentUserId = 0)
    {
        var visibility = await _visibilityResolver.ResolveAsync(currentUserId);

        var total = await _conversationRepository.Query()
            .Where(visibility.BuildWritableConversationFilter())
            .SumAsync(c => (int?)c.UnreadCount);
        return total ?? 0;
    }

    /// <summary>
    /// Does two checks in order: the conversation must pass the writable filter, then the blocked
    /// result from ResolveSendableChannelAsync is returned if present. A fresh BaseResult means
    /// sending may proceed.
    /// </summary>
    public async Task<BaseResult> EnsureCanSendAsync(int conversationId, int currentUserId = 0)
    {
        var visibility = await _visibilityResolver.ResolveAsync(currentUserId);

        var conversation = await _conversationRepository.Query()
            .Where(visibility.BuildWritableConversationFilter())
            .FirstOrDefaultAsync(c => c.Id == conversationId);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        var (_, blocked) = await ResolveSendableChannelAsync(conversation);
        return blocked ?? new BaseResult();
    }

    /// <summary>
    /// Checks run before any write: write scope, then anonymous visitors are rejected, then the
    /// customer must exist. After the conversation is saved, contact data is optionally written,
    /// clients are notified, and alignment runs last; its message is appended to the reply.
    /// </summary>
    public async Task<BaseResult> LinkCustomerAsync(int conversationId, int customerId,
        bool writeContact, int userId, string userName)
    {
        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        if (conversation.IsAnonymous)
        {
            // Khách ẩn danh không có định danh bền vững trên nền tảng nên không gắn được với khách hàng.
            return new BaseResult
            {
                Result = Result.Failure,
                Message = "Hội thoại của khách ẩn danh không gắn được với khách hàng — nền tảng không cấp định"
                          + " danh bền vững cho họ.",
            };
        }

        var customer = await _customerRepository.Query().FirstOrDefaultAsync(c => c.Id == customerId);
        if (customer == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy khách hàng." };
        }

        // Both the key and the navigation are set so the later notifier and alignment calls see
        // the linked customer on the same object.
        conversation.CustomerId = customer.Id;
        conversation.Customer = customer;
        Stamp(conversation, userId, userName);
        await _conversationRepository.UpdateAsync(conversation);

        // Khi được yêu cầu, ghi danh tính trên nền tảng của hội thoại vào hồ sơ khách hàng đang gắn.
        if (writeContact && PlatformContactField.Append(customer,
                conversation.Platform, conversation.ExternalUserId, conversation.ExternalUserName))
        {
            // The customer row is saved only when PlatformContactField.Append returns true.
            // Without writeContact the customer is never touched.
            customer.UpdatedTime = DateTimeOffset.Now;
            customer.UpdatedBy = userId;
            customer.UpdatedByUserName = userName;
            await _customerRepository.UpdateAsync(customer);
        }

        await _realtimeNotifier.ConversationUpdatedAsync(conversation);

        // Gắn xong thì dàn lại theo khách hàng ngay.
        var alignment = await _alignmentService.AlignAfterLinkAsync(
            conversation, customer, userId, userName);
        var message = $"Đã gắn hội thoại với khách hàng {customer.FullName}.";
        return new BaseResult
        {
            Message = string.IsNullOrEmpty(alignment.Message) ? message : $"{message} {alignment.Message}",
        };
    }

    /// <summary>
    /// Unlinking a conversation with no customer returns a non-Failure message without saving or
    /// notifying.
    /// </summary>
    public async Task<BaseResult> UnlinkCustomerAsync(int conversationId, int userId, string userName)
    {
        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        if (conversation.CustomerId == null)
        {
            return new BaseResult { Message = "Hội thoại chưa gắn khách hàng nào." };
        }

        conversation.CustomerId = null;
        conversation.Customer = null;
        Stamp(conversation, userId, userName);
        await _conversationRepository.UpdateAsync(conversation);

        await _realtimeNotifier.ConversationUpdatedAsync(conversation);
        return new BaseResult { Message = "Đã gỡ liên kết khách hàng." };
    }

    /// <summary>
    /// Falls back to the queue loader because queued conversations fail the write-scope load. A
    /// staff id of 0 or less, or null, means unassign and skips both assignability checks. When the
    /// owner does not change, only audit fields move and the row is saved with UpdateAsync.
    /// </summary>
    public async Task<BaseResult> AssignConversationAsync(int conversationId, int? assignedStaffId,
        int userId, string userName)
    {
        // Theo phạm vi truy cập, không theo quyền riêng: phân công là ghi.
        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);

        // Hội thoại đang ở hàng chờ không nằm trong phạm vi ghi, nên tìm thêm trong hàng chờ.
        conversation ??= await LoadQueuedConversationAsync(conversationId, userId);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        // The relational pattern does not match null, so null stays null while 0 or -3 become
        // null.
        if (assignedStaffId is <= 0)
        {
            assignedStaffId = null;
        }

        // 0 / null là gỡ phân công; id lạ hoặc không thuộc phạm vi phân công thì không cho gán.
        if (assignedStaffId != null)
        {
            var assignable = await _staffDirectory.IsAssignableAsync(assignedStaffId.Value);
            if (!assignable)
            {
                return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy nhân viên được chọn." };
            }

            var allowed = await _channelStaffService.IsAssignableToChannelAsync(
                conversation.ChatChannelId, assignedStaffId.Value);
            if (!allowed)
            {
                return new BaseResult
                {
                    Result = Result.Failure,
                    Message = "Không phân công được: nhân viên này không có trong danh sách phụ trách của kênh.",
                };
            }
        }

        // Both values are captured before the overwrite because the notification needs the old
        // owner and the change flag.
        var staffChanged = conversation.AssignedStaffId != assignedStaffId;
        var previousStaffId = conversation.AssignedStaffId;

        conversation.AssignedStaffId = assignedStaffId;
        if (staffChanged)
        {
            // Đồng hồ của người mới bắt đầu lại từ lúc được phân công.
            conversation.AssignedAt = assignedStaffId == null ? null : DateTimeOffset.Now;
            conversation.FirstResponseAt = null;
        }

        Stamp(conversation, userId, userName);

        if (staffChanged)
        {
            await GhiDoiNguoiAsync(conversation, new ChatAssignmentChange
            {
                ConversationId = conversation.Id,
                NewStaffId = assignedStaffId,
                AssignReason = ChatAssignReason.Manual,
                ReleaseReason = assignedStaffId == null
                    ? ChatReleaseReason.Unassign
                    : ChatReleaseReason.Transfer,
                IsAuto = false,
                ActorUserId = userId,
                ActorUserName = userName,
                Note = string.Empty,
            });
        }
        else
        {
            await _conversationRepository.UpdateAsync(conversation);
        }

        await NotifyAssignmentChangedAsync(conversation, previousStaffId, assignedStaffId, staffChanged);

        return new BaseResult
        {
            Message = assignedStaffId == null
                ? "Đã gỡ phân công."
                : $"Đã phân công cho {await _staffDirectory.GetNameAsync(assignedStaffId)}.",
        };
    }

    /// <summary>
    /// Input is validated before any database read. Unlike assignment there is no queue fallback,
    /// so only conversations inside write scope can be transferred. The assignment clock is always
    /// reset and the change is always journaled with AssignReason Transfer.
    /// </summary>
    public async Task<BaseResult> TransferConversationAsync(int conversationId, int toStaffId,
        ChatReleaseReason reason, string? note, int userId, string userName)
    {
        var inputError = ValidateReleaseInput(reason, note);
        if (inputError != null)
        {
            return inputError;
        }

        if (toStaffId <= 0)
        {
            return new BaseResult { Result = Result.Failure, Message = "Chưa chọn người nhận hội thoại." };
        }

        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        // Transferring to the current owner is reported as a failure rather than treated as a
        // no-op.
        if (conversation.AssignedStaffId == toStaffId)
        {
            return new BaseResult { Result = Result.Failure, Message = "Người này đang phụ trách hội thoại." };
        }

        var assignable = await _staffDirectory.IsAssignableAsync(toStaffId);
        if (!assignable)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy nhân viên được chọn." };
        }

        var allowed = await _channelStaffService.IsAssignableToChannelAsync(conversation.ChatChannelId, toStaffId);
        if (!allowed)
        {
            return new BaseResult
            {
                Result = Result.Failure,
                Message = "Không chuyển được: nhân viên này không có trong danh sách phụ trách của kênh.",
            };
        }

        var previousStaffId = conversation.AssignedStaffId;
        conversation.AssignedStaffId = toStaffId;
        conversation.AssignedAt = DateTimeOffset.Now;
        conversation.FirstResponseAt = null;
        Stamp(conversation, userId, userName);

        await GhiDoiNguoiAsync(conversation, new ChatAssignmentChange
        {
            ConversationId = conversation.Id,
            NewStaffId = toStaffId,
            AssignReason = ChatAssignReason.Transfer,
            ReleaseReason = reason,
            IsAuto = false,
            ActorUserId = userId,
            ActorUserName = userName,
            Note = note,
        });

        await NotifyAssignmentChangedAsync(conversation, previousStaffId, toStaffId, true);
        return new BaseResult
        {
            Message = $"Đã chuyển hội thoại cho {await _staffDirectory.GetNameAsync(toStaffId)}.",
        };
    }

    public async Task<BaseResult> RevokeReadAccessAsync(int conversationId, int staffId,
        ChatReleaseReason reason, string? note, int userId, string userName)
    {
        // Hội thoại đã quay về hàng chờ thì không còn trong phạm vi ghi, nên tìm thêm trong hàng chờ.
        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true)
                           ?? await LoadQueuedConversationAsync(conversationId, userId);
        if (conversation == null)
        {
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy hội thoại." };
        }

        // The current owner cannot be revoked here. For an unassigned conversation AssignedStaffId
        // is null, so any staffId passes this check.
        if (staffId == conversation.AssignedStaffId)
        {
            return new BaseResult
            {
                Result = Result.Failure,
                Message = "Nhân viên này đang phụ trách hội thoại — hãy dùng chức năng Chuyển hoặc Nhả kèm lý do.",
            };
        }

        var result = await _assignmentJournal.RevokeReadAccessAsync(conversationId, staffId, reason, note,
            userId, userName);
        // A non-Success result from the journal is returned unchanged, and the revoked staff
        // member is notified only after success.
        if (result.Result != Result.Success)
        {
            return result;
        }

        // Người bị thu hồi phải được biết ngay là phạm vi của mình thu hẹp.
        await _realtimeNotifier.ScopeChangedAsync(staffId);
        return result;
    }

    /// <summary>
    /// Items are mapped and materialized eagerly, while the paging fields (total, page count,
    /// range, last page) are copied unchanged from the source page.
    /// </summary>
    private static SmartTableResult<ChatConversationItem> MapPage(SmartTableResult<ChatConversation> page,
        Func<ChatConversation, ChatConversationItem> map) =>
        new()
        {
            Items = page.Items.Select(map).ToList(),
            TotalRecord = page.TotalRecord,
            NumberOfPages = page.NumberOfPages,
            From = page.From,
            To = page.To,
            LastPage = page.LastPage,
        };
}
