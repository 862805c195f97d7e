/*
 * Manages franchise registration leads: paged search, detail and history reads, manual entry,
 * edits, status changes with appointments, assignment, export, backlog and status timelines. Every
 * operation on an existing lead starts from ScopedAsync, so a lead outside the actor's role scope
 * behaves exactly like a missing one. Writes go through Validate, which normalizes input into a
 * LeadInput that Apply copies onto the entity, and Track, which turns each changed field into a
 * "label: old → new" line. SaveWithHistoryAsync then saves the lead and one history row in a
 * single transaction. Moving a lead to Revoked also revokes its active portal access codes and
 * logs each revocation.
 */
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Notifications;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Đăng ký nhượng quyền — nhập tay, sửa thông tin, đổi trạng thái và giao người phụ trách;
/// người không quản lý toàn bộ thì chỉ đụng tới đăng ký trong phạm vi của mình. Lịch sử gồm
/// trạng thái, ghi chú VÀ thông tin đăng ký.
/// </summary>
public class FranchiseLeadService : IFranchiseLeadService
{
    /// <summary>
    /// Export reads one row past this limit so it can refuse an oversized result instead of
    /// silently cutting it short.
    /// </summary>
    public const int MaxExportRows = 10000;
    /// <summary>
    /// Timeline requests keep only the first 600 distinct positive ids and drop the rest without an
    /// error.
    /// </summary>
    public const int MaxTimelineLeads = 600;
    /// <summary>
    /// Bulk assignment rejects a request with more ids than this, unlike the timeline, which
    /// truncates.
    /// </summary>
    public const int MaxAssignLeads = 200;
    /// <summary>
    /// A missing or non-positive page size falls back to 20, and anything above 200 is clamped to
    /// 200.
    /// </summary>
    private const int DefaultPageSize = 20;
    private const int MaxPageSize = 200;
    private const int MaxNoteLength = 2000;
    private const int MinNameLength = 2;
    private const int MaxNameLength = 100;
    private const int MaxAreaLength = 200;
    private const int MaxOccupationLength = 200;
    /// <summary>
    /// History reads return at most the newest 500 rows; this cap also decides whether a synthetic
    /// Create row may be added.
    /// </summary>
    private const int MaxHistoryRows = 500;
    private const int MaxAppointmentPlaceLength = 200;
    /// <summary>
    /// Stands in for a missing assignee on either side of an assignment history line.
    /// </summary>
    private const string Unassigned = "Chưa giao";
    /// <summary>
    /// Track shows this in place of a null or empty value, so "" and null display the same way.
    /// </summary>
    private const string Blank = "(trống)";

    /// <summary>
    /// Applied to the absolute distance from now, so an appointment may lie up to 366 days in the
    /// past or in the future.
    /// </summary>
    private static readonly TimeSpan MaxAppointmentDistance = TimeSpan.FromDays(366);
    /// <summary>
    /// A fixed +07:00 offset with no daylight-saving rule; appointments are both stored and
    /// formatted at this offset.
    /// </summary>
    private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    // Chấp nhận số di động (10 số) và số bàn (11 số) của Việt Nam.
    private static readonly Regex PhoneRegex = new(@"^0\d{9,10}$", RegexOptions.Compiled);

    private readonly IRepository<FranchiseLead> _repository;
    private readonly IRepository<FranchiseLeadHistory> _historyRepository;
    private readonly IUserRepository<User> _userRepository;
    private readonly IUserRoleResolver _roleResolver;
    /// <summary>
    /// Used only to look up role holders when listing possible assignees.
    /// </summary>
    private readonly LadaDbContext _dbContext;
    private readonly IRepository<FranchisePortalAccessCode> _accessCodeRepository;
    private readonly IRepository<FranchisePortalVisit> _visitRepository;
    /// <summary>
    /// Performs the actual revocation of access codes and closes their open visits when a lead
    /// moves to Revoked.
    /// </summary>
    private readonly IFranchisePortalAccessCodeStore _accessCodeStore;
    /// <summary>
    /// Receives one Revoke history row for each access code this service revokes.
    /// </summary>
    private readonly IRepository<FranchisePortalAccessHistory> _accessHistoryRepository;

    public FranchiseLeadService(
        IRepository<FranchiseLead> repository,
        IRepository<FranchiseLeadHistory> historyRepository,
        IUserRepository<User> userRepository,
        IUserRoleResolver roleResolver,
        LadaDbContext dbContext,
        IRepository<FranchisePortalAccessCode> accessCodeRepository,
        IRepository<FranchisePortalVisit> visitRepository,
        IFranchisePortalAccessCodeStore accessCodeStore,
        IRepository<FranchisePortalAccessHistory> accessHistoryRepository)
    {
        _repository = repository;
        _historyRepository = historyRepository;
        _userRepository = userRepository;
        _roleResolver = roleResolver;
        _dbContext = dbContext;
        _accessCodeRepository = accessCodeRepository;
        _visitRepository = visitRepository;
        _accessCodeStore = accessCodeStore;
        _accessHistoryRepository = accessHistoryRepository;
    }

    /// <summary>
    /// Built fresh on each access from the code and visit queries; SearchAsync and ExportAsync take
    /// a single instance so the filter, the sort and the last-seen lookup all share it.
    /// </summary>
    private FranchiseLeadPortalVisits PortalVisits => new(_accessCodeRepository.Query(), _visitRepository.Query());

    /// <summary>
    /// Roles are fetched on every call, and the query comes back untranslated so callers can keep
    /// composing on it. Any id filtered out here surfaces as null or NotFound further up.
    /// </summary>
    private async Task<IQueryable<FranchiseLead>> ScopedAsync(FranchiseLeadActor actor)
    {
        var query = _repository.Query();
        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        return FranchiseLeadNavPermissions.ApplyScope(query, roles, actor.UserId);
    }

