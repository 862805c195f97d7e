/*
 * Rejects pending agency change requests and turns a request's JSON payload into a one-line
 * summary and before/after comparison rows; the service constructor and two read entry points sit
 * here as well. RejectChangeRequest checks review permission, loads the request and requires it to
 * be Pending with a usable note. It then marks the request in memory with MarkReviewed, and
 * SaveReviewAsync writes the request and an audit row together, turning a write conflict into a
 * CHANGE_REQUEST_CLOSED result. SummaryOf and ChangesOf both read the payload through
 * ParsePayload, and Row sets the Changed flag that each comparison line carries.
 */
using System.Globalization;
using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Data.Domains.Categories;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

#region DUYỆT ĐỀ XUẤT

/// <summary>
/// Từ chối đề xuất sửa (<see cref="AgencyChangeRequest"/>) và các helper dựng phần so sánh.
/// </summary>
public partial class AgencyProfileService
{
    /// <summary>
    /// Từ chối có lý do — không đổi dữ liệu chi nhánh.
    /// </summary>
    public Task<AgencyProfileResult<AgencyChangeRequestItem>> RejectChangeRequest(
        AgencyChangeRequestRejectModel model, AgencyProfileActor actor)
        => Guarded(async () =>
        {
            // The permission gate runs before the lookup, so a non-reviewer gets FORBIDDEN even
            // for an id that does not exist.
            var scope = await _scopeResolver.ResolveAsync(actor.UserId);
            if (!AgencyProfilePermissionFlags.CanReview(scope))
                return FailRequest("FORBIDDEN", "Chỉ người duyệt phạm vi toàn mạng lưới được từ chối đề xuất.");

            // This is a tracked query without AsNoTracking, because the entity is changed below
            // and handed to UpdateAsync.
            var request = await _changeRequestRepo.Query()
                .FirstOrDefaultAsync(r => r.Id == model.Id);
            if (request == null)
                return RequestNotFound(model.Id);
            // Access is checked only after the not-found test, so an unknown id reports
            // CHANGE_REQUEST_NOT_FOUND rather than an access error.
            scope.EnsureCanAccess(request.AgencyId);
            // Any status other than Pending is refused, and the message quotes the current status
            // through Describe.
            if (request.Status != AgencyChangeRequestStatus.Pending)
                return RequestClosed(request);

            // The note is mandatory, so a null from Clean fails validation on the ReviewNote
            // field; the length limit is checked after cleaning, so it applies to the cleaned
            // text.
            var note = Clean(model.ReviewNote);
            if (note == null)
                return FailRequest("VALIDATION_ERROR", "Ghi lý do từ chối để người đề xuất biết cần sửa gì.", nameof(model.ReviewNote));
            if (note.Length > ReviewNoteMaxLength)
                return FailRequest("VALIDATION_ERROR",
                    $"Lý do từ chối tối đa {ReviewNoteMaxLength} ký tự.", nameof(model.ReviewNote));

            // One timestamp feeds ReviewedAt, Stamp and the audit row, so all three record the
            // same instant.
            var now = DateTimeOffset.Now;
            MarkReviewed(request, AgencyChangeRequestStatus.Rejected, note, actor, now);
            // SaveReviewAsync returns null on success; any non-null value is a finished failure
            // result and is returned unchanged. The audit diff holds only the request id and the
            // field group name as a string.
            if (await SaveReviewAsync(request, actor, "ChangeRequestReject", new { request.Id, FieldGroup = request.FieldGroup.ToString() }, now)
                is { } gone)
                return gone;

            // BuildChangeRequestItemsAsync works on a batch, so the single request is wrapped in
            // an array and Single takes back its one item.
            return AgencyProfileResult<AgencyChangeRequestItem>.Ok(
                (await BuildChangeRequestItemsAsync(new[] { request })).Single(),
                $"Đã từ chối đề xuất #{request.Id} — hồ sơ không đổi.");
        });

    /// <summary>
    /// Sets the four review fields on the tracked entity and then calls Stamp; nothing is persisted
    /// until SaveReviewAsync runs.
    /// </summary>
    private static void MarkReviewed(AgencyChangeRequest request, AgencyChangeRequestStatus status,
        string? note, AgencyProfileActor actor, DateTimeOffset now)
    {
        request.Status = status;
        request.ReviewedBy = actor.UserId;
        request.ReviewedAt = now;
        request.ReviewNote = note;
        Stamp(request, actor, now, false);
    }

