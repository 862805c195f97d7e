using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// CRUD + gửi tin nhắn nhanh.
///
/// <para><b>Phân quyền:</b> tin nhắn nhanh cá nhân viết được bởi chủ; tin nhắn nhanh dùng chung chỉ
/// người giữ quyền sửa mới viết được (quyền này do controller kiểm — service chỉ kiểm phạm vi của bản
/// ghi). Mọi lần <see cref="SendAsync"/> đều gửi qua <see cref="ISocialChatService.SendMessageAsync"/>
/// thường.</para>
/// </summary>
public class ChatQuickReplyService : IChatQuickReplyService
{
    /// <summary>
    /// The content error message below writes the limit out literally as 2.000, so that text has to
    /// change whenever this constant does.
    /// </summary>
    public const int MaxTitleLength = 200;
    public const int MaxContentLength = 2000;
    private const int MaxPageSize = 500;
    private const string NotFoundMessage = "Không tìm thấy tin nhắn nhanh.";

    /// <summary>Phím tắt: chữ thường không dấu, chữ số, gạch ngang/dưới, 1-50 ký tự, không có dấu / ở đầu.</summary>
    private static readonly Regex ShortcutPattern = new("^[a-z0-9_-]{1,50}$", RegexOptions.Compiled);

    private readonly IRepository<ChatQuickReply> _quickReplyRepository;
    private readonly IChatAttachmentService _attachmentService;
    private readonly ISocialChatService _socialChatService;
    private readonly IChatQuickReplyUsageRecorder _usageRecorder;
    private readonly ILogger<ChatQuickReplyService> _logger;

    public ChatQuickReplyService(
        IRepository<ChatQuickReply> quickReplyRepository,
        IChatAttachmentService attachmentService,
        ISocialChatService socialChatService,
        IChatQuickReplyUsageRecorder usageRecorder,
        ILogger<ChatQuickReplyService> logger)
    {
        _quickReplyRepository = quickReplyRepository;
        _attachmentService = attachmentService;
        _socialChatService = socialChatService;
        _usageRecorder = usageRecorder;
        _logger = logger;
    }

    public async Task<List<ChatQuickReplyItem>> ForPickerAsync(int userId)
    {
        // The picker lists the most-used replies first, then by SortOrder and Title. Id is the
        // last key so the order stays stable when the other keys tie.
        var rows = await VisibleTo(userId)
            .Where(q => q.IsActive)
            .OrderByDescending(q => q.UseCount)
            .ThenBy(q => q.SortOrder)
            .ThenBy(q => q.Title)
            .ThenBy(q => q.Id)
            .ToListAsync();

        return rows.Select(q => ToItem(q, userId)).ToList();
    }