    /// <summary>
    /// Filters and sorts the scoped leads, pages them, and decorates the page with portal last-seen
    /// times and access-code details.
    /// </summary>
    public async Task<SmartTableResult<FranchiseLeadItem>> SearchAsync(SmartTableParam param, FranchiseLeadActor actor)
    {
        var portal = PortalVisits;
        var filter = FranchiseLeadSearchFilter.From(param);
        var query = filter.Apply(await ScopedAsync(actor), null, portal);

        // Example: PageSize 0 gives 20, 500 gives 200, and a null param or pagination gives 20.
        // PageIndex below 1 becomes 1, so page 3 at size 20 starts at row 40.
        var pageSize = param?.Pagination?.PageSize is > 0 ? Math.Min(param.Pagination.PageSize, MaxPageSize) : DefaultPageSize;
        var pageIndex = Math.Max(1, param?.Pagination?.PageIndex ?? 1);
        var start = (pageIndex - 1) * pageSize;

        // The count is taken on the filtered query before sorting and paging, so TotalRecord
        // covers every matching lead, not only the current page.
        var total = await query.CountAsync();
        var data = await FranchiseLeadSearchFilter.Sort(query, param, portal).AsNoTracking().Skip(start).Take(pageSize).ToListAsync();

        // Fill copies the entity onto a list item in memory; the entities were loaded without
        // tracking.
        var items = data.Select(x => Fill(new FranchiseLeadItem(), x)).ToList();

        // Dấu "đã truy cập" đi kèm danh sách: không cần mở chi tiết mới biết cổng đã được dùng.
        await AttachPortalLastSeenAsync(items, portal);
        // Each helper issues one batched query for the whole page rather than one query per lead.
        await AttachAccessCodesAsync(items, actor);

        // Example: 45 matches at page size 20 give 3 pages, and page 3 shows From 41, To 45. With
        // 0 matches, From, To and NumberOfPages are all 0.
        var numberOfPages = (int)Math.Ceiling(total / (double)pageSize);
        return new SmartTableResult<FranchiseLeadItem>
        {
            Items = items,
            TotalRecord = total,
            NumberOfPages = numberOfPages,
            From = total == 0 ? 0 : start + 1,
            To = Math.Min(start + pageSize, total),
            LastPage = numberOfPages
        };
    }

    /// <summary>
    /// Returns null both for a missing id and for a lead outside the actor's scope. The single item
    /// is wrapped in a one-element collection so the batch helpers can be reused.
    /// </summary>
    public async Task<FranchiseLeadDetailItem?> GetByIdAsync(int id, FranchiseLeadActor actor)
    {
        var lead = await (await ScopedAsync(actor)).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (lead == null) return null;

        var item = ToDetail(lead);
        await AttachPortalLastSeenAsync([item], PortalVisits);
        await AttachAccessCodesAsync([item], actor);
        return item;
    }

    /// <summary>
    /// One lookup covers every item; an item whose id is absent from the returned dictionary gets a
    /// null last-seen time.
    /// </summary>
    private static async Task AttachPortalLastSeenAsync(IReadOnlyCollection<FranchiseLeadItem> items, FranchiseLeadPortalVisits portal)
    {
        if (items.Count == 0) return;

        var lastSeen = await portal.LastSeenByLeadAsync(items.Select(x => x.Id).ToList());
        foreach (var item in items)
        {
            item.PortalLastSeenAt = lastSeen.TryGetValue(item.Id, out var at) ? at : null;
        }
    }

    /// <summary>Gắn mã truy cập cổng của từng đăng ký và quyền xem/tạo mã của người đang xem.</summary>
    private async Task AttachAccessCodesAsync(IReadOnlyCollection<FranchiseLeadItem> items, FranchiseLeadActor actor)
    {
        // If the viewer lacks CanView this returns early, leaving AccessCode null and both Can
        // flags at their defaults.
        if (items.Count == 0) return;

        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        var flags = FranchisePortalNavPermissions.ResolveAccess(roles);
        if (!flags.CanView) return;

        var leadIds = items.Select(x => x.Id).ToList();
        // Codes are narrowed by the portal permission scope for the same roles, and the lead query
        // is passed alongside the codes so that scope can refer to leads.
        var scoped = FranchisePortalNavPermissions.ApplyScope(_accessCodeRepository.Query(), _repository.Query(), roles, actor.UserId)
            .AsNoTracking();

        // The anonymous projection loads only the fields needed here, and only for codes linked to
        // a lead on the current page.
        var codes = await scoped.Where(c => c.FranchiseLeadId != null && leadIds.Contains(c.FranchiseLeadId.Value))
            .Select(c => new { c.Id, LeadId = c.FranchiseLeadId!.Value, c.CodePrefix, c.Status, c.ExpiresAt, c.CreatedTime, c.LastAccessAt, c.AccessCount })
            .ToListAsync();

        var now = DateTimeHelper.CurrentTime();
        // Grouping happens in memory after the query returns, so each lead's list holds every code
        // visible to the viewer.
        var byLead = codes.GroupBy(c => c.LeadId).ToDictionary(
            g => g.Key,
            g => g.ToList());

        foreach (var item in items)
        {
            var leadCodes = byLead.GetValueOrDefault(item.Id) ?? [];
            // Counts codes by their stored Active status alone, with no check against ExpiresAt.
            var liveCount = leadCodes.Count(c => c.Status == FranchisePortalAccessCodeStatus.Active);

            // Ưu tiên mã còn hoạt động; không có thì hiện mã tạo gần nhất.
            var code = leadCodes
                .OrderByDescending(c => c.Status == FranchisePortalAccessCodeStatus.Active)
                .ThenByDescending(c => c.CreatedTime)
                .ThenByDescending(c => c.Id)
                .FirstOrDefault();

            if (code != null)
            {
                // A throwaway entity carrying only Status and ExpiresAt lets
                // FranchisePortalAccessCodeStates.Of derive the display state at "now". Labels
                // must hold an entry for every state it can return.
                var state = FranchisePortalAccessCodeStates.Of(new FranchisePortalAccessCode { Status = code.Status, ExpiresAt = code.ExpiresAt }, now);
                item.AccessCode = new FranchiseLeadAccessCodeItem
                {
                    Id = code.Id,
                    CodePrefix = code.CodePrefix,
                    State = state,
                    StateName = FranchisePortalAccessCodeStates.Labels[state],
                    ExpiresAt = code.ExpiresAt,
                    LastAccessAt = code.LastAccessAt,
                    AccessCount = code.AccessCount,
                    LiveCount = liveCount
                };
            }

            // Người quản lý toàn bộ xem được mọi mã; còn lại chỉ đăng ký mình phụ trách mới thao tác tiếp mã được.
            item.CanViewAccessCode = flags.CanManageAll || item.PicId == actor.UserId;
            // Creating a code needs the create flag, the viewer being the lead's assignee, and no
            // Active code. A manage-all viewer who is not the assignee can view but cannot create.
            item.CanCreateAccessCode = flags.CanCreate && item.PicId == actor.UserId && liveCount == 0;
        }
    }

