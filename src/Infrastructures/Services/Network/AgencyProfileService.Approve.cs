/*
 * Approves a pending agency change request and builds the display items for change requests.
 * ApproveChangeRequestAsync checks the reviewer's network-wide scope, loads the pending request,
 * its profile and its parsed payload, then passes them to RunProposalAsync with a ProposalRun. The
 * run's OnCommit callback marks the request approved and writes the audit entry when a new profile
 * version is committed. When the profile already holds the proposed values, the request is instead
 * marked approved through SaveReviewAsync with no applied version. Both paths finish in
 * BuildChangeRequestItemsAsync, which loads agencies, profiles, staff, routes and product names in
 * batches for any list of requests.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Hồ sơ ĐT & thông tin bưu cục (đại lý) — metadata, người điều hành, mã tuyến + hồ sơ nhiều bậc duyệt.
/// </summary>
public partial class AgencyProfileService : IAgencyProfileService
{
    // === 4) HÀNG ĐỢI DUYỆT + DUYỆT / TỪ CHỐI [PROPOSE-APPROVE] ======================================

    /// <summary>
    /// Duyệt một đề xuất [PROPOSE-APPROVE].
    /// </summary>
    /// <remarks>
    /// Chỉ người có phạm vi toàn mạng lưới được duyệt đề xuất; Branch.Manager không tự duyệt đề xuất của bưu cục mình.
    /// </remarks>
    /// <param name="model">mã đề xuất + <c>ReviewNote</c> tùy chọn.</param>
    /// <param name="actor">người duyệt.</param>
    /// <returns>hồ sơ sau duyệt đính kèm <c>Notices</c> thẩm định; <c>CHANGE_REQUEST_CLOSED</c> khi đề xuất vừa được người khác xử lý.</returns>
    public async Task<AgencyProfileResult<AgencyChangeRequestItem>> ApproveChangeRequestAsync(
        AgencyChangeRequestApproveModel model, AgencyProfileActor actor)
    {
        // The permission check uses only the resolved scope, so it runs before the request is
        // loaded.
        AgencyProfileScope scope = await _scopeResolver.ResolveAsync(actor.UserId);
        if (!AgencyProfilePermissionFlags.CanReview(scope))
            return FailRequest("FORBIDDEN",
                "Chỉ người duyệt phạm vi toàn mạng lưới được duyệt đề xuất (Branch.Manager không tự duyệt đề xuất của bưu cục mình).",
                null);
        AgencyChangeRequest? request = await _changeRequestRepo.Query().FirstOrDefaultAsync(r => r.Id == model.Id);
        if (request == null) return RequestNotFound(model.Id);
        // This follows the null check because the access check needs the request's AgencyId.
        scope.EnsureCanAccess(request.AgencyId);
        // Only Pending requests go on; approved or rejected ones return the RequestClosed result.
        if (request.Status != AgencyChangeRequestStatus.Pending) return RequestClosed(request);

        // The length limit is checked on the cleaned note, which is the value later passed to
        // MarkReviewed.
        string? reviewNote = Clean(model.ReviewNote);
        if (reviewNote != null && reviewNote.Length > ReviewNoteMaxLength)
            return FailRequest("VALIDATION_ERROR", $"Ghi chú duyệt tối đa {ReviewNoteMaxLength} ký tự.", "ReviewNote");

        // The profile's current VersionNo is passed to RunProposalAsync together with the caller's
        // ExpectedVersion.
        AgencyProfile? destination = await FindProfileAsync(request.AgencyId);
        if (destination == null) return Relay<AgencyChangeRequestItem>(NotFound(request.AgencyId));

        // A payload that cannot be parsed stops the approval, because there would be nothing to
        // apply.
        ChangePayload? payload = ParsePayload(request.PayloadJson);
        if (payload == null)
            return FailRequest("VALIDATION_ERROR",
                $"Nội dung đề xuất #{request.Id} hỏng — từ chối và nhờ gửi lại.", "PayloadJson");

        // One timestamp is shared by the review mark and the audit entry on both the changed and
        // unchanged paths.
        DateTimeOffset now = DateTimeOffset.Now;
        // OnCommit receives the applied profile. It stamps the request as Approved, records
        // applied.VersionNo as AppliedVersionNo, then updates the request and inserts a
        // ChangeRequestApprove audit entry.
        var run = new ProposalRun
        {
            ChangeNote = $"Duyệt đề xuất #{request.Id} ({Describe(request.FieldGroup)}) của {request.CreatedByUserName}"
                         + (reviewNote == null ? "." : $": {reviewNote}"),
            OnCommit = async applied =>
            {
                MarkReviewed(request, AgencyChangeRequestStatus.Approved, reviewNote, actor, now);
                request.AppliedVersionNo = applied.VersionNo;
                await _changeRequestRepo.UpdateAsync(request);
                await _auditRepo.InsertAsync(NewAudit(applied.AgencyId, actor, "ChangeRequestApprove",
                    new { id = request.Id, fieldGroup = request.FieldGroup.ToString(), appliedVersionNo = applied.VersionNo }, now));
            }
        };

        AgencyProfileResult<AgencyProfileDetailItem> proposalResult;
        try
        {
            // The proposal is applied to the request's own agency and field group, not to values
            // taken from the model.
            proposalResult = await RunProposalAsync(request.AgencyId, request.FieldGroup, payload,
                model.ExpectedVersion, destination.VersionNo, actor, scope, run);
        }
        catch (AgencyProfileWriteConflictException)
        {
            // A write conflict becomes CHANGE_REQUEST_CLOSED only if the request is closed when
            // checked again. Any other conflict is rethrown to the caller.
            if (!(await IsClosedNowAsync(request.Id))) throw;
            return FailRequest("CHANGE_REQUEST_CLOSED",
                $"Đề xuất #{request.Id} vừa được người khác xử lý.", null);
        }
        // Failures from the proposal, such as a version mismatch, are returned as they are,
        // converted to the change-request result type.
        if (proposalResult.Result != Result.Success) return Relay<AgencyChangeRequestItem>(proposalResult);

        // Bản ghi đã ở phiên bản mong muốn (sửa trùng giá trị) → xử lý thẳng, không tạo phiên bản mới.
        string outcome = run.Changed
            ? $"Đã duyệt đề xuất #{request.Id} — áp vào hồ sơ ở phiên bản {request.AppliedVersionNo}."
            : $"Hồ sơ đã có sẵn nội dung của đề xuất #{request.Id} — đánh dấu đã duyệt, không tạo phiên bản mới.";
        // No new version was produced, so the request is marked approved here. The audit payload
        // records a null appliedVersionNo.
        if (!run.Changed)
        {
            MarkReviewed(request, AgencyChangeRequestStatus.Approved, reviewNote, actor, now);

            AgencyProfileResult<AgencyChangeRequestItem>? saveRejected = await SaveReviewAsync(
                request, actor, "ChangeRequestApprove",
                new
                {
                    id = request.Id, fieldGroup = request.FieldGroup.ToString(), appliedVersionNo = (int?)null
                }, now);
            // A non-null result from SaveReviewAsync means the save was refused, and that result
            // is returned instead of success.
            if (saveRejected != null) return saveRejected;
        }

        // The single request goes through the batch mapper, so its item has the same shape as list
        // items, and Single takes that one item.
        var items = await BuildChangeRequestItemsAsync(new[] { request });
        var approved = AgencyProfileResult<AgencyChangeRequestItem>.Ok(items.Single(), outcome);
        // Validation notices from the proposal run are kept on the approval result.
        approved.Notices = proposalResult.Notices;
        return approved;
    }

    // === Map dùng chung ==============================================================================

    /// <summary>Dựng item hiển thị cho loạt ghi chép đã xếp theo thứ tự người gọi muốn.</summary>
    private async Task<List<AgencyChangeRequestItem>> BuildChangeRequestItemsAsync(
        IReadOnlyList<AgencyChangeRequest> requests)
    {
        // An empty input returns at once, with no queries run.
        if (requests.Count == 0) return new List<AgencyChangeRequestItem>();

        // Agency ids are de-duplicated so each related table is read with a single Contains query.
        int[] agencyIds = requests.Select(r => r.AgencyId).Distinct().ToArray();
        var agencyInfos = await _agencyRepo.QueryAll().Where(a => agencyIds.Contains(a.Id)).ToListAsync();
        var codes = agencyInfos.Select(a => new { a.Id, a.Code }).ToList();
        List<AgencyProfile> profiles = await _profileRepo.Query().Where(p => agencyIds.Contains(p.AgencyId)).ToListAsync();

        List<AgencyStaffDisplay> staff = await _staffRepo.Query().Where(s => agencyIds.Contains(s.AgencyId)).ToListAsync();

        // Each payload is parsed once; unparsable ones stay in the map as null. ToDictionary
        // throws if two requests share an Id.
        Dictionary<int, ChangePayload?> payloads = requests.ToDictionary(r => r.Id, r => ParsePayload(r.PayloadJson));
        // OfType skips null payloads, so only parsed routes add product ids.
        int[] productIds = payloads.Values.OfType<ChangePayload>().SelectMany(p => p.Routes).Select(r => r.ProductId).Distinct().ToArray();

        List<AgencyRoute> routes = await _routeRepo.Query().Where(r => agencyIds.Contains(r.AgencyId)).ToListAsync();
        // With no product ids, the product query is skipped and an empty map is used.
        Dictionary<int, string> productNames = productIds.Length == 0 ? new Dictionary<int, string>()
            : await _productRepo.Query().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name);

        // Select keeps the caller's order, for example requests [7, 3] give items [7, 3].
        return requests.Select(r =>
        {
            // With no profile, FullName falls back to "#" plus the agency id, and Changes stays
            // empty.
            AgencyProfile? profile = profiles.FirstOrDefault(p => p.AgencyId == r.AgencyId);
            List<AgencyStaffDisplay> agencyStaff = staff.Where(s => s.AgencyId == r.AgencyId).ToList();
            ChangePayload? payload = payloads[r.Id];
            return new AgencyChangeRequestItem
            {
                Id = r.Id,
                AgencyId = r.AgencyId,
                AgencyCode = codes.FirstOrDefault(c => c.Id == r.AgencyId)?.Code ?? string.Empty,
                FullName = profile == null ? $"#{r.AgencyId}" : AgencyProfileNaming.FullName(profile.DisplayName),
                FieldGroup = r.FieldGroup,
                FieldGroupName = Describe(r.FieldGroup),
                Status = r.Status,
                StatusName = Describe(r.Status),
                Summary = SummaryOf(r, agencyStaff),
                RequestNote = r.RequestNote,
                RequestedByUserName = r.CreatedByUserName,
                CreatedTime = r.CreatedTime,
                ReviewedByUserName = r.Status is AgencyChangeRequestStatus.Approved or AgencyChangeRequestStatus.Rejected
                    ? r.UpdatedByUserName : null,
                ReviewedAt = r.ReviewedAt,
                ReviewNote = r.ReviewNote,
                BaseVersionNo = r.BaseVersionNo,
                CurrentVersionNo = profile?.VersionNo ?? 0,
                AppliedVersionNo = r.AppliedVersionNo,
                // Hồ sơ bị xoá hoặc PayloadJson hỏng: người duyệt vẫn xem/duyệt được, chỉ không so sánh được.
                Changes = profile == null || payload == null
                    ? new List<AgencyChangeRequestChange>()
                    : ChangesOf(r.FieldGroup, profile, payload,
                        routes.Where(x => x.AgencyId == r.AgencyId).ToList(), agencyStaff, productNames)
            };
        }).ToList();
    }
}
