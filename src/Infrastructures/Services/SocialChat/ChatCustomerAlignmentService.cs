/*
 * Keeps the staff member assigned to a chat conversation in step with the manager recorded on the
 * linked customer, and acts only on channels whose assignment mode is SelfSelect.
 * AlignAfterLinkAsync runs after a customer is attached to a conversation, and does one of three
 * things. It makes the current holder the manager, it hands the conversation to the existing
 * manager, or it leaves the conversation alone, adds the holder as co-manager and alerts the
 * channel leaders. MoveConversationsToManagerAsync runs when a customer's manager changes and goes
 * through each of that customer's non-closed SelfSelect conversations. Both rely on ChuyenAsync
 * and NhaVeHangChoAsync, which first change the conversation entity and then pass it to the
 * assignment journal and then the realtime notifier.
 */
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Căn chỉnh hội thoại theo nhân viên phụ trách hồ sơ khách hàng, sau khi gắn khách vào hội thoại
/// hoặc khi khách đổi người phụ trách.
/// </summary>
public class ChatCustomerAlignmentService : IChatCustomerAlignmentService
{
    /// <summary>
    /// The repositories are used only for queries, plus the customer update and the co-manager
    /// insert. Assignment changes go through the journal rather than being written here directly.
    /// </summary>
    private readonly Lada.Framework.Data.Repositories.IRepository<ChatConversation> _conversationRepository;
    private readonly Lada.Framework.Data.Repositories.IRepository<Customer> _customerRepository;
    private readonly Lada.Framework.Data.Repositories.IRepository<CustomerCoManager> _coManagerRepository;
    private readonly Lada.Framework.Data.Repositories.IRepository<ChatChannelStaff> _channelStaffRepository;
    private readonly Lada.Framework.Data.Repositories.IRepository<ChatChannel> _channelRepository;
    private readonly Lada.Framework.Data.Repositories.IRepository<ChatConversationAssignment> _assignmentRepository;
    private readonly IChatChannelStaffService _channelStaffService;
    private readonly IChatAssignmentJournal _assignmentJournal;
    private readonly IChatRealtimeNotifier _realtimeNotifier;
    private readonly INotificationService _notificationService;
    private readonly ILogger<ChatCustomerAlignmentService> _logger;

    public ChatCustomerAlignmentService(
        Lada.Framework.Data.Repositories.IRepository<ChatConversation> conversationRepository, Lada.Framework.Data.Repositories.IRepository<Customer> customerRepository, Lada.Framework.Data.Repositories.IRepository<CustomerCoManager> coManagerRepository, Lada.Framework.Data.Repositories.IRepository<ChatChannelStaff> channelStaffRepository, Lada.Framework.Data.Repositories.IRepository<ChatChannel> channelRepository, Lada.Framework.Data.Repositories.IRepository<ChatConversationAssignment> assignmentRepository, IChatChannelStaffService channelStaffService, IChatAssignmentJournal assignmentJournal, IChatRealtimeNotifier realtimeNotifier,
        INotificationService notificationService,
        ILogger<ChatCustomerAlignmentService> logger)
    {
        _conversationRepository = conversationRepository;
        _customerRepository = customerRepository;
        _coManagerRepository = coManagerRepository;
        _channelStaffRepository = channelStaffRepository;
        _channelRepository = channelRepository;
        _assignmentRepository = assignmentRepository;
        _channelStaffService = channelStaffService;
        _assignmentJournal = assignmentJournal;
        _realtimeNotifier = realtimeNotifier;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty ChatCustomerAlignment when nothing changed, so callers can read the flags
    /// and Message to tell which branch ran.
    /// </summary>
    public async Task<ChatCustomerAlignment> AlignAfterLinkAsync(
        ChatConversation conversation,
        Customer customer,
        int actorUserId,
        string? actorUserName)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(customer);

        // The helper returns true only for SelfSelect channels, so any other assignment mode exits
        // here before any data is read or changed.
        var chuaPhanPhoi = await TuPhanPhoiDuocAsync(conversation.ChatChannelId);
        if (!chuaPhanPhoi)
        {
            return new();
        }

        // If nobody holds the conversation yet, the actor counts as the holder. For example, with
        // AssignedStaffId null and actorUserId 7, the holder is 7.
        var nguoiDangCam = conversation.AssignedStaffId ?? actorUserId;

        // A ManagerId of zero or below is treated as no manager. The holder becomes manager, and
        // the conversation itself is left untouched.
        if (customer.ManagerId <= 0)
        {
            customer.ManagerId = nguoiDangCam;
            customer.UpdatedTime = DateTimeOffset.Now;
            customer.UpdatedBy = actorUserId;
            customer.UpdatedByUserName = actorUserName ?? string.Empty;
            await _customerRepository.UpdateAsync(customer);

            return new()
            {
                ManagerAdopted = true,
                Message = $"Khách hàng {customer.FullName} chưa có nhân viên phụ trách — đã gán cho bạn.",
            };
        }

        // The manager already holds the conversation, so there is nothing to align.
        if (customer.ManagerId == nguoiDangCam)
        {
            return new();
        }

        var saleCuaKhach = customer.ManagerId;
        // The transfer happens only if the channel staff service reports that the manager may take
        // conversations on this channel.
        var saleUpduoc = await _channelStaffService.IsAssignableToChannelAsync(
            conversation.ChatChannelId,
            saleCuaKhach);

        if (saleUpduoc)
        {
            // The previous AssignedStaffId is passed as the old holder, not nguoiDangCam. When the
            // actor was only standing in for an empty slot, no one is sent a scope-changed event
            // for losing the conversation.
            await ChuyenAsync(
                conversation,
                nguoiCu: conversation.AssignedStaffId,
                nguoiMoi: saleCuaKhach,
                reason: ChatReleaseReason.AdminAlignment,
                note: $"Hội thoại vừa gắn khách hàng {customer.FullName}, khách này do nhân viên " +
                      $"#{saleCuaKhach} phụ trách hồ sơ.",
                actorUserId,
                actorUserName);

            return new()
            {
                Transferred = true,
                Message =
                    $"Khách hàng {customer.FullName} do nhân viên khác phụ trách — đã chuyển hội thoại về đúng người.",
            };
        }

        // The manager cannot take this channel, so the holder keeps the conversation.
        // ThemDongPhuTrachAsync returns false if the holder is already a co-manager. The leaders
        // are notified whether or not the insert happened.
        var themDuoc = await ThemDongPhuTrachAsync(customer.Id, nguoiDangCam, actorUserName);
        await BaoTruongNhomAsync(conversation, customer, saleCuaKhach, nguoiDangCam);

        return new()
        {
            CoManagerAdded = themDuoc,
            Message = $"Khách hàng {customer.FullName} do nhân viên #{saleCuaKhach} phụ trách nhưng " +
                      "người đó không phụ trách kênh này — hội thoại giữ nguyên và bạn được thêm làm đồng phụ trách.",
        };
    }