    /// <summary>
    /// The scope check runs first, so an out-of-scope lead yields null rather than its history.
    /// Rows come newest first, with Id breaking ties on equal timestamps.
    /// </summary>
    public async Task<List<FranchiseLeadHistoryItem>?> GetHistoryAsync(int id, FranchiseLeadActor actor)
    {
        var lead = await (await ScopedAsync(actor)).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (lead == null) return null;

        var rows = await _historyRepository.Query().AsNoTracking()
            .Where(x => x.FranchiseLeadId == id)
            .OrderByDescending(x => x.CreatedTime).ThenByDescending(x => x.Id)
            .Take(MaxHistoryRows)
            .ToListAsync();

        var items = rows.Select(ToHistoryItem).ToList();

        // Dữ liệu cũ chưa có dòng Tạo: dựng một dòng từ chính đăng ký.
        if (rows.Count < MaxHistoryRows && rows.All(x => x.Action != FranchiseLeadHistoryAction.Create))
        {
            items.Add(new FranchiseLeadHistoryItem
            {
                Action = FranchiseLeadHistoryAction.Create,
                ActionName = EnumHelper.GetDescription(FranchiseLeadHistoryAction.Create),
                Changes = { ChannelLine(lead.Channel) },
                CreatedTime = lead.CreatedTime,
                CreatedByUserName = lead.CreatedByUserName
            });
        }

        return items;
    }

    /// <summary>
    /// Checks, in order: model present, create permission, field validation, note length, duplicate
    /// phone, then assignee. It then inserts the lead with status New together with a Create
    /// history row.
    /// </summary>
    public async Task<FranchiseLeadResult> CreateAsync(FranchiseLeadCreateModel model, FranchiseLeadActor actor)
    {
        if (model == null) return FranchiseLeadResult.Invalid("Thiếu thông tin đăng ký.");

        // Endpoint tự kiểm tra quyền nhập, không dựa vào việc menu bị ẩn.
        var flags = FranchiseLeadNavPermissions.Resolve(await _roleResolver.GetRolesAsync(actor.UserId));
        if (!flags.CanCreate) return FranchiseLeadResult.Invalid("Bạn không có quyền nhập đăng ký nhượng quyền.");

        var (input, error) = Validate(model, null);
        if (input == null) return FranchiseLeadResult.Invalid(error!);

        var note = TrimToNull(model.Note);
        if (note != null && note.Length > MaxNoteLength)
            return FranchiseLeadResult.Invalid($"Ghi chú tối đa {MaxNoteLength} ký tự.");

        // The duplicate search uses the unscoped repository, so it also finds leads assigned to
        // other people, which is why the message tells the user to ask a manager. exceptId is 0
        // because no lead is being edited.
        var existingId = await FindLeadByPhoneAsync(input.PhoneNumber, exceptId: 0);
        if (existingId != null)
            return FranchiseLeadResult.Invalid(
                $"Số điện thoại {input.PhoneNumber} đã có đăng ký {FranchiseLeadOptions.FormatRegistrationCode(existingId.Value)} — " +
                "mở đăng ký đó để cập nhật thay vì nhập mới. Không thấy nó trong danh sách của bạn nghĩa là đăng ký đang do người khác phụ trách: hãy báo quản lý.");

        // Assigners may choose anyone or no one (a null or non-positive PicId becomes null);
        // everyone else is assigned to themselves. Example: a non-assigner sending PicId 5 still
        // gets their own id.
        var picId = flags.CanAssign ? (model.PicId is > 0 ? model.PicId : null) : actor.UserId;
        string? picName = null;
        if (picId != null)
        {
            // The actor's own id also goes through this check, so a creator without view rights,
            // or one no longer employed, gets its error.
            var (name, assigneeError) = await ResolveAssigneeAsync(picId.Value);
            if (assigneeError != null) return FranchiseLeadResult.Invalid(assigneeError);
            picName = name;
        }

        // The initial note is stored as StatusNote and also passed to the Create history row.
        var lead = new FranchiseLead
        {
            Status = FranchiseLeadStatus.New,
            StatusNote = note,
            PicId = picId,
            PicUserName = picName,
            CreatedBy = actor.UserId,
            CreatedByUserName = actor.UserName
        };
        Apply(lead, input);
        // For a new lead, CreatedTime is set to the same instant as UpdatedTime.
        var now = Stamp(lead, actor);
        lead.CreatedTime = now;

        var changes = new List<string> { ChannelLine(input.Channel) };
        if (picName != null) changes.Add("Người phụ trách: " + picName);

        // SaveWithHistoryAsync calls buildHistory only after the insert has run, so History reads
        // lead.Id after the insert.
        await SaveWithHistoryAsync(
            () => _repository.InsertAsync(lead),
            () => History(lead, FranchiseLeadHistoryAction.Create, actor, now, changes, note, newStatus: lead.Status));

        return FranchiseLeadResult.Ok(lead.Id);
    }

    /// <summary>
    /// The lead is loaded with tracking because it is modified and saved; an out-of-scope id
    /// returns NotFound.
    /// </summary>
    public async Task<FranchiseLeadResult> UpdateAsync(FranchiseLeadModel model, FranchiseLeadActor actor)
    {
        if (model == null) return FranchiseLeadResult.Invalid("Thiếu thông tin đăng ký.");

        var lead = await (await ScopedAsync(actor)).FirstOrDefaultAsync(x => x.Id == model.Id);
        if (lead == null) return FranchiseLeadResult.NotFound();

        var (input, error) = Validate(model, lead);
        if (input == null) return FranchiseLeadResult.Invalid(error!);

        // The duplicate check runs only when the number actually changes, and it excludes this
        // lead itself.
        if (input.PhoneNumber != lead.PhoneNumber)
        {
            // Không cho đổi sang số đã thuộc một đăng ký khác.
            var existingId = await FindLeadByPhoneAsync(input.PhoneNumber, lead.Id);
            if (existingId != null)
                return FranchiseLeadResult.Invalid($"Số điện thoại {input.PhoneNumber} đã thuộc đăng ký {FranchiseLeadOptions.FormatRegistrationCode(existingId.Value)}.");
        }

        // Only the fields listed here are compared; status, note and assignee are changed through
        // their own methods. Enums are compared by their descriptions and booleans as Có/Không.
        var changes = new List<string>();
        Track(changes, "Họ tên", lead.FullName, input.FullName);
        Track(changes, "Số điện thoại", lead.PhoneNumber, input.PhoneNumber);
        Track(changes, "Tỉnh, thành", lead.ProvinceName, input.ProvinceName);
        Track(changes, "Khu vực", lead.Area, input.Area);
        Track(changes, "Báo khi mở khu vực", YesNo(lead.NotifyWhenOpen), YesNo(input.NotifyWhenOpen));
        // BusinessLabel falls back to the raw code, so a retired code still yields a readable old
        // value.
        Track(changes, "Doanh nghiệp", BusinessLabel(lead.BusinessStatus), BusinessLabel(input.BusinessStatus));
        Track(changes, "Nghề nghiệp", lead.Occupation, input.Occupation);
        Track(changes, "Kênh tiếp nhận", EnumHelper.GetDescription(lead.Channel), EnumHelper.GetDescription(input.Channel));

        // Không có gì thay đổi thì không ghi lịch sử — tránh dòng nhiễu do bấm lưu nhầm.
        if (changes.Count == 0) return FranchiseLeadResult.Ok(lead.Id);

        // Apply must come after the Track calls, because Track reads the old values from the
        // entity.
        Apply(lead, input);
        var now = Stamp(lead, actor);
        await SaveWithHistoryAsync(
            () => _repository.UpdateAsync(lead),
            () => History(lead, FranchiseLeadHistoryAction.Update, actor, now, changes));

        return FranchiseLeadResult.Ok(lead.Id);
    }

