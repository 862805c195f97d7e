/*
 * Keeps a log of who holds each chat conversation and when they got it and let it go, with one row
 * per holding. Every assignment or release ends in RecordChangeAsync. It closes the open rows of
 * everyone except the new holder, then opens a row for that holder if they have none. The two Try
 * methods first run a compare-and-set through the conversation writer inside a transaction. They
 * write the log only when that write changed a row, and then copy the outcome onto the caller's
 * in-memory conversation. Read-access revocation and history reads work on the log rows alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// SỔ NHẬT KÝ GÁN NGƯỜI TRÊN HỘI THOẠI — đọc nguyên tắc ở <see cref="IChatAssignmentJournal"/>.
/// </summary>
public class ChatAssignmentJournal : IChatAssignmentJournal
{
    private readonly IRepository<ChatConversationAssignment> _assignmentRepository;
    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IChatStaffDirectory _staffDirectory;

    /// <summary>Cắm được để kiểm thử chạy trên bộ nhớ.</summary>
    private readonly IChatConversationWriter _claim;

    /// <summary>
    /// When no writer is passed, the default EF writer is built over the same conversation
    /// repository that later opens the transaction, so the claim and the log rows go through one
    /// repository.
    /// </summary>
    public ChatAssignmentJournal(IRepository<ChatConversationAssignment> assignmentRepository,
                                 IRepository<ChatConversation> conversationRepository,
                                 IChatStaffDirectory staffDirectory,
                                 IChatConversationWriter? claim = null)
    {
        _assignmentRepository = assignmentRepository;
        _conversationRepository = conversationRepository;
        _staffDirectory = staffDirectory;
        _claim = claim ?? new EfChatConversationWriter(conversationRepository);
    }

    /// <summary>
    /// Assigns only when the writer's claim succeeds. If the writer reports zero rows, another path
    /// got there first, and the method returns false without writing any log row. The change must
    /// name a staff id above 0.
    /// </summary>
    public async Task<bool> TryAssignUnclaimedAsync(ChatConversation conversation, ChatAssignmentChange change, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(change);
        // Cấp quyền là lệnh ĐI TỚI — KHÔNG có nghĩa "nhả người hiện tại" ở đây. Lệnh nhả phải đi qua
        // TryReleaseOverdueAsync.
        if (change.NewStaffId is not { } newStaffId || newStaffId <= 0)
        {
            throw new ArgumentException(
                "So sánh rồi đặt chỉ dùng để GÁN hội thoại đang trống chủ, nên phải có người nhận.", nameof(change));
        }

        // The claim and the log share one transaction. If RecordChangeAsync throws, Commit is
        // never reached and the finally block disposes the uncommitted transaction.
        var transaction = _conversationRepository.BeginTransaction();
        try
        {
            var claimed = await _claim.ClaimAsync(conversation.Id, newStaffId, now);
            // A count of zero means the writer changed no conversation row.
            if (claimed == 0)
            {
                // Hội thoại đã có người nhận trước: huỷ giao dịch.
                transaction.Rollback();
                return false;
            }

            await RecordChangeAsync(change);
            transaction.Commit();

            // Đồng bộ bản còn nằm trong ngữ cảnh gọi để dùng tiếp mà không cần tải lại.
            conversation.AssignedStaffId = newStaffId;
            conversation.AssignedAt = now;
            // These fields are cleared only on the in-memory object, so the caller's copy reads as
            // a fresh assignment.
            conversation.FirstResponseAt = null;
            conversation.QueueAlertedAt = null;
            return true;
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// This is not a compare-and-set. It saves whatever the caller already changed on the
    /// conversation, then logs the change. The conversation must already carry the new assignment
    /// fields, because only QueueAlertedAt is touched here, and only when a staff id above 0 is
    /// given.
    /// </summary>
    public async Task ApplyChangeAsync(ChatConversation conversation, ChatAssignmentChange change)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(change);

        // Đã có người nhận thì xoá mốc báo hàng chờ.
        if (change.NewStaffId is > 0)
            conversation.QueueAlertedAt = null;

        var transaction = _conversationRepository.BeginTransaction();
        try
        {
            await _conversationRepository.UpdateAsync(conversation);
            await RecordChangeAsync(change);
            transaction.Commit();
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// This opens no transaction of its own, so the wrapping methods supply one. Rows are stamped
    /// with DateTimeOffset.Now, not with a caller's time. Example: open rows exist for staff 5 and
    /// 7 and NewStaffId is 7. Row 5 is closed, row 7 stays open, and nothing is inserted. If
    /// NewStaffId is null or 0, every open row is closed and none is opened.
    /// </summary>
    public async Task RecordChangeAsync(ChatAssignmentChange change)
    {
        var now = DateTimeOffset.Now;

        // 1) Nhả mọi dòng nhật ký còn mở, trừ dòng của người mới.
        var openRows = await _assignmentRepository.Query()
            .Where(a => a.ConversationId == change.ConversationId && a.ReleasedAt == null)
            .ToListAsync();
        // This is computed before the loop, and the loop skips that holder's row, so the insert
        // step can tell the holder kept their row.
        var newStaffIsStillHolder = change.NewStaffId is > 0 && openRows.Any(r => r.StaffId == change.NewStaffId);

        foreach (var row in openRows)
        {
            // When NewStaffId is null, this int-to-null comparison is always false, so every open
            // row is closed.
            if (row.StaffId == change.NewStaffId)
                continue;

            row.ReleasedAt = now;
            row.ReleaseReason = change.ReleaseReason;
            // Whether the released staff member can still read the conversation depends only on
            // the release reason.
            row.KeepReadAccess = ChatReleaseReasonRules.KeepsReadAccess(change.ReleaseReason);
            if (!string.IsNullOrWhiteSpace(change.Note))
                row.Note = Truncate(change.Note);

            row.UpdatedTime = now;
            // A missing actor is stored as 0, and ResolveActorName supplies the system name.
            row.UpdatedBy = change.ActorUserId ?? 0;
            row.UpdatedByUserName = ResolveActorName(change);
            await _assignmentRepository.UpdateAsync(row);
        }

        // 2) Ghi dòng của người mới, trừ khi người đó vẫn đang giữ một dòng mở.
        if (change.NewStaffId is > 0 && !newStaffIsStillHolder)
        {
            // A newly opened holding always keeps read access.
            await _assignmentRepository.InsertAsync(new ChatConversationAssignment
            {
                ConversationId = change.ConversationId,
                StaffId = change.NewStaffId.Value,
                AssignedAt = now,
                AssignReason = change.AssignReason,
                IsAuto = change.IsAuto,
                ActorUserId = change.ActorUserId,
                KeepReadAccess = true,
                Note = Truncate(change.Note),
                CreatedTime = now,
                UpdatedTime = now,
                CreatedBy = change.ActorUserId ?? 0,
                CreatedByUserName = ResolveActorName(change),
                UpdatedBy = change.ActorUserId ?? 0,
                UpdatedByUserName = ResolveActorName(change)
            });
        }
    }

    /// <summary>
    /// Releases only if the writer still finds the conversation held by expectedStaffId. A zero
    /// count means someone else changed it, and the method returns false with nothing logged. The
    /// change must not name a new staff id.
    /// </summary>
    public async Task<bool> TryReleaseOverdueAsync(ChatConversation conversation, ChatAssignmentChange change, int expectedStaffId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        ArgumentNullException.ThrowIfNull(change);
        if (change.NewStaffId is > 0)
        {
            throw new ArgumentException(
                "Đường này chỉ NHẢ hội thoại; người nhận mới do máy phân phối chọn ở bước sau.", nameof(change));
        }

        var transaction = _conversationRepository.BeginTransaction();
        try
        {
            var claimed = await _claim.ReleaseOverdueAsync(conversation.Id, expectedStaffId, now);
            if (claimed == 0)
            {
                transaction.Rollback();
                return false;
            }

            await RecordChangeAsync(change);
            transaction.Commit();

            // Phần còn lại của vòng phân phối trên cùng bản này làm việc với bài đã nhả; để giá trị cũ
            // thì lần ghi tiếp theo của máy sẽ ghi đè mất việc nhả vừa rồi.
            conversation.AssignedStaffId = null;
            conversation.AssignedAt = null;
            conversation.FirstResponseAt = null;
            conversation.SlaRemindedAt = null;
            // The breach counter is raised only on this in-memory copy, once for each successful
            // release.
            conversation.SlaBreachCount += 1;
            return true;
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Checks run in a fixed order: reason, staff, note, past holding, then earlier revocation.
    /// Each failure returns an error result instead of throwing.
    /// </summary>
    public async Task<BaseResult> RevokeReadAccessAsync(int conversationId, int staffId,
                                                              ChatReleaseReason reason, string note,
                                                              int actorUserId, string actorUserName)
    {
        // IsDefined rejects integers cast to the enum that match none of its members. Reasons that
        // keep read access cannot be used to revoke it.
        if (!Enum.IsDefined(reason) || ChatReleaseReasonRules.KeepsReadAccess(reason))
        {
            return new BaseResult
            {
                Result = Result.Error,
                Message = "Lý do này không cắt quyền xem. Chọn \"Khách yêu cầu đổi người\" hoặc \"Chất lượng chăm sóc kém\"."
            };
        }

        if (staffId <= 0)
            return new BaseResult { Result = Result.Error, Message = "Chưa chọn người cần thu hồi quyền xem." };

        if (string.IsNullOrWhiteSpace(note))
            return new BaseResult { Result = Result.Error, Message = "Vui lòng nhập lý do cụ thể." };

        // A staff member with no log row at all for this conversation has nothing to revoke.
        var isExist = await _assignmentRepository.Query()
            .AnyAsync(a => a.ConversationId == conversationId && a.StaffId == staffId);
        if (!isExist)
        {
            return new BaseResult
            {
                Result = Result.Error,
                Message = "Nhân viên này chưa từng phụ trách hội thoại, không có quyền xem để thu hồi."
            };
        }

        // Any row with KeepReadAccess false counts as already revoked. The call then returns a
        // message with the default Result and inserts nothing, so repeating it changes no data.
        var alreadyRevoked = await _assignmentRepository.Query()
            .AnyAsync(a => a.ConversationId == conversationId && a.StaffId == staffId && !a.KeepReadAccess);
        if (alreadyRevoked)
            return new BaseResult { Message = "Nhân viên này đã bị thu hồi quyền xem từ trước." };

        var now = DateTimeOffset.Now;
        // Revocation adds a row that opens and closes at the same moment with reason Revoked. It
        // leaves earlier rows and the conversation itself unchanged.
        await _assignmentRepository.InsertAsync(new ChatConversationAssignment
        {
            ConversationId = conversationId,
            StaffId = staffId,
            AssignedAt = now,
            ReleasedAt = now,
            AssignReason = ChatAssignReason.Revoked,
            ReleaseReason = reason,
            IsAuto = false,
            ActorUserId = actorUserId,
            KeepReadAccess = false,
            Note = Truncate(note),
            CreatedTime = now,
            UpdatedTime = now,
            CreatedBy = actorUserId,
            CreatedByUserName = actorUserName,
            UpdatedBy = actorUserId,
            UpdatedByUserName = actorUserName
        });

        return new BaseResult { Message = "Đã thu hồi quyền xem hội thoại của nhân viên này." };
    }

    /// <summary>
    /// Returns the history newest first, with ties broken by higher Id first. An unknown
    /// conversation gives an empty list.
    /// </summary>
    public async Task<List<ChatAssignmentItem>> GetHistoryAsync(int conversationId)
    {
        var rows = await _assignmentRepository.Query()
            .Where(a => a.ConversationId == conversationId)
            .OrderByDescending(a => a.AssignedAt)
            .ThenByDescending(a => a.Id)
            .ToListAsync();
        if (rows.Count == 0)
            return new List<ChatAssignmentItem>();

        // Staff and actor ids go to the directory in one lookup, null actor ids included. Any id
        // without a returned name shows as an empty string.
        var names = await _staffDirectory.GetNamesAsync(rows.Select(r => (int?)r.StaffId)
                                                            .Concat(rows.Select(r => r.ActorUserId)));

        return rows.Select(r => new ChatAssignmentItem
        {
            Id = r.Id,
            ConversationId = r.ConversationId,
            StaffId = r.StaffId,
            StaffName = names.TryGetValue(r.StaffId, out var staffName) ? staffName : string.Empty,
            AssignedAt = r.AssignedAt,
            ReleasedAt = r.ReleasedAt,
            AssignReason = r.AssignReason,
            AssignReasonStr = EnumHelper.GetDescription(r.AssignReason),
            ReleaseReason = r.ReleaseReason,
            ReleaseReasonStr = (r.ReleaseReason is { } reason ? EnumHelper.GetDescription(reason) : null) ?? string.Empty,
            IsAuto = r.IsAuto,
            ActorUserId = r.ActorUserId,
            ActorUserName = r.ActorUserId is { } actorId && names.TryGetValue(actorId, out var actorName) ? actorName : string.Empty,
            KeepReadAccess = r.KeepReadAccess,
            Note = r.Note
        }).ToList();
    }

    // ===== Phụ trợ =============================================================================

    private static string ResolveActorName(ChatAssignmentChange change)
    {
        // A blank actor name is logged as "hệ thống".
        return string.IsNullOrWhiteSpace(change.ActorUserName) ? "hệ thống" : change.ActorUserName;
    }

    /// <summary>
    /// Blank notes become empty. Other notes are trimmed and then cut to 500 characters. Example: a
    /// 520-character note with two spaces on each side trims to 516 and is kept to its first 500.
    /// </summary>
    private static string Truncate(string note)
    {
        if (string.IsNullOrWhiteSpace(note))
            return string.Empty;
        var normalized = note.Trim();
        return normalized.Length <= 500 ? normalized : normalized.Substring(0, 500);
    }
}