    /// <summary>
    /// Returns how many conversations actually changed hands. This counts both transfers to the new
    /// manager and releases to the queue. Conversations already held by the new manager are not
    /// counted.
    /// </summary>
    public async Task<int> MoveConversationsToManagerAsync(
        int customerId,
        int newManagerId,
        bool cutReadAccess,
        int actorUserId,
        string actorUserName)
    {
        // Non-positive ids short-circuit to 0 without querying.
        if (customerId <= 0 || newManagerId <= 0)
        {
            return 0;
        }

        // The SelfSelect channel ids are loaded first. Calling Contains on this list inside the
        // next query becomes an IN filter in the SQL that EF Core generates.
        var kenhTuPhanPhoi = await _channelRepository.Query()
            .Where(c => c.AssignmentMode == ChatAssignmentMode.SelfSelect)
            .Select(c => c.Id)
            .ToListAsync();

        var hoiThoaiCanChuyen = await _conversationRepository.Query()
            .Where(c => c.CustomerId == customerId &&
                        c.Status != ChatConversationStatus.Closed &&
                        kenhTuPhanPhoi.Contains(c.ChatChannelId))
            .ToListAsync();

        if (hoiThoaiCanChuyen.Count == 0)
        {
            return 0;
        }

        var daChuyen = 0;

        foreach (var hoiThoai in hoiThoaiCanChuyen)
        {
            // Skipping here avoids rewriting the assignment and sending realtime events when
            // nothing would change.
            if (hoiThoai.AssignedStaffId == newManagerId)
            {
                continue;
            }

            var saleUpduoc = await _channelStaffService.IsAssignableToChannelAsync(
                hoiThoai.ChatChannelId,
                newManagerId);

            // When the new manager cannot take this channel, the conversation is only released,
            // and only if read access is being cut and someone holds it. Otherwise the current
            // holder keeps it. The warning is logged in both cases.
            if (!saleUpduoc)
            {
                if (cutReadAccess && hoiThoai.AssignedStaffId is not null)
                {
                    await NhaVeHangChoAsync(
                        hoiThoai,
                        "Khách yêu cầu đổi nhân viên phụ trách, nhưng người phụ trách mới không phụ trách " +
                        "kênh này — hội thoại về hàng chờ.",
                        actorUserId,
                        actorUserName);
                    // A release counts toward the result even though the new manager did not
                    // receive the conversation.
                    daChuyen++;
                }

                _logger.LogWarning(
                    "Đổi người phụ trách khách {CustomerId}: nhân viên {StaffId} không phụ trách kênh {ChannelId} " +
                    "nên hội thoại {ConversationId} không giao được cho họ",
                    customerId, newManagerId, hoiThoai.ChatChannelId, hoiThoai.Id);
                continue;
            }

            // Lấy quyền đọc của những người từng được giao để thu hồi: nếu không, người phụ trách
            // mới được giao lại, lưu "ai còn quyền đọc" mới mà chẳng tước được gì của người cũ.
            var nguoiTungGiu = cutReadAccess
                ? await NguoiConDocDuocAsync(hoiThoai.Id, newManagerId)
                : [];
            // The release reason depends on the flag. A customer request uses CustomerRequest, and
            // a plain profile change uses AdminAlignment.
            await ChuyenAsync(
                hoiThoai,
                nguoiCu: hoiThoai.AssignedStaffId,
                nguoiMoi: newManagerId,
                reason: cutReadAccess ? ChatReleaseReason.CustomerRequest : ChatReleaseReason.AdminAlignment,
                note: cutReadAccess
                    ? "Khách yêu cầu đổi nhân viên phụ trách — đã duyệt."
                    : "Hồ sơ khách đổi người phụ trách.",
                actorUserId,
                actorUserName);

            // Revocation runs after the transfer, and each prior reader is revoked individually.
            // The list is empty when cutReadAccess is false.
            foreach (var nguoiCu in nguoiTungGiu)
            {
                await _assignmentJournal.RevokeReadAccessAsync(
                    hoiThoai.Id,
                    nguoiCu,
                    ChatReleaseReason.CustomerRequest,
                    "Khách yêu cầu đổi nhân viên phụ trách — thu hồi quyền xem của người từng giữ.",
                    actorUserId,
                    actorUserName ?? string.Empty);
            }

            daChuyen++;
        }

        return daChuyen;
    }