    /// <summary>
    /// Validates the requested status and note before loading the lead. Enum.IsDefined rejects
    /// integers that are not declared members of the enum.
    /// </summary>
    public async Task<FranchiseLeadResult> UpdateStatusAsync(FranchiseLeadStatusModel model, FranchiseLeadActor actor)
    {
        if (model == null || !Enum.IsDefined(typeof(FranchiseLeadStatus), model.Status))
            return FranchiseLeadResult.Invalid("Trạng thái không hợp lệ.");

        var note = TrimToNull(model.StatusNote);
        if (note != null && note.Length > MaxNoteLength)
            return FranchiseLeadResult.Invalid($"Ghi chú tối đa {MaxNoteLength} ký tự.");

        // Appointment fields are validated only when the target is Consulting; for any other
        // status they are ignored and produce no error.
        var (appointmentAt, appointmentPlace, appointmentError) = model.Status == FranchiseLeadStatus.Consulting
            ? ValidateAppointment(model, DateTimeHelper.CurrentTime())
            : (null, null, null);
        if (appointmentError != null) return FranchiseLeadResult.Invalid(appointmentError);

        var lead = await (await ScopedAsync(actor)).FirstOrDefaultAsync(x => x.Id == model.Id);
        if (lead == null) return FranchiseLeadResult.NotFound();

        var oldStatus = lead.Status;
        var statusChanged = oldStatus != model.Status;
        // The note is already trimmed, and null compares equal to empty, so clearing an empty note
        // is not counted as a change.
        var noteChanged = !string.Equals(lead.StatusNote ?? string.Empty, note ?? string.Empty, StringComparison.Ordinal);

        // Lịch hẹn chỉ được đọc và ghi trong nhánh "Đã hẹn gặp".
        var appointmentChanges = new List<string>();
        if (model.Status == FranchiseLeadStatus.Consulting)
        {
            // Both sides are formatted at +07:00 to the minute, so the same instant sent with a
            // different offset does not register as a change.
            Track(appointmentChanges, "Lịch hẹn", FormatAppointment(lead.AppointmentAt), FormatAppointment(appointmentAt));
            Track(appointmentChanges, "Địa điểm hẹn", lead.AppointmentPlace, appointmentPlace);
        }
        var appointmentChanged = appointmentChanges.Count > 0;

        // Không đổi gì không ghi dòng lịch sử — tránh nhiễu do bấm lưu nhầm.
        if (!statusChanged && !noteChanged && !appointmentChanged) return FranchiseLeadResult.Ok(lead.Id);

        // The transition rule applies only to real status changes; note-only and appointment-only
        // saves skip it.
        if (statusChanged && !FranchiseLeadStatusRules.AllowsManualChange(oldStatus, model.Status))
        {
            var targets = string.Join(", ", FranchiseLeadStatusRules.BlockedManualTargets(oldStatus).Select(s => $"\"{EnumHelper.GetDescription(s)}\""));
            return FranchiseLeadResult.Invalid($"Đăng ký đang ở \"{EnumHelper.GetDescription(oldStatus)}\" nên không chuyển lại về {targets}.");
        }

        lead.Status = model.Status;
        // Overwritten even when note is null, which is how a note gets cleared.
        lead.StatusNote = note;
        // Chỉ ghi lịch hẹn khi nó đổi; chuyển sang trạng thái khác thì giữ nguyên lịch hẹn cũ.
        if (appointmentChanged)
        {
            lead.AppointmentAt = appointmentAt;
            lead.AppointmentPlace = appointmentPlace;
        }
        var now = Stamp(lead, actor);

        // Bản ghi lịch sử chỉ mang ghi chú khi chính ghi chú đổi.
        var historyNote = noteChanged ? note : null;

        var changes = new List<string>(appointmentChanges);
        // With a status change the history row already carries old and new status, so the "note
        // cleared" line is added only when the status stays the same.
        if (!statusChanged && noteChanged && note == null) changes.Add("Đã xoá ghi chú");

        // Chuyển sang Thu hồi thì huỷ mọi mã truy cập cổng còn hoạt động của đăng ký.
        var liveCodeIds = model.Status == FranchiseLeadStatus.Revoked
            ? await _accessCodeRepository.Query()
                .Where(x => x.FranchiseLeadId == lead.Id && x.Status == FranchisePortalAccessCodeStatus.Active)
                .Select(x => x.Id)
                .ToListAsync()
            : [];

        // Precedence is Status, then Appointment, then Note. Example: same status, with both a new
        // appointment and a new note, is recorded as Appointment and keeps the note.
        var action = statusChanged
            ? FranchiseLeadHistoryAction.Status
            : appointmentChanged
                ? FranchiseLeadHistoryAction.Appointment
                : FranchiseLeadHistoryAction.Note;

        // revokedCount is captured by the save closure. Its revocation line is appended to changes
        // before buildHistory runs, so it lands in the same history row.
        var revokedCount = 0;
        await SaveWithHistoryAsync(
            async () =>
            {
                await _repository.UpdateAsync(lead);
                revokedCount = await RevokeAccessCodesAsync(liveCodeIds, actor, now);
                if (revokedCount > 0) changes.Add(revokedCount == 1 ? "Thu hồi mã truy cập cổng" : $"Thu hồi {revokedCount} mã truy cập cổng");
            },
            () => History(lead, action, actor, now, changes, historyNote,
                oldStatus: statusChanged ? oldStatus : null,
                newStatus: statusChanged ? model.Status : null));

        var result = FranchiseLeadResult.Ok(lead.Id);
        result.RevokedAccessCodeCount = revokedCount;
        return result;
    }

