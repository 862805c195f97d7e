/*
 * Lets a user propose a change to one field group of an agency profile, and lets permitted users
 * page through those proposals. Creating a proposal checks access and the field-group policy, then
 * validates the note and the staff action. It then builds a payload that holds only that group's
 * fields and runs it once through the real write path with DryRun set, so nothing is written. If
 * that run succeeds and reports a change, its normalized values replace the payload, which is
 * serialized to JSON. The JSON is then matched against pending proposals for the same agency and
 * group. Inserting the new row, superseding older pending rows and writing the audit row happen in
 * one transaction. Listing resolves the caller's scope and checks read rights before any query
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class AgencyProfileService : IAgencyProfileService
    {
        public const int MaxBulkAgencies = 200;
        public const int MaxBulkDays = 31;
        public const string ConfigAllowedPhonePrefixes = "Network.AllowedPhonePrefixes";
        public const string ConfigPublicEnabled = "Network.BuuCucPublicEnabled";
        /// <summary>
        /// Used by the change-request listing when the caller passes a page size of zero or less.
        /// </summary>
        private const int DefaultPageSize = 20;
        private const int MaxPageSize = 200;
        private const int MaxRoutes = 100;
        private const int UserNameMaxLength = 155;
        /// <summary>
        /// 10485760 bytes is 10 × 1024 × 1024.
        /// </summary>
        public const long MaxMediaBytes = 10485760L;
        /// <summary>
        /// For example, an 8000 × 8000 image has exactly this many pixels.
        /// </summary>
        public const long MaxMediaPixels = 64000000L;
        public const int MaxMediaPerAgency = 60;
        private const int MediaTextMaxLength = 200;
        private const int DefaultVersionPageSize = 50;

        private readonly IRepository<AgencyProfile> _profileRepo;
        private readonly IRepository<AgencyHour> _hourRepo;
        private readonly IRepository<AgencyHourException> _exceptionRepo;
        private readonly IRepository<AgencyRoute> _routeRepo;
        private readonly IRepository<AgencyStaffDisplay> _staffRepo;
        private readonly IRepository<AgencyMedia> _mediaRepo;
        private readonly IRepository<AgencySlugHistory> _slugHistoryRepo;
        private readonly IRepository<AgencyProfileVersion> _versionRepo;
        private readonly IRepository<AgencyProfileAuditLog> _auditRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Categories.Location> _locationRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Cms.Product> _productRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Cms.UrlRecord> _urlRecordRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Cms.Category> _categoryRepo;
        private readonly IAgencyProfileScopeResolver _scopeResolver;
        private readonly IAppConfigService _appConfig;
        private readonly IReadOnlyList<IAgencyPublishPrecondition> _preconditions;
        private readonly IContentHtmlSanitizer _sanitizer;
        private readonly IUnifiedMediaService _mediaService;
        private readonly IUserRepository<Lada.Framework.Data.Domains.Identity.User> _userRepo;
        private readonly IAgencyMediaFileStore _mediaFiles;
        /// <summary>
        /// Holds the proposals: new Pending rows are inserted here, and older ones are moved to
        /// Superseded.
        /// </summary>
        private readonly IRepository<AgencyChangeRequest> _changeRequestRepo;
        private readonly IAgencyWebEventSource _webEvents;

        /// <summary>
        /// The asynchronous work is handed to Guarded rather than called directly.
        /// </summary>
        public Task<AgencyProfileResult<AgencyBulkExceptionResult>> BulkUpsertExceptions(
            AgencyHourExceptionBulkModel model, AgencyProfileActor actor)
            => Guarded(() => BulkUpsertExceptionsAsync(model, actor));

        /// <summary>
        /// A single field name is wrapped in a one-element array; a null field gives a null field
        /// list rather than an empty one.
        /// </summary>
        private static AgencyProfileResult<AgencyBulkExceptionResult> FailBulk(
            string code, string message, string field = null)
            => AgencyProfileResult<AgencyBulkExceptionResult>.Fail(
                code, message, field == null ? null : new[] { field });
        /// <summary>
        /// Caps the page size in the change-request listing; this cap is lower than MaxPageSize.
        /// </summary>
        private const int MaxChangeRequestPageSize = 100;
        /// <summary>
        /// Limits the proposer's RequestNote, measured after Clean.
        /// </summary>
        private const int ReviewNoteMaxLength = 1000;

        public Task<AgencyProfileResult<AgencyChangeRequestItem>> CreateChangeRequest(
            AgencyChangeRequestCreateModel model, AgencyProfileActor actor)
            => Guarded(() => CreateChangeRequestAsync(model, actor));

        // Gửi đề xuất: chạy thử đúng phép ghi của hồ sơ (không ghi gì) để kiểm tra trước,
        // rồi lưu PayloadJson chờ duyệt.
        private async Task<AgencyProfileResult<AgencyChangeRequestItem>> CreateChangeRequestAsync(
            AgencyChangeRequestCreateModel model, AgencyProfileActor actor)
        {
            // The returned scope drives both the field-group policy checks and the dry run below.
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            var group = model.FieldGroup;
            // An undefined enum value, such as an arbitrary integer cast to AgencyFieldGroup, is
            // rejected before the policy is consulted.
            if (!Enum.IsDefined(typeof(AgencyFieldGroup), group) || !AgencyProfileFieldPolicy.CanPropose(group, scope))
            {
                // If the caller may write the group directly, a VALIDATION_ERROR tells them to
                // save instead of proposing. Otherwise the result is FORBIDDEN_FIELD. For an
                // undefined value, the message and field list fall back to group.ToString(), which
                // is the numeric value.
                return Enum.IsDefined(typeof(AgencyFieldGroup), group) && AgencyProfileFieldPolicy.CanWrite(group, scope)
                    ? FailRequest("VALIDATION_ERROR",
                        $"Bạn sửa thẳng được nhóm \"{Describe(group)}\" — bấm Lưu, không cần gửi đề xuất.",
                        nameof(AgencyChangeRequestCreateModel.FieldGroup))
                    : FailRequest("FORBIDDEN_FIELD",
                        $"Nhóm \"{(Enum.IsDefined(typeof(AgencyFieldGroup), group) ? Describe(group) : group.ToString())}\" không gửi đề xuất được.",
                        group.ToString());
            }
            // A null note passes. A note of 1001 characters after Clean fails with
            // VALIDATION_ERROR.
            var note = Clean(model.RequestNote);
            if (note != null && note.Length > ReviewNoteMaxLength)
            {
                return FailRequest("VALIDATION_ERROR",
                    $"Lời giải thích tối đa {ReviewNoteMaxLength} ký tự.", nameof(model.RequestNote));
            }
            // PayloadFor and RunProposalCoreAsync both branch on Staff.Action. Without a Staff
            // object, the dry run would fall to its default branch with a less specific error.
            if (group == AgencyFieldGroup.Staff && (model.Staff == null
                || !Enum.IsDefined(typeof(AgencyStaffProposalAction), model.Staff.Action)))
            {
                return FailRequest("VALIDATION_ERROR",
                    "Thiếu thao tác nhân sự (thêm/sửa hoặc gỡ).", nameof(model.Staff));
            }

            var profile = await FindProfileAsync(model.AgencyId);
            // The not-found result is relayed into the change-request result type, so the caller
            // sees that outcome.
            if (profile == null) return Relay<AgencyChangeRequestItem>(NotFound(model.AgencyId));

            // The payload keeps only the fields of the chosen group, so unrelated fields in the
            // model never reach the stored JSON.
            var payload = PayloadFor(group, model);

            // Pha check = ĐÚNG một lần chạy xử lý thật, chỉ khác ở chỗ không ghi gì
            // (DryRun): không check riêng rồi dựng lại — hai nơi tự đồng thuận là trôi.
            var probe = new ProposalRun { DryRun = true };
            // A null expected version is passed together with the VersionNo just loaded as the
            // current version, so the check runs against the profile as it is now.
            var check = await RunProposalAsync(model.AgencyId, group, payload,
                null, profile.VersionNo, actor, scope, probe);
            // Any non-Ok outcome of the dry run is returned as it is, and no proposal row is
            // created.
            if (check.Result != Result.Ok) return Relay<AgencyChangeRequestItem>(check);
            // Changed is read from the probe after the run; false means the proposal matches the
            // profile and would leave nothing to review.
            if (!probe.Changed)
            {
                return FailRequest("NO_CHANGES",
                    "Đề xuất giống hệt hồ sơ hiện tại — không có gì để duyệt.", null);
            }

            // Đề xuất lưu bản ĐÃ CHUẨN HÓA của lần chạy thử để người duyệt thấy đúng cái sẽ ghi.
            ApplyNormalized(group, payload, probe.NormalizedUpdate);

            // Serializing after normalization means two submissions that normalize to the same
            // values give the same JSON string, which the duplicate check below compares directly.
            var payloadJson = JsonConvert.SerializeObject(payload, PayloadJsonSettings);
            // All pending rows for this agency and group are loaded once; they serve both the
            // duplicate check and, except for Staff, the supersede list.
            var sameOpen = await _changeRequestRepo.Query()
                .Where(r => r.AgencyId == model.AgencyId && r.FieldGroup == group
                    && r.Status == AgencyChangeRequestStatus.Pending)
                .ToListAsync();

            // Đề xuất y hệt cái đang chờ → trả lại cái đó (gửi lại không tạo bản sao).
            var same = sameOpen.FirstOrDefault(r => r.PayloadJson == payloadJson);
            // The match is by exact JSON string. The existing proposal is returned with the
            // current dry-run notices, and no new row or audit entry is written.
            if (same != null)
            {
                var duplicate = AgencyProfileResult<AgencyChangeRequestItem>.Ok(
                    (await BuildChangeRequestItemsAsync(new[] { same })).Single(),
                    $"Đề xuất này đã gửi (#{same.Id}), đang chờ duyệt.");
                duplicate.Notices = check.Notices;
                return duplicate;
            }

            // Cùng nhóm thì bản cũ đang chờ bị THAY. Nhân sự (Staff) thì không — mỗi đề xuất
            // nhân sự là một thao tác độc lập nên các bản đang chờ vẫn giữ nguyên.
            var superseded = group == AgencyFieldGroup.Staff
                ? new List<AgencyChangeRequest>() : sameOpen;

            // A single timestamp is shared by the new row, the superseded rows and the audit
            // entry.
            var now = DateTimeOffset.Now;
            // BaseVersionNo records the profile version the dry run was checked against.
            var request = new AgencyChangeRequest
            {
                AgencyId = model.AgencyId,
                FieldGroup = group,
                PayloadJson = payloadJson,
                RequestedBy = actor.UserId,
                Status = AgencyChangeRequestStatus.Pending,
                RequestNote = note,
                BaseVersionNo = profile.VersionNo
            };
            // The last argument is true for this new row, and false for the superseded rows
            // updated below.
            Stamp(request, actor, now, true);

            // Tạo mới + đánh dấu các bản cũ BỊ THAY + audit = MỘT TRANSACTION. Check ở trên
            // chỉ là báo sớm; gửi đồng thời thì DB vẫn cản — catch hạ thành FailRequest.
            using (var tx = _changeRequestRepo.BeginTransaction())
            {
                try
                {
                    // Older rows are moved off Pending before the new Pending row is inserted, all
                    // inside the same transaction.
                    foreach (var old in superseded)
                    {
                        old.Status = AgencyChangeRequestStatus.Superseded;
                        old.ReviewNote = "Đã thay bằng đề xuất mới.";
                        Stamp(old, actor, now, false);
                        await _changeRequestRepo.UpdateAsync(old);
                    }
                    await _changeRequestRepo.InsertAsync(request);
                    // The second pass is needed because request.Id is only known after
                    // InsertAsync. With a new Id of 42, each replaced row's note ends with "#42".
                    foreach (var old in superseded)
                    {
                        old.ReviewNote = $"Đã thay bằng đề xuất #{request.Id}.";
                        await _changeRequestRepo.UpdateAsync(old);
                    }
                    // The audit row stores the new request Id, the group name and the Ids of the
                    // superseded rows.
                    await _auditRepo.InsertAsync(NewAudit(model.AgencyId, actor, "ChangeRequestCreate",
                        new { requestId = request.Id, group = group.ToString(),
                            supersede = superseded.Select(o => o.Id) }, now));
                    await tx.CommitAsync();
                }
                catch (Exception ex)
                {
                    // After rollback, a write conflict or an error naming the pending-request
                    // index becomes CHANGE_REQUEST_CLOSED. Any other exception is rethrown.
                    await tx.RollbackAsync();
                    if (IsWriteConflict(ex) || MentionsIndex(ex, "UX_AgencyChangeRequest_Pending_AgencyId_FieldGroup"))
                    {
                        return FailRequest("CHANGE_REQUEST_CLOSED",
                            "Đề xuất cùng nhóm vừa được gửi, duyệt hoặc từ chối ở phiên khác — "
                            + "tải lại hồ sơ rồi gửi lại nếu cần.", null);
                    }
                    throw;
                }
            }

            // The item is built only after commit. When rows were replaced, the message lists
            // them, for example "(… #12, #15)".
            var items = await BuildChangeRequestItemsAsync(new[] { request });
            var result = AgencyProfileResult<AgencyChangeRequestItem>.Ok(items.Single(),
                superseded.Count == 0
                    ? $"Đã gửi đề xuất #{request.Id}, chờ duyệt."
                    : $"Đã gửi đề xuất #{request.Id} (thay đề xuất "
                        + $"{string.Join(", ", superseded.Select(o => "#" + o.Id))}), chờ duyệt.");
            result.Notices = check.Notices;
            return result;
        }

        /// <summary>
        /// String fields are passed through Clean, but Intro is copied unchanged. Null Routes
        /// become an empty list. A Delete staff action keeps only the Id, and any other defined
        /// action is stored as Upsert. An unknown group yields an empty payload.
        /// </summary>
        private static ChangePayload PayloadFor(AgencyFieldGroup group, AgencyChangeRequestCreateModel m)
        {
            switch (group)
            {
                case AgencyFieldGroup.Map:
                    return new ChangePayload { Latitude = m.Latitude, Longitude = m.Longitude,
                        GooglePlaceId = Clean(m.GooglePlaceId) };
                case AgencyFieldGroup.Content:
                    return new ChangePayload { Intro = m.Intro, FaqJson = Clean(m.FaqJson) };
                case AgencyFieldGroup.Area:
                    return new ChangePayload { ServiceAreaNote = Clean(m.ServiceAreaNote) };
                case AgencyFieldGroup.Products:
                    return new ChangePayload
                    {
                        Routes = (m.Routes ?? new List<AgencyRouteModel>()).Select(r =>
                            new AgencyRouteModel { ProductId = r.ProductId, Role = r.Role,
                                ScheduleNote = Clean(r.ScheduleNote), SortOrder = r.SortOrder }).ToList()
                    };
                case AgencyFieldGroup.Staff:
                    return new ChangePayload { Staff = m.Staff == null ? null
                        : m.Staff.Action == AgencyStaffProposalAction.Delete
                            ? new AgencyStaffProposalModel { Action = AgencyStaffProposalAction.Delete, Id = m.Staff.Id }
                            : new AgencyStaffProposalModel { Action = AgencyStaffProposalAction.Upsert,
                                Id = m.Staff.Id, FullName = Clean(m.Staff.FullName), RoleTitle = Clean(m.Staff.RoleTitle),
                                PhotoMediaId = m.Staff.PhotoMediaId, ShowOnWeb = m.Staff.ShowOnWeb,
                                SortOrder = m.Staff.SortOrder } };
                default:
                    return new ChangePayload();
            }
        }

        // Ghi đè payload bằng bản đã chuẩn hóa của lần chạy thử (chỉ nhóm Map/Content/Area).
        private static void ApplyNormalized(AgencyFieldGroup group, ChangePayload payload,
            AgencyProfileUpdateModel n)
        {
            // A null normalized update leaves the payload as built. Products and Staff payloads
            // are never overwritten here.
            if (n == null) return;
            switch (group)
            {
                case AgencyFieldGroup.Map:
                    payload.Latitude = n.Latitude; payload.Longitude = n.Longitude; payload.GooglePlaceId = n.GooglePlaceId;
                    break;
                case AgencyFieldGroup.Content:
                    payload.Intro = n.Intro; payload.FaqJson = n.FaqJson;
                    break;
                case AgencyFieldGroup.Area:
                    payload.ServiceAreaNote = n.ServiceAreaNote;
                    break;
            }
        }

        /// <summary>
        /// Maps a stored payload onto the same models that direct edits use, so proposals are
        /// validated by the same code. Map, Content and Area go through UpdateCoreAsync limited to
        /// that one group, with ExpectedVersion falling back to currentVersion. Products and Staff
        /// pass expectedVersion through as given, which may be null. A Staff payload with no Staff
        /// object reaches the default branch and fails on PayloadJson.
        /// </summary>
        private Task<AgencyProfileResult<AgencyProfileDetailItem>> RunProposalCoreAsync(
            int agencyId, AgencyFieldGroup group, ChangePayload p, int? expectedVersion,
            int currentVersion, AgencyProfileActor actor, AgencyProfileScope scope, ProposalRun run)
        {
            switch (group)
            {
                case AgencyFieldGroup.Map:
                case AgencyFieldGroup.Content:
                case AgencyFieldGroup.Area:
                    return UpdateCoreAsync(new AgencyProfileUpdateModel
                    {
                        AgencyId = agencyId, ExpectedVersion = expectedVersion ?? currentVersion,
                        Groups = new List<AgencyFieldGroup> { group },
                        Latitude = p.Latitude, Longitude = p.Longitude, GooglePlaceId = p.GooglePlaceId,
                        Intro = p.Intro, FaqJson = p.FaqJson, ServiceAreaNote = p.ServiceAreaNote
                    }, actor, scope, run);
                case AgencyFieldGroup.Products:
                    return SetRoutesCoreAsync(new AgencyRoutesSetModel
                    {
                        AgencyId = agencyId, ExpectedVersion = expectedVersion,
                        Routes = p.Routes ?? new List<AgencyRouteModel>()
                    }, actor, scope, run);
                case AgencyFieldGroup.Staff when p.Staff != null
                    && p.Staff.Action == AgencyStaffProposalAction.Delete:
                    return DeleteStaffCoreAsync(new AgencyStaffDeleteModel
                    {
                        AgencyId = agencyId, Id = p.Staff.Id, ExpectedVersion = expectedVersion
                    }, actor, scope, run);
                case AgencyFieldGroup.Staff when p.Staff != null:
                    return UpsertStaffCoreAsync(new AgencyStaffUpsertModel
                    {
                        AgencyId = agencyId, ExpectedVersion = expectedVersion, Id = p.Staff.Id,
                        FullName = p.Staff.FullName, RoleTitle = p.Staff.RoleTitle,
                        PhotoMediaId = p.Staff.PhotoMediaId, ShowOnWeb = p.Staff.ShowOnWeb,
                        SortOrder = p.Staff.SortOrder
                    }, actor, scope, run);
                default:
                    return Task.FromResult(Fail("VALIDATION_ERROR", "Nội dung đề xuất không hợp lệ.",
                        nameof(AgencyChangeRequest.PayloadJson)));
            }
        }

        // ---------------- Duyệt ----------------

        public Task<AgencyProfileResult<AgencyChangeRequestList>> ChangeRequests(
            int? agencyId, int? status, int start, int pageSize, AgencyProfileActor actor)
            => Guarded(() => ChangeRequestsAsync(agencyId, status, start, pageSize, actor));

        /// <summary>
        /// Permission is checked first, so an unauthorized caller gets FORBIDDEN rather than
        /// counts.
        /// </summary>
        private async Task<AgencyProfileResult<AgencyChangeRequestList>> ChangeRequestsAsync(
            int? agencyId, int? status, int start, int pageSize, AgencyProfileActor actor)
        {
            // Kiểm quyền TRƯỚC mọi truy vấn: trả Items rỗng vẫn lộ TotalRecord/PendingCount
            // (số đề xuất treo của một điểm) cho người không có quyền.
            var scope = await _scopeResolver.ResolveAsync(actor.UserId);
            scope.EnsureAny();
            if (!CanReadChangeRequests(scope))
            {
                return AgencyProfileResult<AgencyChangeRequestList>.Fail(
                    "FORBIDDEN", "Bạn không có quyền xem đề xuất sửa hồ sơ bưu cục.", null);
            }
            // Access is checked only for a positive agency id.
            if (agencyId.HasValue && agencyId.Value > 0) scope.EnsureCanAccess(agencyId.Value);

            var changeRequests = _changeRequestRepo.Query();
            // An Own scope restricts results to OwnAgencyId; every other scope kind passes null as
            // that restriction.
            var inScope = AgencyChangeRequestQueries.InScope(changeRequests,
                scope.Kind == AgencyProfileScopeKind.Own ? scope.OwnAgencyId : (int?)null, agencyId);
            // Counted on the scoped query before the status filter, so PendingCount stays the same
            // whichever status is requested.
            var pendingCount = await inScope.CountAsync(r => r.Status == AgencyChangeRequestStatus.Pending);
            var query = AgencyChangeRequestQueries.WithStatus(inScope, status);
            var total = await query.CountAsync();
            // A page size of 0 gives 20, 30 stays 30, and 500 is capped at 100. A negative start
            // is treated as 0.
            var take = pageSize > 0 ? Math.Min(pageSize, MaxChangeRequestPageSize) : DefaultPageSize;
            var entities = await AgencyChangeRequestQueries.Page(query, Math.Max(0, start), take).ToListAsync();
            return AgencyProfileResult<AgencyChangeRequestList>.Ok(new AgencyChangeRequestList
            {
                Items = await BuildChangeRequestItemsAsync(entities),
                TotalRecord = total,
                // Số đề xuất đang chờ trong phạm vi, không phụ thuộc bộ lọc status.
                PendingCount = pendingCount
            });
        }

        // Xem đề xuất: người có quyền duyệt hoặc quản lý bưu cục của chính mình.
        private static bool CanReadChangeRequests(AgencyProfileScope scope)
            => scope.Kind != AgencyProfileScopeKind.None
                && (scope.HasRole("AgencyProfile.ChangeRequestReview") || scope.IsOwnBranchManager);

        /// <summary>
        /// Approval is handed to ApproveChangeRequestAsync through Guarded, as the other public
        /// entry points are.
        /// </summary>
        public Task<AgencyProfileResult<AgencyChangeRequestItem>> ApproveChangeRequest(
            AgencyChangeRequestApproveModel model, AgencyProfileActor actor)
            => Guarded(() => ApproveChangeRequestAsync(model, actor));
    }
}