    /// <summary>
    /// Chuyển một hội thoại sang nhân viên mới, ghi nhật ký giao và báo thay đổi theo thời gian thực.
    /// </summary>
    private async Task ChuyenAsync(
        ChatConversation hoiThoai,
        int? nguoiCu,
        int nguoiMoi,
        ChatReleaseReason reason,
        string note,
        int actorUserId,
        string? actorUserName)
    {
        // A single timestamp is shared by AssignedAt and UpdatedTime, so the two always match for
        // one transfer.
        var bayGio = DateTimeOffset.Now;
        hoiThoai.AssignedStaffId = nguoiMoi;
        hoiThoai.AssignedAt = bayGio;
        // Response and queue-alert timestamps are cleared so that values from the previous holder
        // do not carry over to the new one.
        hoiThoai.FirstResponseAt = null;
        hoiThoai.QueueAlertedAt = null;
        hoiThoai.UpdatedTime = bayGio;
        hoiThoai.UpdatedBy = actorUserId;
        hoiThoai.UpdatedByUserName = actorUserName ?? string.Empty;

        // The entity is changed before ApplyChangeAsync receives it, so the journal sees the new
        // holder both on the entity and in the change record. An actor id of zero or below is
        // recorded as null.
        await _assignmentJournal.ApplyChangeAsync(
            hoiThoai,
            new ChatAssignmentChange
            {
                ConversationId = hoiThoai.Id,
                NewStaffId = nguoiMoi,
                AssignReason = ChatAssignReason.SystemSync,
                ReleaseReason = reason,
                IsAuto = true,
                ActorUserId = actorUserId > 0 ? actorUserId : null,
                ActorUserName = actorUserName ?? string.Empty,
                Note = note,
            });

        // The old holder is told only when one existed and differs from the new one. For example,
        // old 5 and new 9 send scope events to 5 and then 9, while old null sends one only to 9.
        if (nguoiCu is not null && nguoiCu != nguoiMoi)
        {
            await _realtimeNotifier.ScopeChangedAsync(nguoiCu.Value);
        }
        await _realtimeNotifier.ScopeChangedAsync(nguoiMoi);
        await _realtimeNotifier.ConversationUpdatedAsync(hoiThoai);
    }

    /// <summary>
    /// FirstOrDefaultAsync returns the enum's default value for an unknown channel id, so that case
    /// yields true only if SelfSelect is that default.
    /// </summary>
    private async Task<bool> TuPhanPhoiDuocAsync(int chatChannelId)
    {
        var mode = await _channelRepository.Query()
            .Where(c => c.Id == chatChannelId)
            .Select(c => c.AssignmentMode)
            .FirstOrDefaultAsync();

        return mode == ChatAssignmentMode.SelfSelect;
    }