    /// <summary>
    /// Called from inside UpdateStatusAsync's save step. For each id it revokes the code, closes
    /// its open visits and writes an access-history row, counting only the codes the store reports
    /// as newly revoked.
    /// </summary>
    private async Task<int> RevokeAccessCodesAsync(IReadOnlyCollection<int> accessCodeIds, FranchiseLeadActor actor, DateTimeOffset at)
    {
        // The reason is built from the Revoked description, so it matches the status label shown
        // elsewhere.
        var reason = "Đăng ký chuyển sang \"" + EnumHelper.GetDescription(FranchiseLeadStatus.Revoked) + "\"";
        var revoked = 0;

        foreach (var id in accessCodeIds)
        {
            // Mã đã bị huỷ trước đó thì bỏ qua.
            if (!await _accessCodeStore.RevokeAsync(id, reason, at, actor.UserId, actor.UserName)) continue;

            var closed = await _accessCodeStore.EndOpenVisitsAsync(id, at, actor.UserId, actor.UserName);

            var historyLines = new List<string> { "Lý do: " + reason };
            // The closed-sessions line is added only when at least one visit was ended.
            if (closed > 0) historyLines.Add($"Đóng {closed} phiên đang mở");

            // Tên người làm là tên lúc bấm.
            await _accessHistoryRepository.InsertAsync(new FranchisePortalAccessHistory
            {
                AccessCodeId = id,
                Action = FranchisePortalAccessHistoryAction.Revoke,
                Detail = string.Join('\n', historyLines),
                CreatedTime = at,
                UpdatedTime = at,
                CreatedBy = actor.UserId,
                CreatedByUserName = actor.UserName,
                UpdatedBy = actor.UserId,
                UpdatedByUserName = actor.UserName
            });

            revoked++;
        }

        return revoked;
    }

    /// <summary>
    /// A caller without assign permission gets NotFound here, not Invalid. The new assignee is
    /// resolved before the no-op comparison, so an invalid assignee errors even if nothing would
    /// change.
    /// </summary>
    public async Task<FranchiseLeadResult> AssignAsync(FranchiseLeadAssignModel model, FranchiseLeadActor actor)
    {
        if (model == null) return FranchiseLeadResult.Invalid("Thiếu thông tin giao việc.");

        var flags = FranchiseLeadNavPermissions.Resolve(await _roleResolver.GetRolesAsync(actor.UserId));
        if (!flags.CanAssign) return FranchiseLeadResult.NotFound();

        var lead = await (await ScopedAsync(actor)).FirstOrDefaultAsync(x => x.Id == model.Id);
        if (lead == null) return FranchiseLeadResult.NotFound();

        // A null or non-positive PicId means unassign; if the lead is already unassigned, the
        // comparison below returns Ok without writing history.
        var picId = model.PicId is > 0 ? model.PicId : null;
        string? picName = null;
        if (picId != null)
        {
            var (name, assigneeError) = await ResolveAssigneeAsync(picId.Value);
            if (assigneeError != null) return FranchiseLeadResult.Invalid(assigneeError);
            picName = name;
        }

        if (picId == lead.PicId) return FranchiseLeadResult.Ok(lead.Id);

        // Example line: "Người phụ trách: Chưa giao → <name>" when a lead first gets an assignee.
        var change = "Người phụ trách: " + (lead.PicUserName ?? Unassigned) + " → " + (picName ?? Unassigned);
        lead.PicId = picId;
        lead.PicUserName = picName;
        var now = Stamp(lead, actor);
        await SaveWithHistoryAsync(
            () => _repository.UpdateAsync(lead),
            () => History(lead, FranchiseLeadHistoryAction.Assign, actor, now, [change]));

        return FranchiseLeadResult.Ok(lead.Id);
    }

    /// <summary>
    /// Ids are reduced to distinct positive values before the size check; both count checks run
    /// before the permission check.
    /// </summary>
    public async Task<FranchiseLeadAssignManyResult> AssignManyAsync(FranchiseLeadAssignManyModel model, FranchiseLeadActor actor)
    {
        var ids = (model?.Ids ?? [])
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        if (ids.Count == 0) return FranchiseLeadAssignManyResult.Invalid("Chưa chọn đăng ký nào để giao.");
        if (ids.Count > MaxAssignLeads) return FranchiseLeadAssignManyResult.Invalid($"Mỗi lần giao tối đa {MaxAssignLeads} đăng ký.");

        var flags = FranchiseLeadNavPermissions.Resolve(await _roleResolver.GetRolesAsync(actor.UserId));
        if (!flags.CanAssign) return FranchiseLeadAssignManyResult.Invalid("Bạn không có quyền giao người phụ trách.");

        // model cannot be null here, because a null model produces an empty id list and returns
        // earlier.
        var picId = model!.PicId is > 0 ? model.PicId : null;
        string? picName = null;
        if (picId != null)
        {
            var (name, assigneeError) = await ResolveAssigneeAsync(picId.Value);
            if (assigneeError != null) return FranchiseLeadAssignManyResult.Invalid(assigneeError);
            picName = name;
        }

        // Chỉ giao những đăng ký nằm trong phạm vi của người giao việc.
        var leads = await (await ScopedAsync(actor)).Where(x => ids.Contains(x.Id)).ToListAsync();
        var toAssign = leads.Where(x => x.PicId != picId).ToList();
        var result = new FranchiseLeadAssignManyResult
        {
            Result = Result.Ok,
            AssignedCount = toAssign.Count,
            UnchangedCount = leads.Count - toAssign.Count,
            NotFoundCount = ids.Count - leads.Count,
            PicUserName = picName
        };
        // When nothing needs changing, no transaction is opened and the counts are returned as
        // they are.
        if (toAssign.Count == 0) return result;

        // One transaction covers every lead and history row; any failure rolls all of them back
        // and rethrows, so a partial batch is never committed. Each lead gets its own Stamp time.
        await using var transaction = _repository.BeginTransaction();
        try
        {
            foreach (var lead in toAssign)
            {
                var change = "Người phụ trách: " + (lead.PicUserName ?? Unassigned) + " → " + (picName ?? Unassigned);
                lead.PicId = picId;
                lead.PicUserName = picName;
                var now = Stamp(lead, actor);
                await _repository.UpdateAsync(lead);
                await _historyRepository.InsertAsync(History(lead, FranchiseLeadHistoryAction.Assign, actor, now, [change]));
            }
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }

        return result;
    }

    public async Task<List<FranchiseLeadAssigneeItem>> GetAssigneesAsync()
    {
        // Người nhận phải tự mở được đăng ký vừa được giao: chỉ liệt kê người có một trong hai role.
        var userIds = await RoleHolders.GetUserIdsAsync(_dbContext, ["FranchiseLead.Search", "FranchiseLead.Manage"]);
        // With no role holders, the user query is skipped entirely.
        if (userIds.Count == 0) return [];

        var idList = userIds.ToList();
        // Lists only users still employed at the current time, sorted by full name. Null names
        // become empty strings so the client always receives strings.
        return await _userRepository.Query()
            .Where(u => idList.Contains(u.Id))
            .Where(ChatAgentAvailabilityResolver.IsStillEmployed(DateTimeHelper.CurrentTime()))
            .OrderBy(u => u.FullName)
            .Select(u => new FranchiseLeadAssigneeItem { Id = u.Id, FullName = u.FullName ?? string.Empty, UserName = u.UserName ?? string.Empty })
            .ToListAsync();
    }