    public async Task<SmartTableResult<ChatQuickReplyItem>> SearchAsync(SmartTableParam param, ChatQuickReplyScope scope, int userId, bool canManageShared)
    {
        param ??= new SmartTableParam();
        // An invalid user or an undefined scope value returns an empty page instead of a failure.
        if (userId <= 0 || !Enum.IsDefined(scope))
        {
            return new SmartTableResult<ChatQuickReplyItem> { Items = Array.Empty<ChatQuickReplyItem>(), TotalRecord = 0, NumberOfPages = 0 };
        }

        var query = WritableIn(scope, userId);
        // In the personal scope inactive records stay in the list, because the owner can edit them
        // and switch them back on.
        if (scope == ChatQuickReplyScope.SharedAccount && !canManageShared)
        {
            // Không có quyền sửa: ẩn bản ghi dùng chung đã tắt (giống ForPickerAsync).
            query = query.Where(q => q.IsActive);
        }

        // Filters are read as dynamic members of the predicate object. The keyword filter and the
        // IsActive filter apply independently of each other.
        if (param.Search?.PredicateObject is { } predicateObject)
        {
            dynamic globalSearch = predicateObject;
            if (globalSearch.globalSearch != null)
            {
                string keyword = globalSearch.globalSearch;
                keyword = keyword.Trim();
                if (keyword.Length > 0)
                {
                    // The keyword is matched against the title, the shortcut and the content. A
                    // record matches if any one of them contains it.
                    query = query.Where(q => q.Title.Contains(keyword)
                                             || (q.Shortcut != null && q.Shortcut.Contains(keyword))
                                             || q.Content.Contains(keyword));
                }
            }
            if (globalSearch.IsActive != null)
            {
                bool isActive = globalSearch.IsActive;
                query = query.Where(q => q.IsActive == isActive);
            }
        }

        var pagination = param.Pagination ?? new Pagination();
        var pageIndex = pagination.PageIndex > 0 ? pagination.PageIndex : 1;
        // The page defaults to 1 and the size to 15. A requested size is capped at MaxPageSize, so
        // 1000 becomes 500, and page 3 with size 15 skips 30 rows.
        var pageSize = pagination.PageSize > 0 ? Math.Min(pagination.PageSize, MaxPageSize) : 15;

        // The count runs on the filtered query before ordering and paging, so it covers every
        // match.
        var total = await query.CountAsync();

        var reverse = param.Sort?.Reverse ?? false;
        // An unknown or missing sort key falls back to SortOrder.
        var orderKey = (param.Sort?.Predicate ?? string.Empty).Trim().ToLowerInvariant();
        IOrderedQueryable<ChatQuickReply> ordered = orderKey switch
        {
            "title" => reverse ? query.OrderByDescending(q => q.Title) : query.OrderBy(q => q.Title),
            "shortcut" => reverse ? query.OrderByDescending(q => q.Shortcut) : query.OrderBy(q => q.Shortcut),
            "usecount" => reverse ? query.OrderByDescending(q => q.UseCount) : query.OrderBy(q => q.UseCount),
            "lastusedat" => reverse ? query.OrderByDescending(q => q.LastUsedAt) : query.OrderBy(q => q.LastUsedAt),
            "isactive" => reverse ? query.OrderByDescending(q => q.IsActive) : query.OrderBy(q => q.IsActive),
            "updatedtime" => reverse ? query.OrderByDescending(q => q.UpdatedTime) : query.OrderBy(q => q.UpdatedTime),
            _ => reverse ? query.OrderByDescending(q => q.SortOrder) : query.OrderBy(q => q.SortOrder)
        };

        // Tie-break theo Id để các trang không trùng/hụt bản ghi.
        var rows = await ordered
            .ThenBy(q => q.Id)
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return new SmartTableResult<ChatQuickReplyItem>
        {
            Items = rows.Select(q => ToItem(q, userId)).ToList(),
            TotalRecord = total,
            NumberOfPages = (int)Math.Ceiling(total / (double)pageSize)
        };
    }

    public async Task<ChatQuickReplyItem?> GetByIdAsync(int id, int userId, bool canManageShared)
    {
        // Lookup uses the visible scope, so another user's personal record comes back as null,
        // just like an id that does not exist.
        var entity = await VisibleTo(userId).FirstOrDefaultAsync(q => q.Id == id);
        if (entity == null)
        {
            return null;
        }

        // Dùng chung đã tắt + không có quyền sửa → trả null (ẩn khỏi bảng, nên cũng không lấy
        // được bằng cách gọi trực tiếp theo id).
        if (entity.Scope == ChatQuickReplyScope.SharedAccount && !entity.IsActive && !canManageShared)
        {
            return null;
        }

        return ToItem(entity, userId);
    }

    public Task<BaseResult> SavePersonalAsync(SaveChatQuickReplyModel model, int userId, string userName)
    {
        return SaveAsync(model, ChatQuickReplyScope.Personal, userId, userName);
    }

    public Task<BaseResult> SaveSharedAsync(SaveChatQuickReplyModel model, int userId, string userName)
    {
        return SaveAsync(model, ChatQuickReplyScope.SharedAccount, userId, userName);
    }

    public Task<BaseResult> DeletePersonalAsync(int id, int userId, string userName)
    {
        return DeleteAsync(id, ChatQuickReplyScope.Personal, userId, userName);
    }

    public Task<BaseResult> DeleteSharedAsync(int id, int userId, string userName)
    {
        return DeleteAsync(id, ChatQuickReplyScope.SharedAccount, userId, userName);
    }