    /// <summary>
    /// Đề xuất + nhật ký trong MỘT transaction. Lỗi nào cũng rollback; nếu là xung đột ghi
    /// (đề xuất vừa được người khác xử lý) thì trả lỗi có cấu trúc, còn lại ném tiếp.
    /// </summary>
    private async Task<AgencyProfileResult<AgencyChangeRequestItem>?> SaveReviewAsync(
        AgencyChangeRequest request, AgencyProfileActor actor, string action, object diff, DateTimeOffset now)
    {
        using var tx = _changeRequestRepo.BeginTransaction();
        try
        {
            await _changeRequestRepo.UpdateAsync(request);
            await _auditRepo.InsertAsync(NewAudit(request.AgencyId, actor, action, diff, now));
            await tx.CommitAsync();
            return null;
        }
        catch (Exception ex)
        {
            // Rollback runs before the exception is classified, so neither a conflict nor any
            // other error leaves the request or the audit row half written; throw; keeps the
            // original stack trace.
            await tx.RollbackAsync();
            if (IsWriteConflict(ex))
                return FailRequest("CHANGE_REQUEST_CLOSED",
                    $"Đề xuất #{request.Id} vừa được người khác xử lý.");
            throw;
        }
    }

    /// <summary>
    /// Reads straight from the database without tracking; the result is true only when the row
    /// exists and is no longer Pending, so a missing id also gives false.
    /// </summary>
    private async Task<bool> IsClosedNowAsync(int requestId)
        => await _changeRequestRepo.Query().AsNoTracking()
            .AnyAsync(r => r.Id == requestId && r.Status != AgencyChangeRequestStatus.Pending);