    /// <summary>
    /// Uses the same permission check, filter, scope and sort as search, but without paging, and
    /// builds an Excel file from the result.
    /// </summary>
    public async Task<FranchiseLeadFileResult> ExportAsync(SmartTableParam param, FranchiseLeadActor actor)
    {
        // Kiểm tra quyền xuất cả khi gọi thẳng endpoint.
        var flags = FranchiseLeadNavPermissions.Resolve(await _roleResolver.GetRolesAsync(actor.UserId));
        if (!flags.CanExport) return new FranchiseLeadFileResult { Result = Result.Error, Message = "Không có quyền xuất danh sách." };

        var portal = PortalVisits;
        var filter = FranchiseLeadSearchFilter.From(param);
        var query = filter.Apply(await ScopedAsync(actor), null, portal);

        var rows = await FranchiseLeadSearchFilter.Sort(query, param, portal).AsNoTracking().Take(MaxExportRows + 1).ToListAsync();
        // Example: 10,001 matching rows return this error, while exactly 10,000 are exported.
        if (rows.Count > MaxExportRows)
            return new FranchiseLeadFileResult { Result = Result.Error, Message = $"Quá {MaxExportRows:N0} dòng — hãy thu hẹp bộ lọc (khoảng ngày, trạng thái) rồi xuất lại." };

        var lastSeen = await portal.LastSeenByLeadAsync(rows.Select(x => x.Id).ToList());

        return new FranchiseLeadFileResult
        {
            Result = Result.Ok,
            Content = FranchiseLeadExcelBuilder.Build(rows, lastSeen),
            FileName = $"dang-ky-nhuong-quyen-{DateTimeHelper.CurrentTime():yyyyMMdd-HHmm}.xlsx"
        };
    }

    /// <summary>
    /// The same now is passed to the filter and to Build, so filtering and backlog grouping use one
    /// reference instant.
    /// </summary>
    public async Task<FranchiseLeadBacklogItem> GetBacklogAsync(SmartTableParam param, FranchiseLeadActor actor)
    {
        var now = DateTimeOffset.Now;
        var filter = FranchiseLeadSearchFilter.From(param);

        var query = filter.Apply(await ScopedAsync(actor), now, PortalVisits);

        var rows = await FranchiseLeadBacklog.Rows(query.AsNoTracking()).ToListAsync();
        return FranchiseLeadBacklog.Build(rows, now);
    }

    public async Task<List<FranchiseLeadTimelineItem>> GetStatusTimelineAsync(FranchiseLeadTimelineModel model, FranchiseLeadActor actor)
    {
        var ids = (model?.Ids ?? [])
            .Where(id => id > 0)
            .Distinct()
            .Take(MaxTimelineLeads)
            .ToList();
        if (ids.Count == 0) return [];

        // Leads outside the actor's scope are dropped here and do not appear in the result at all.
        var inScope = (await ScopedAsync(actor)).AsNoTracking().Where(x => ids.Contains(x.Id));
        var leads = await inScope
            .Select(x => new { x.Id, x.CreatedTime, x.UpdatedTime, x.Status })
            .ToListAsync();
        var visible = leads.Select(x => x.Id).ToList();

        // Chỉ lấy dòng đổi trạng thái: sửa ghi chú không làm đổi quá trình.
        var rows = await _historyRepository.Query().AsNoTracking()
            .Where(x => visible.Contains(x.FranchiseLeadId)
                && x.Action == FranchiseLeadHistoryAction.Status
                && x.NewStatus != null && x.CreatedTime != null)
            .Select(x => new
            {
                x.FranchiseLeadId, x.Id, x.CreatedTime, x.OldStatus, x.NewStatus
            })
            .ToListAsync();

        // NewStatus and CreatedTime were filtered to non-null values, so these reads never fall
        // back. A lead with no rows gets an empty sequence from the lookup.
        var changes = rows.ToLookup(
            x => x.FranchiseLeadId,
            x => new FranchiseLeadStatusTimeline.Change(x.Id, x.CreatedTime.GetValueOrDefault(), x.OldStatus, x.NewStatus!.Value));

        return leads.Select(l => new FranchiseLeadTimelineItem
        {
            Id = l.Id,
            Spans = FranchiseLeadStatusTimeline.Build(l.CreatedTime, l.UpdatedTime, l.Status, changes[l.Id])
        }).ToList();
    }