    public async Task<BaseResult> SendAsync(SendQuickReplyModel model, int userId, string userName)
    {
        if (model == null || model.QuickReplyId <= 0)
        {
            return Failed(NotFoundMessage);
        }

        // Only active replies can be sent. An inactive personal reply is refused even to its
        // owner.
        var template = await VisibleTo(userId)
            .FirstOrDefaultAsync(q => q.Id == model.QuickReplyId && q.IsActive);
        if (template == null)
        {
            return Failed("Không tìm thấy tin nhắn nhanh, hoặc tin nhắn nhanh đã bị tắt.");
        }

        // Sending with an image requires the reply to have a stored image. The text content comes
        // from the request, not from the template.
        if (model.WithImage && string.IsNullOrEmpty(template.ImageSystemPath))
        {
            return Failed("Tin nhắn nhanh này không có ảnh để gửi kèm.");
        }

        // Ảnh gửi bằng chính file đã lưu của tin nhắn nhanh — không đăng ký ChatAttachment mới.
        var request = new SendChatMessageParam
        {
            ConversationId = model.ConversationId,
            ContentType = model.WithImage ? ChatContentType.Image : ChatContentType.Text,
            Content = model.Content,
            LocalImagePath = model.WithImage ? template.ImageSystemPath : null,
            PublicUrl = model.WithImage ? template.ImageUrl : null,
            ReplyToMessageId = model.ReplyToMessageId
        };

        // Failures from sending are returned to the caller as they are, and no use is recorded for
        // them.
        var result = await _socialChatService.SendMessageAsync(request, userId, userName);

        // Ghi lượt dùng chỉ khi Zalo đã nhận tin — gửi lỗi thì không tính "sử dụng".
        if (result.Result == Result.Success)
        {
            try
            {
                await _usageRecorder.RecordUseAsync(template.Id, DateTimeOffset.Now);
            }
            catch (Exception ex)
            {
                // Tin đã gửi rồi — lỗi ghi lượt dùng không được làm hỏng kết quả trả ra.
                _logger.LogWarning(ex, "Đã gửi tin từ tin nhắn nhanh {QuickReplyId} nhưng không ghi được lượt dùng", template.Id);
            }
        }

        return result;
    }

    // ---------------- helpers private ----------------

    /// <summary>Phạm vi nhìn thấy: cá nhân của mình (OwnerUserId == userId) + mọi bản ghi dùng chung.</summary>
    private IQueryable<ChatQuickReply> VisibleTo(int userId)
    {
        // A userId of 0 or below sees nothing at all, not even shared records. Shared records are
        // visible to every valid user, while personal ones are visible only to their owner.
        return _quickReplyRepository.Query()
            .Where(q => userId > 0
                        && (q.Scope == ChatQuickReplyScope.SharedAccount
                            || (q.Scope == ChatQuickReplyScope.Personal && q.OwnerUserId == userId)));
    }

    /// <summary>Phạm vi được viết/xoá: dùng chung hợp lệ; cá nhân chỉ trong phạm vi của mình.</summary>
    private IQueryable<ChatQuickReply> WritableIn(ChatQuickReplyScope scope, int userId)
    {
        // The shared scope ignores userId entirely, and any shared record can be written here. The
        // personal scope is limited to the caller's own records.
        return scope == ChatQuickReplyScope.SharedAccount
            ? _quickReplyRepository.Query().Where(q => q.Scope == ChatQuickReplyScope.SharedAccount)
            : _quickReplyRepository.Query().Where(q => q.Scope == ChatQuickReplyScope.Personal && q.OwnerUserId == userId);
    }