    /// <summary>
    /// Ai còn quyền đọc hội thoại này, ngoài người đang phụ trách.
    /// </summary>
    private async Task<List<int>> NguoiConDocDuocAsync(int conversationId, int loaiTru)
    {
        // Only rows that kept read access count, and the excluded staff id (the new holder) is
        // never returned. Distinct makes sure a staff member with several assignment rows is
        // revoked once.
        var nguoi = await _assignmentRepository.Query()
            .Where(a => a.ConversationId == conversationId && a.KeepReadAccess && a.StaffId != loaiTru)
            .Select(a => a.StaffId)
            .Distinct()
            .ToListAsync();
        return nguoi;
    }

    private async Task NhaVeHangChoAsync(
        ChatConversation hoiThoai,
        string note,
        int actorUserId,
        string? actorUserName)
    {
        // The previous holder is captured before AssignedStaffId is cleared, because it is needed
        // afterwards for the scope-changed event.
        var bayGio = DateTimeOffset.Now;
        var nguoiCu = hoiThoai.AssignedStaffId;

        hoiThoai.AssignedStaffId = null;
        hoiThoai.AssignedAt = null;
        hoiThoai.FirstResponseAt = null;
        hoiThoai.QueueAlertedAt = null;
        hoiThoai.UpdatedTime = bayGio;
        hoiThoai.UpdatedBy = actorUserId;
        hoiThoai.UpdatedByUserName = actorUserName ?? string.Empty;

        // NewStaffId null marks the conversation as unassigned in the journal. The release reason
        // here is always CustomerRequest, whatever the caller's context.
        await _assignmentJournal.ApplyChangeAsync(
            hoiThoai,
            new ChatAssignmentChange
            {
                ConversationId = hoiThoai.Id,
                NewStaffId = null,
                AssignReason = ChatAssignReason.SystemSync,
                ReleaseReason = ChatReleaseReason.CustomerRequest,
                IsAuto = true,
                ActorUserId = actorUserId > 0 ? actorUserId : null,
                ActorUserName = actorUserName ?? string.Empty,
                Note = note,
            });

        if (nguoiCu is not null)
        {
            await _realtimeNotifier.ScopeChangedAsync(nguoiCu.Value);
        }
        await _realtimeNotifier.ConversationUpdatedAsync(hoiThoai);
    }

    private async Task<bool> ThemDongPhuTrachAsync(int customerId, int userId, string? userName)
    {
        // Returns false both for a non-positive user id and for an existing co-manager row, and
        // inserts nothing in either case. Callers therefore cannot tell these two apart.
        if (userId <= 0)
        {
            return false;
        }

        var daCo = await _coManagerRepository.Query()
            .AnyAsync(x => x.CustomerId == customerId && x.UserId == userId);
        if (daCo)
        {
            return false;
        }

        var bayGio = DateTimeOffset.Now;
        // The co-manager row records the added user as its own creator and updater, not the actor
        // who triggered the alignment.
        await _coManagerRepository.InsertAsync(new CustomerCoManager
        {
            CustomerId = customerId,
            UserId = userId,
            UserName = userName ?? string.Empty,
            CreatedTime = bayGio,
            UpdatedTime = bayGio,
            CreatedBy = userId,
            CreatedByUserName = userName ?? string.Empty,
            UpdatedBy = userId,
            UpdatedByUserName = userName ?? string.Empty,
        });
        return true;
    }

    /// <summary>
    /// Báo trưởng nhóm phụ trách kênh để họ chấn chỉnh.
    /// </summary>
    private async Task BaoTruongNhomAsync(
        ChatConversation hoiThoai,
        Customer khach,
        int saleCuaKhach,
        int nguoiDangCam)
    {
        // With no leaders for the channel, the notification is skipped silently.
        var truong = await _channelStaffService.GetChannelLeaderIdsAsync(hoiThoai.ChatChannelId);
        if (truong.Count == 0)
        {
            return;
        }

        // The event code is sent both as the notification key and as the Type entry. Ids are
        // converted to strings because the payload is a string-to-string dictionary.
        await _notificationService.SendToUsersAsync(
            "CHAT_CUSTOMER_MANAGER_MISMATCH",
            truong,
            new Dictionary<string, string>
            {
                ["Type"] = "CHAT_CUSTOMER_MANAGER_MISMATCH",
                ["CustomerName"] = khach.FullName ?? string.Empty,
                ["ManagerId"] = saleCuaKhach.ToString(),
                ["HolderId"] = nguoiDangCam.ToString(),
                ["ConversationId"] = hoiThoai.Id.ToString(),
            });
    }
}