    /// <summary>
    /// Returns a LeadInput with an empty error, or a null input with the first failing rule's
    /// message. The order is name, phone, province, area, business status, occupation, then
    /// channel. current is null for creation.
    /// </summary>
    private static (LeadInput? Input, string? Error) Validate(FranchiseLeadModel model, FranchiseLead? current)
    {
        var fullName = model.FullName?.Trim() ?? string.Empty;
        if (fullName.Length < MinNameLength || fullName.Length > MaxNameLength)
            return (null, $"Họ tên từ {MinNameLength} đến {MaxNameLength} ký tự.");

        // Giữ nguyên số cũ của đăng ký: sửa đăng ký cũ vẫn phải lưu được dù số cũ không qua được luật số điện thoại.
        var keepPhone = current != null && model.PhoneNumber?.Trim() == current.PhoneNumber;
        // The trimmed input is compared with the stored number; any other value is normalized, and
        // a null result becomes "", which fails the pattern.
        var phoneNumber = keepPhone
            ? current!.PhoneNumber
            : FranchiseLeadOptions.NormalizePhone(model.PhoneNumber) ?? string.Empty;
        if (!keepPhone && !PhoneRegex.IsMatch(phoneNumber))
            return (null, "Số điện thoại chưa đúng — nhập số di động 10 chữ số hoặc số bàn 11 chữ số, bắt đầu bằng 0.");

        var provinceCode = model.ProvinceCode?.Trim() ?? string.Empty;
        // "khac" selects "other province", which makes Area mandatory and is the only case where
        // NotifyWhenOpen can be true.
        var isOtherProvince = provinceCode == "khac";

        string provinceName;
        // current is null on creation, so this branch applies only to edits that keep the lead's
        // existing province code.
        if (current != null && provinceCode == current.ProvinceCode)
        {
            // Mã cũ có thể không còn trong danh sách chuẩn — lưu tên cũ, không bắt sửa danh mục.
            provinceName = current.ProvinceName;
        }
        else if (isOtherProvince)
        {
            provinceName = "Tỉnh, thành khác";
        }
        else if (FranchiseLeadOptions.Provinces.FirstOrDefault(p => p.Code == provinceCode) is { } province)
        {
            provinceName = province.Name;
        }
        else
        {
            return (null, "Chọn tỉnh, thành trong danh sách.");
        }

        var area = TrimToNull(model.Area);
        if (area != null && area.Length > MaxAreaLength)
            return (null, $"Khu vực tối đa {MaxAreaLength} ký tự.");

        // Tỉnh, thành khác: bắt buộc ghi khu vực.
        if (isOtherProvince && area == null)
            return (null, "Tỉnh, thành khác: nhập tỉnh và khu vực người đăng ký quan tâm.");

        // Mã tình trạng cũ của chính đăng ký vẫn được giữ dù đã ngừng dùng.
        var businessStatus = TrimToNull(model.BusinessStatus);
        // A code equal to the lead's current one is accepted without a label; any other code must
        // have a label in FranchiseLeadOptions.
        if (businessStatus != null && businessStatus != current?.BusinessStatus
            && FranchiseLeadOptions.BusinessStatusLabel(businessStatus) == null)
            return (null, "Tình trạng doanh nghiệp không hợp lệ.");

        var occupation = TrimToNull(model.Occupation);
        if (occupation != null && occupation.Length > MaxOccupationLength)
            return (null, $"Nghề nghiệp tối đa {MaxOccupationLength} ký tự.");

        // Đăng ký đến từ cổng web giữ nguyên kênh đó khi sửa.
        if (current != null && current.Channel == FranchiseLeadChannel.WebPortal)
            return (input(FranchiseLeadChannel.WebPortal), string.Empty);

        // Only channels in the manual list are accepted, both for new leads and for edits of leads
        // that were entered manually.
        if (!FranchiseLeadFilterOptions.ManualChannels.Contains(model.Channel))
            return (null, "Chọn kênh tiếp nhận.");

        return (input(model.Channel), string.Empty);

        // The local function captures the validated values above, so both return paths build their
        // input from the same fields.
        LeadInput input(FranchiseLeadChannel channel) => new(
            FullName: fullName,
            PhoneNumber: phoneNumber,
            ProvinceCode: provinceCode,
            ProvinceName: provinceName,
            Area: area,
            // Báo khi mở khu vực chỉ áp dụng cho tỉnh, thành khác.
            NotifyWhenOpen: isOtherProvince && model.NotifyWhenOpen,
            BusinessStatus: businessStatus,
            Occupation: occupation,
            Channel: channel);
    }

    /// <summary>
    /// Returns the appointment time normalized to +07:00 with seconds and sub-seconds dropped.
    /// Example: 10:30:45 at +00:00 becomes 17:30:00 at +07:00. A missing time is an error, and the
    /// place stays optional.
    /// </summary>
    private static (DateTimeOffset? At, string? Place, string? Error) ValidateAppointment(FranchiseLeadStatusModel model, DateTimeOffset now)
    {
        if (model.AppointmentAt is not { } requested)
            return (null, null, "Chọn ngày giờ hẹn gặp / khảo sát.");

        // Quy về giờ Việt Nam và bỏ phần giây.
        var local = requested.ToOffset(VietnamOffset);
        var at = new DateTimeOffset(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, VietnamOffset);
        // Duration() takes the absolute distance, so a time 367 days away in either direction is
        // rejected.
        if ((at - now).Duration() > MaxAppointmentDistance)
            return (null, null, "Lịch hẹn phải trong vòng một năm tính từ hôm nay — kiểm tra lại năm.");

        var place = TrimToNull(model.AppointmentPlace);
        if (place != null && place.Length > MaxAppointmentPlaceLength)
            return (null, null, $"Địa điểm hẹn tối đa {MaxAppointmentPlaceLength} ký tự.");

        return (at, place, null);
    }