    /// <summary>
    /// scope + userId do controller gán, không nằm trong body client → dữ liệu được đưa lên server
    /// trông hợp lệ này không tạo được tin nhắn nhanh ở phạm vi khác.
    /// </summary>
    private async Task<BaseResult> SaveAsync(SaveChatQuickReplyModel model, ChatQuickReplyScope scope, int userId, string userName)
    {
        if (model == null)
        {
            return Failed("Thiếu dữ liệu tin nhắn nhanh.");
        }

        if (userId <= 0)
        {
            return Failed("Không xác định được người đang đăng nhập. Đăng nhập lại rồi thử lại.");
        }

        var title = model.Title?.Trim() ?? string.Empty;
        if (title.Length == 0)
        {
            return Failed("Chưa nhập tiêu đề.");
        }

        if (title.Length > MaxTitleLength)
        {
            return Failed($"Tiêu đề tối đa {MaxTitleLength} ký tự.");
        }

        var content = model.Content?.Trim() ?? string.Empty;
        if (content.Length == 0)
        {
            return Failed("Chưa nhập nội dung.");
        }

        if (content.Length > MaxContentLength)
        {
            return Failed($"Nội dung tối đa 2.000 ký tự — giới hạn một tin nhắn của Zalo. Nội dung đang có {content.Length} ký tự.");
        }

        var (shortcut, shortcutError) = NormalizeShortcut(model.Shortcut);
        if (shortcutError != null)
        {
            return Failed(shortcutError);
        }

        // Bản ghi đang sửa phải thuộc phạm vi viết được — id gửi lên là dữ liệu không tin cậy.
        var id = model.Id ?? 0;
        ChatQuickReply? existing = null;
        if (id > 0)
        {
            // The lookup goes through WritableIn, so an id that belongs to another scope or
            // another owner is reported as not found rather than being edited.
            existing = await WritableIn(scope, userId).FirstOrDefaultAsync(q => q.Id == id);
            if (existing == null)
            {
                return Failed(NotFoundMessage);
            }
        }

        // Phím tắt không được trùng với bản ghi khác trong cùng phạm vi viết.
        if (shortcut != null)
        {
            // For a new record the id is 0, so this compares against every record in the writable
            // scope. For an edit it skips the record being edited, so keeping the same shortcut is
            // not treated as a clash.
            var collision = await WritableIn(scope, userId).AnyAsync(q => q.Shortcut == shortcut && q.Id != id);
            if (collision)
            {
                return Failed(scope == ChatQuickReplyScope.SharedAccount
                    ? $"Phím tắt /{shortcut} đã dùng cho một tin nhắn nhanh dùng chung khác."
                    : $"Bạn đã có một tin nhắn nhanh khác dùng phím tắt /{shortcut}.");
            }
        }

        // Ảnh mới phải lưu được trước khi ghi bản ghi.
        ChatAttachmentResult? saved = null;
        // The image is saved before the record is written, so a failed upload returns an error and
        // leaves the record unchanged.
        if (model.File != null)
        {
            saved = await _attachmentService.SaveImageAsync(model.File, "QuickReplies");
            if (!saved.Success)
            {
                return Failed(saved.Error ?? "Không lưu được ảnh.");
            }
        }

        var now = DateTimeOffset.Now;

        // A new shared record gets a null OwnerUserId. Only personal records are tied to the user
        // who saves them.
        var entity = existing ?? new ChatQuickReply
        {
            Scope = scope,
            OwnerUserId = scope == ChatQuickReplyScope.Personal ? userId : null,
            CreatedTime = now,
            CreatedBy = userId,
            CreatedByUserName = userName
        };

        entity.Title = title;
        entity.Shortcut = shortcut;
        entity.Content = content;
        entity.SortOrder = model.SortOrder;
        entity.IsActive = model.IsActive;

        // A new upload wins over RemoveImage. If neither is set, the stored image is kept.
        if (saved != null)
        {
            entity.ImageSystemPath = saved.SystemPath;
            entity.ImageUrl = saved.Url;
        }
        else if (model.RemoveImage)
        {
            entity.ImageSystemPath = null;
            entity.ImageUrl = null;
        }

        entity.UpdatedTime = now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;

        // The entity loaded for editing may hold a use count read earlier, while the usage
        // recorder updates the count separately. Reading the current values again just before the
        // update keeps this save from writing an older count back.
        if (existing != null)
        {
            // Lấy lại lượt dùng hiện có trong CSDL để lần cập nhật không ghi đè số đã ghi.
            var bump = await _quickReplyRepository.Query()
                .Where(q => q.Id == existing.Id)
                .Select(q => new { q.UseCount, q.LastUsedAt })
                .FirstOrDefaultAsync();

            if (bump != null)
            {
                entity.UseCount = bump.UseCount;
                entity.LastUsedAt = bump.LastUsedAt;
            }
        }

        // Unique index phím tắt vẫn có thể bị đụng khi hai lần lưu đồng thời cùng qua kiểm tra trùng —
        // chỉ bắt riêng lỗi này, các lỗi khác vẫn ném ra nguyên gốc.
        try
        {
            if (existing == null)
            {
                await _quickReplyRepository.InsertAsync(entity);
            }
            else
            {
                await _quickReplyRepository.UpdateAsync(entity);
            }
        }
        catch (Exception ex) when (IsShortcutUniqueViolation(ex))
        {
            _logger.LogWarning(ex, "Lưu tin nhắn nhanh đụng unique index phím tắt (phạm vi {Scope}, mã {Id})", scope, id);
            return Failed("Không lưu được tin nhắn nhanh — phím tắt có thể vừa được một mẫu khác dùng. Kiểm tra lại rồi lưu lần nữa.");
        }

        return new BaseResult { Message = existing == null ? "Đã tạo tin nhắn nhanh." : "Đã cập nhật tin nhắn nhanh." };
    }