    /// <summary>
    /// Returns null for null, blank or malformed JSON, and also for the JSON literal null, so every
    /// caller has to handle a null payload.
    /// </summary>
    private static ChangePayload? ParsePayload(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonConvert.DeserializeObject<ChangePayload>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    #region DỰNG DANH SÁCH ĐỀ XUẤT

    /// <summary>
    /// Tóm tắt một dòng phụ biểu. "Gỡ nhân sự" tra họ tên người đó trong phụ biểu CŨ
    /// (đề xuất chỉ còn giữ id).
    /// </summary>
    private static string SummaryOf(AgencyChangeRequest request, IReadOnlyList<AgencyStaffDisplay> staff)
    {
        // Arm order matters for Staff: Delete is matched first, then Id > 0 means an edit, and
        // anything else is an add. For example, a Delete of id 7 with no match in the staff list
        // gives "Gỡ nhân sự #7". A Staff request with no payload or no Staff entry falls through
        // to Describe.
        var payload = ParsePayload(request.PayloadJson);
        return request.FieldGroup switch
        {
            AgencyFieldGroup.Coordinate => "Đổi toạ độ",
            AgencyFieldGroup.Content => "Sửa giới thiệu và hỏi đáp",
            AgencyFieldGroup.ServiceAreaNote => "Sửa ghi chú vùng phục vụ",
            AgencyFieldGroup.Routes => $"Đặt lại danh sách tuyến ({payload?.Routes?.Count ?? 0} tuyến)",
            AgencyFieldGroup.Staff when payload?.Staff is { Action: AgencyStaffProposalAction.Delete } del =>
                "Gỡ nhân sự " + (staff.FirstOrDefault(s => s.Id == del.Id)?.FullName ?? $"#{del.Id}"),
            AgencyFieldGroup.Staff when payload?.Staff is { Id: > 0 } edit => "Sửa nhân sự " + edit.FullName,
            AgencyFieldGroup.Staff when payload?.Staff is { } add => "Thêm nhân sự " + add.FullName,
            _ => Describe(request.FieldGroup),
        };
    }

    /// <summary>
    /// Dựng các dòng trước/sau theo nhóm trường: giá trị hiện tại của hồ sơ so với payload đề xuất.
    /// </summary>
    private static List<AgencyChangeRequestChange> ChangesOf(AgencyFieldGroup group,
        AgencyProfile p, ChangePayload? payload, IReadOnlyList<AgencyRoute> currentRoutes,
        IReadOnlyList<AgencyStaffDisplay> staff, IReadOnlyDictionary<int, string> productNames)
    {
        // The Coordinate, Content, ServiceAreaNote and Routes branches need a non-null payload;
        // the ! operator only silences the compiler, so a null payload throws
        // NullReferenceException.
        switch (group)
        {
            case AgencyFieldGroup.Coordinate:
                return new()
                {
                    Row("Latitude", "Vĩ độ", Coordinate(p.Latitude), Coordinate(payload!.Latitude)),
                    Row("Longitude", "Kinh độ", Coordinate(p.Longitude), Coordinate(payload.Longitude)),
                    Row("GooglePlaceId", "Google Place ID", p.GooglePlaceId, payload.GooglePlaceId),
                };
            case AgencyFieldGroup.Content:
                return new()
                {
                    Row("Intro", "Giới thiệu",
                        TextOrNull(AgencyContentRules.HtmlToText(p.Intro)),
                        TextOrNull(AgencyContentRules.HtmlToText(payload!.Intro))),
                    Row("FaqJson", "Hỏi đáp", FaqText(p.FaqJson), FaqText(payload.FaqJson)),
                };
            case AgencyFieldGroup.ServiceAreaNote:
                return new() { Row("ServiceAreaNote", "Ghi chú vùng phục vụ", p.ServiceAreaNote, payload!.ServiceAreaNote) };
            // Both route lists are projected to the same tuple shape so one RouteText renders each
            // as a single block of text; a null Routes list counts as empty.
            case AgencyFieldGroup.Routes:
                return new()
                {
                    Row("Routes", "Tuyến",
                        RouteText(currentRoutes.Select(r => (r.ProductId, r.Role, r.ScheduleNote, r.SortOrder)), productNames),
                        RouteText((payload!.Routes ?? new()).Select(r => (r.ProductId, r.Role, r.ScheduleNote, r.SortOrder)), productNames)),
                };
            case AgencyFieldGroup.Staff:
                // For a delete, the "before" side shows the current name and role title, or the id
                // marked as removed when that person is no longer in the staff list.
                if (payload!.Staff is { Action: AgencyStaffProposalAction.Delete } d)
                {
                    var existing = staff.FirstOrDefault(s => s.Id == d.Id);
                    return new()
                    {
                        Row("Staff", "Nhân sự",
                            existing == null ? $"#{d.Id} (đã gỡ)" : existing.FullName + " – " + existing.RoleTitle,
                            "(gỡ khỏi trang)"),
                    };
                }
                if (payload!.Staff is { } form)
                {
                    // Adds have no existing record, so every "before" value is null, and ShowOnWeb
                    // shows null instead of "Không".
                    var existing = form.Id > 0 ? staff.FirstOrDefault(s => s.Id == form.Id) : null;
                    string? YesNo(bool value) => value ? "Có" : "Không";
                    return new()
                    {
                        Row("FullName", "Họ tên", existing?.FullName, form.FullName),
                        Row("RoleTitle", "Chức danh", existing?.RoleTitle, form.RoleTitle),
                        Row("PhotoMediaId", "Ảnh chân dung",
                            existing?.PhotoMediaId is { } old ? $"Ảnh #{old}" : null,
                            form.PhotoMediaId is { } next ? $"Ảnh #{next}" : null),
                        Row("ShowOnWeb", "Hiện trên web", existing == null ? null : YesNo(existing.ShowOnWeb), YesNo(form.ShowOnWeb)),
                    };
                }
                // A Staff request whose payload has no Staff entry produces no rows.
                return new();
            default:
                return new();
        }
    }

    /// <summary>
    /// Null and empty count as equal, while the ordinal comparison treats any case or diacritic
    /// difference as a change. For example, null against "" gives Changed false, and "Ha" against
    /// "Hà" gives true.
    /// </summary>
    private static AgencyChangeRequestChange Row(string field, string label, string? before, string? after)
        => new()
        {
            Field = field, Label = label, Before = before, After = after,
            Changed = !string.Equals(before ?? string.Empty, after ?? string.Empty, StringComparison.Ordinal),
        };

    /// <summary>
    /// Gives up to six decimals with trailing zeros dropped and a dot separator in every culture.
    /// For example, 10.7626220 becomes "10.762622" and 106.0 becomes "106".
    /// </summary>
    private static string? Coordinate(decimal? value)
        => value?.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace-only text becomes null, so Row does not flag blank against missing as a change.
    /// </summary>
    private static string? TextOrNull(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>Rút câu hỏi/trả lời ra để đối chiếu mắt — JSON thô so ra khó đọc.</summary>
    private static string? FaqText(string? json)
    {
        // When ParseFaq yields null, the raw JSON is shown as it is; an empty list shows as null;
        // otherwise each question and answer pair is separated by a blank line.
        var faq = AgencyContentRules.ParseFaq(json);
        if (faq == null) return json;
        return faq.Count == 0
            ? null
            : string.Join("\n\n", faq.Select(f => "H: " + f.Q + "\nĐ: " + f.A));
    }

    /// <summary>
    /// Copies the outcome fields of a detail result into a result of another item type and leaves
    /// Current null, so a failure can be passed on under a different return type.
    /// </summary>
    private static AgencyProfileResult<T> Relay<T>(AgencyProfileResult<AgencyProfileDetailItem> source)
        => new()
        {
            Result = source.Result, Message = source.Message,
            ErrorCode = source.ErrorCode, Fields = source.Fields,
            Missing = source.Missing, Warnings = source.Warnings, Notices = source.Notices,
            Current = null,
        };

    /// <summary>
    /// The optional field name becomes a one-element array, or null when none is given.
    /// </summary>
    private static AgencyProfileResult<AgencyChangeRequestItem> FailRequest(
        string code, string message, string? field = null)
        => AgencyProfileResult<AgencyChangeRequestItem>.Fail(code, message, field == null ? null : new[] { field });

    private static AgencyProfileResult<AgencyChangeRequestItem> RequestNotFound(int id)
        => FailRequest("CHANGE_REQUEST_NOT_FOUND", $"Không tìm thấy đề xuất #{id}.", nameof(AgencyChangeRequestItem.Id));

    private static AgencyProfileResult<AgencyChangeRequestItem> RequestClosed(AgencyChangeRequest request)
        => FailRequest("CHANGE_REQUEST_CLOSED",
            $"Đề xuất #{request.Id} đã ở trạng thái \"{Describe(request.Status)}\" — không xử lý lại được.");

    #endregion

    #endregion

    /// <summary>
    /// Preconditions are copied into a list once, and construction throws when none are registered,
    /// so the service cannot exist without at least one publish check.
    /// </summary>
    public AgencyProfileService(
        IRepository<AgencyProfile> profileRepo,
        IRepository<AgencyHour> hourRepo,
        IRepository<AgencyHourException> exceptionRepo,
        IRepository<AgencyRoute> routeRepo,
        IRepository<AgencyStaffDisplay> staffRepo,
        IRepository<AgencyMedia> mediaRepo,
        IRepository<AgencySlugHistory> slugHistoryRepo,
        IRepository<AgencyProfileVersion> versionRepo,
        IRepository<AgencyProfileAuditLog> auditRepo,
        IRepository<Agency> agencyRepo,
        IRepository<Location> locationRepo,
        IRepository<Product> productRepo,
        IRepository<UrlRecord> urlRecordRepo,
        IRepository<Category> categoryRepo,
        IAgencyProfileScopeResolver scopeResolver,
        IAppConfigService appConfig,
        IEnumerable<IAgencyPublishPrecondition> preconditions,
        IContentHtmlSanitizer sanitizer,
        IUnifiedMediaService mediaService,
        IUserRepository<User> userRepo,
        IAgencyMediaFileStore mediaFiles,
        IRepository<AgencyChangeRequest> changeRequestRepo,
        IAgencyWebEventSource webEvents)
    {
        _userRepo = userRepo;
        _mediaFiles = mediaFiles;
        _changeRequestRepo = changeRequestRepo;
        _webEvents = webEvents;
        _sanitizer = sanitizer;
        _mediaService = mediaService;
        _profileRepo = profileRepo;
        _hourRepo = hourRepo;
        _exceptionRepo = exceptionRepo;
        _routeRepo = routeRepo;
        _staffRepo = staffRepo;
        _mediaRepo = mediaRepo;
        _slugHistoryRepo = slugHistoryRepo;
        _versionRepo = versionRepo;
        _auditRepo = auditRepo;
        _agencyRepo = agencyRepo;
        _locationRepo = locationRepo;
        _productRepo = productRepo;
        _urlRecordRepo = urlRecordRepo;
        _categoryRepo = categoryRepo;
        _scopeResolver = scopeResolver;
        _appConfig = appConfig;
        _preconditions = preconditions.ToList();
        if (_preconditions.Count == 0)
            throw new InvalidOperationException(
                "Chưa đăng ký IAgencyPublishPrecondition nào — hồ sơ sẽ công bố được mà không kiểm điều kiện. Kiểm DependencyRegister.");
    }

    /// <summary>
    /// Access is required before the profile lookup; a missing profile returns NotFound, and
    /// success carries an empty message.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> Get(int agencyId, AgencyProfileActor actor)
        => Guarded<AgencyProfileDetailItem>(async () =>
        {
            var scope = await RequireAccessAsync(actor, agencyId);
            var profile = await FindProfileAsync(agencyId);
            if (profile == null)
                return NotFound(agencyId);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), "");
        });

    /// <summary>
    /// This call is not wrapped in Guarded, so any exception from the scope resolver reaches the
    /// caller directly.
    /// </summary>
    public async Task<AgencyProfileNavFlags> NavPermissions(AgencyProfileActor actor)
    {
        var scope = await _scopeResolver.ResolveAsync(actor.UserId);
        return AgencyProfilePermissionFlags.Nav(scope);
    }
}