    /// <summary>
    /// Uses the invariant culture at +07:00, so the same instant always yields the same text. Null
    /// stays null, which Track shows as "(trống)".
    /// </summary>
    private static string? FormatAppointment(DateTimeOffset? at)
    {
        return at.HasValue
            ? at.Value.ToOffset(VietnamOffset).ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Copies only the validated input fields; status, assignee and audit fields are left
    /// untouched.
    /// </summary>
    private static void Apply(FranchiseLead lead, LeadInput input)
    {
        lead.FullName = input.FullName;
        lead.PhoneNumber = input.PhoneNumber;
        lead.ProvinceCode = input.ProvinceCode;
        lead.ProvinceName = input.ProvinceName;
        lead.Area = input.Area;
        lead.NotifyWhenOpen = input.NotifyWhenOpen;
        lead.BusinessStatus = input.BusinessStatus;
        lead.Occupation = input.Occupation;
        lead.Channel = input.Channel;
    }

    /// <summary>Đăng ký gần nhất có cùng số điện thoại, trừ đăng ký đang sửa.</summary>
    private async Task<int?> FindLeadByPhoneAsync(string phoneNumber, int exceptId)
    {
        // The query ignores actor scope, so it can find any lead. It uses exact equality on the
        // stored number and returns the highest Id, or null when none matches.
        return await _repository.Query().AsNoTracking()
            .Where(x => x.PhoneNumber == phoneNumber && x.Id != exceptId)
            .OrderByDescending(x => x.Id)
            .Select(x => (int?)x.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// The user must exist and still be employed at the current time, and their own roles must
    /// allow viewing leads. The display name falls back to UserName when FullName is blank.
    /// </summary>
    private async Task<(string? Name, string? Error)> ResolveAssigneeAsync(int picId)
    {
        var user = await _userRepository.Query()
            .Where(u => u.Id == picId)
            .Where(ChatAgentAvailabilityResolver.IsStillEmployed(DateTimeHelper.CurrentTime()))
            .Select(u => new { u.Id, u.FullName, u.UserName })
            .FirstOrDefaultAsync();
        if (user == null) return (null, "Người được giao không tồn tại hoặc đã nghỉ việc.");

        // Người nhận phải mở được đăng ký vừa được giao.
        var flags = FranchiseLeadNavPermissions.Resolve(await _roleResolver.GetRolesAsync(picId));
        if (!flags.CanView) return (null, "Người được giao chưa có quyền xem đăng ký nhượng quyền (cần role FranchiseLead.Search hoặc FranchiseLead.Manage).");

        return (string.IsNullOrWhiteSpace(user.FullName) ? user.UserName : user.FullName, null);
    }

    /// <summary>Lưu đăng ký và dòng lịch sử trong cùng một transaction.</summary>
    private async Task SaveWithHistoryAsync(Func<Task> saveLead, Func<FranchiseLeadHistory> buildHistory)
    {
        // saveLead runs before buildHistory, so the history row is built from the lead's state
        // after it was saved. Any exception rolls back both and is rethrown.
        await using var transaction = _repository.BeginTransaction();
        try
        {
            await saveLead();
            await _historyRepository.InsertAsync(buildHistory());
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// An empty or null change list is stored as null rather than as an empty string. Created and
    /// updated audit fields all take the same instant and the same actor.
    /// </summary>
    private static FranchiseLeadHistory History(FranchiseLead lead, FranchiseLeadHistoryAction action, FranchiseLeadActor actor, DateTimeOffset at,
        IReadOnlyCollection<string>? changes = null, string? note = null, FranchiseLeadStatus? oldStatus = null, FranchiseLeadStatus? newStatus = null)
    {
        return new FranchiseLeadHistory
        {
            FranchiseLeadId = lead.Id,
            Action = action,
            OldStatus = oldStatus,
            NewStatus = newStatus,
            Changes = changes is { Count: > 0 } ? string.Join('\n', changes) : null,
            Note = note,
            CreatedTime = at,
            UpdatedTime = at,
            CreatedBy = actor.UserId,
            CreatedByUserName = actor.UserName,
            UpdatedBy = actor.UserId,
            UpdatedByUserName = actor.UserName
        };
    }

    private static FranchiseLeadHistoryItem ToHistoryItem(FranchiseLeadHistory x)
    {
        // Changes is split on '\n', reversing the join done in History, and a null or empty value
        // becomes an empty list.
        return new FranchiseLeadHistoryItem
        {
            Id = x.Id,
            Action = x.Action,
            ActionName = EnumHelper.GetDescription(x.Action),
            OldStatus = x.OldStatus,
            OldStatusName = x.OldStatus is { } oldStatus ? EnumHelper.GetDescription(oldStatus) : null,
            NewStatus = x.NewStatus,
            NewStatusName = x.NewStatus is { } newStatus ? EnumHelper.GetDescription(newStatus) : null,
            Changes = string.IsNullOrEmpty(x.Changes) ? [] : x.Changes.Split('\n').ToList(),
            Note = x.Note,
            CreatedTime = x.CreatedTime,
            CreatedByUserName = x.CreatedByUserName
        };
    }

    /// <summary>Chỉ ghi các trường có đổi — giá trị trống hiện thành "(trống)".</summary>
    private static void Track(List<string> changes, string label, string? oldValue, string? newValue)
    {
        // Null and empty compare equal, so no line is written for them. Example: label "Khu vực",
        // null → "Quận 1" gives "Khu vực: (trống) → Quận 1".
        if (!string.Equals(oldValue ?? string.Empty, newValue ?? string.Empty, StringComparison.Ordinal))
            changes.Add($"{label}: {Display(oldValue)} → {Display(newValue)}");
    }

    private static string Display(string? value) => string.IsNullOrEmpty(value) ? Blank : value;

    private static string YesNo(bool value) => value ? "Có" : "Không";

    private static string? BusinessLabel(string? code) => FranchiseLeadOptions.BusinessStatusLabel(code) ?? code;

    private static string ChannelLine(FranchiseLeadChannel channel) => "Kênh tiếp nhận: " + EnumHelper.GetDescription(channel);

    /// <summary>
    /// Whitespace-only input becomes null, which callers treat as "not provided".
    /// </summary>
    private static string? TrimToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the time it wrote so the caller's history row carries exactly the same timestamp;
    /// CreateAsync also reuses it as CreatedTime.
    /// </summary>
    private static DateTimeOffset Stamp(FranchiseLead lead, FranchiseLeadActor actor)
    {
        var now = DateTimeHelper.CurrentTime();
        lead.UpdatedTime = now;
        lead.UpdatedBy = actor.UserId;
        lead.UpdatedByUserName = actor.UserName;
        return now;
    }

    /// <summary>
    /// Generic so ToDetail can fill a detail item through the same mapping. Code is derived from
    /// the Id rather than stored.
    /// </summary>
    private static T Fill<T>(T item, FranchiseLead x) where T : FranchiseLeadItem
    {
        item.Id = x.Id;
        item.Code = FranchiseLeadOptions.FormatRegistrationCode(x.Id);
        item.FullName = x.FullName;
        item.PhoneNumber = x.PhoneNumber;
        item.ProvinceCode = x.ProvinceCode;
        item.ProvinceName = x.ProvinceName;
        item.Area = x.Area;
        item.NotifyWhenOpen = x.NotifyWhenOpen;
        item.BusinessStatus = x.BusinessStatus;
        item.BusinessStatusName = FranchiseLeadOptions.BusinessStatusLabel(x.BusinessStatus);
        item.Occupation = x.Occupation;
        item.Status = x.Status;
        item.StatusName = EnumHelper.GetDescription(x.Status);
        item.StatusNote = x.StatusNote;
        item.AppointmentAt = x.AppointmentAt;
        item.AppointmentPlace = x.AppointmentPlace;
        item.PicId = x.PicId;
        item.PicUserName = x.PicUserName;
        item.Channel = x.Channel;
        item.ChannelName = EnumHelper.GetDescription(x.Channel);
        item.CreatedTime = x.CreatedTime;
        item.CreatedByUserName = x.CreatedByUserName;
        item.UpdatedTime = x.UpdatedTime;
        item.UpdatedByUserName = x.UpdatedByUserName;
        return item;
    }

    /// <summary>
    /// Consent, UTM, source-path and legacy-id fields are added only to the detail view, not to
    /// list rows.
    /// </summary>
    private static FranchiseLeadDetailItem ToDetail(FranchiseLead x)
    {
        var item = Fill(new FranchiseLeadDetailItem(), x);
        item.ConsentText = x.ConsentText;
        item.ConsentAt = x.ConsentAt;
        item.UtmSource = x.UtmSource;
        item.UtmMedium = x.UtmMedium;
        item.UtmCampaign = x.UtmCampaign;
        item.UtmTerm = x.UtmTerm;
        item.UtmContent = x.UtmContent;
        item.SourcePath = x.SourcePath;
        item.LegacyLeadId = x.LegacyLeadId;
        return item;
    }

    /// <summary>
    /// The validated, normalized snapshot that Validate produces and Apply copies; it holds only
    /// fields a manual edit may change.
    /// </summary>
    private sealed record LeadInput(string FullName, string PhoneNumber, string ProvinceCode, string ProvinceName,
        string? Area, bool NotifyWhenOpen, string? BusinessStatus, string? Occupation, FranchiseLeadChannel Channel);
}