    /// <summary>
    /// Xoá mềm. Phạm vi tra bản ghi theo <paramref name="scope"/> + chủ sở hữu: personal chỉ xoá được
    /// của mình, shared cần đúng quyền đã kiểm ở controller.
    /// </summary>
    private async Task<BaseResult> DeleteAsync(int id, ChatQuickReplyScope scope, int userId, string userName)
    {
        // An invalid id or user returns the same not-found message as a record outside the
        // caller's scope.
        if (userId <= 0 || id <= 0)
        {
            return Failed(NotFoundMessage);
        }

        var entity = await WritableIn(scope, userId).FirstOrDefaultAsync(q => q.Id == id);
        if (entity == null)
        {
            return Failed(NotFoundMessage);
        }

        // This is a soft delete: the row and its image path stay in place, and only IsDeleted and
        // the audit fields change.
        entity.IsDeleted = true;
        entity.UpdatedTime = DateTimeOffset.Now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
        await _quickReplyRepository.UpdateAsync(entity);
        return new BaseResult { Message = "Đã xoá tin nhắn nhanh." };
    }

    /// <summary>
    /// Chuẩn hoá phím tắt: bỏ dấu / đầu, chữ thường. Rỗng = không có phím tắt; không hợp lệ → trả
    /// lỗi tiếng Việt.
    /// </summary>
    public static (string? Shortcut, string? Error) NormalizeShortcut(string? raw)
    {
        // Trimming happens before and after removing the slashes, and TrimStart removes every
        // leading slash. For example, " //Chao-Khach " becomes "chao-khach". Input made only of
        // spaces or slashes becomes empty and means there is no shortcut.
        var value = raw?.Trim().TrimStart('/').Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(value))
        {
            return (null, null);
        }

        // Letters are lowercased before the pattern check, so uppercase input is accepted.
        // Accented letters and inner spaces still fail the check.
        return ShortcutPattern.IsMatch(value)
            ? (value, null)
            : (null, "Phím tắt chỉ gồm chữ thường không dấu, chữ số, dấu gạch ngang hoặc gạch dưới, tối đa 50 ký tự — ví dụ: chao-khach.");
    }

    /// <summary>
    /// Nhận biết lỗi đụng hai unique index phím tắt (`IX_ChatQuickReply_Shared_Shortcut`,
    /// `IX_ChatQuickReply_Personal_Owner_Shortcut`) qua tên index trong thông điệp lỗi, kể cả
    /// exception lồng bên trong.
    /// </summary>
    private static bool IsShortcutUniqueViolation(Exception ex)
    {
        // This walks the whole chain of inner exceptions, because the index name may only appear
        // in a provider exception wrapped inside the update exception. The loop ends when there is
        // no further inner exception.
        for (var current = ex; current != null; current = current.InnerException!)
        {
            if (current.Message.Contains("IX_ChatQuickReply_Shared_Shortcut", StringComparison.Ordinal)
                || current.Message.Contains("IX_ChatQuickReply_Personal_Owner_Shortcut", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static ChatQuickReplyItem ToItem(ChatQuickReply quickReply, int userId)
    {
        return new ChatQuickReplyItem
        {
            Id = quickReply.Id,
            Scope = quickReply.Scope,
            ScopeStr = EnumHelper.GetDescription(quickReply.Scope),
            Title = quickReply.Title,
            Shortcut = quickReply.Shortcut,
            Content = quickReply.Content,
            HasImage = !string.IsNullOrEmpty(quickReply.ImageSystemPath),
            ImageUrl = quickReply.ImageUrl,
            SortOrder = quickReply.SortOrder,
            IsActive = quickReply.IsActive,
            UseCount = quickReply.UseCount,
            LastUsedAt = quickReply.LastUsedAt,
            IsMine = quickReply.Scope == ChatQuickReplyScope.Personal && userId > 0 && quickReply.OwnerUserId == userId
        };
    }

    private static BaseResult Failed(string message)
    {
        return new BaseResult { Result = Result.Failed, Message = message };
    }
}
