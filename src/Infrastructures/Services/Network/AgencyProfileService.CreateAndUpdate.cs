/*
 * Creates, updates and changes the status of agency profiles, each inside Guarded. Every operation
 * resolves the caller's scope for the agency and checks a role before touching data. Create writes
 * the profile, its first version and an audit row in one transaction. Update and SetStatus load
 * the profile, check ExpectedVersion against VersionNo, mutate the tracked entity and hand it to
 * CommitAsync with a change record and note. UpdateCoreAsync is shared by direct updates and
 * proposal runs; dry runs apply the changes to a clone and never save.
 */
using Soldevel.BackEnd.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using EnumHelper = Lada.Framework.Infrastructures.Helpers.EnumHelper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Nghiệp vụ HỒ SƠ BƯU CỤC: tạo hồ sơ, lưu theo nhóm trường có version, đổi trạng thái công bố.
    /// Mỗi thay đổi ghi kèm version và audit.
    /// </summary>
    public partial class AgencyProfileService : IAgencyProfileService
    {
        /// <summary>Tạo hồ sơ cho 1 bưu cục. Mặc định NHÁP — chưa lên web.</summary>
        public Task<AgencyProfileResult<AgencyProfileDetailItem>> CreateProfile(AgencyProfileCreateModel model, AgencyProfileActor actor)
            => Guarded<AgencyProfileDetailItem>(async () =>
            {
                // 1) Quyền + phạm vi.
                AgencyProfileScope? scope = await RequireAccessAsync(actor, model.AgencyId);
                // Creating a profile is gated by the AgencyProfile.Update role in the scope
                // resolved for this agency.
                if (!scope.HasRole("AgencyProfile.Update"))
                    return Forbidden("Bạn không có quyền tạo hồ sơ bưu cục.");

                // 2) Bưu cục phải tồn tại và là chi nhánh hoặc chi nhánh nhượng quyền.
                Agency? agency = await _agencyRepo.Query().FirstOrDefaultAsync(a => a.Id == model.AgencyId);
                // A missing agency is reported through the same NotFound helper used for missing
                // profiles.
                if (agency == null) return NotFound(model.AgencyId);
                // Only Branch and FranchiseBranch agencies pass; any other type fails with
                // AGENCY_NOT_BRANCH on the AgencyId field.
                if (agency.AgencyType is not (AgencyType.Branch or AgencyType.FranchiseBranch))
                    return Fail("AGENCY_NOT_BRANCH",
                        $"\"{agency.Name}\" không phải chi nhánh FENLELIX hay chi nhánh nhượng quyền nên không có trang bưu cục.", nameof(model.AgencyId));

                // This early check gives a clear error for the common case; two concurrent creates
                // can both pass it and are then told apart by the unique index in the catch below.
                AgencyProfile? existing = await FindProfileAsync(model.AgencyId);
                if (existing != null)
                    return Fail("PROFILE_ALREADY_EXISTS",
                        $"Bưu cục \"{agency.Name}\" đã có hồ sơ.", nameof(model.AgencyId));

                // A blank display name is replaced by one suggested from the agency name and code;
                // a supplied one is trimmed. Both are then validated.
                string displayName = string.IsNullOrWhiteSpace(model.DisplayName)
                    ? AgencyProfileNaming.SuggestDisplayName(agency.Name, agency.Code)
                    : model.DisplayName.Trim();
                if (AgencyProfileNaming.ValidateDisplayName(displayName) is { } nameError)
                    return Fail("INVALID_DISPLAY_NAME", nameError, nameof(model.DisplayName));

                System.DateTimeOffset now = System.DateTimeOffset.Now;
                // The base slug comes from the display name and agency id, and AllocateSlugAsync
                // settles the final value; a slug taken between allocation and insert surfaces as
                // SLUG_TAKEN below.
                string slug = await AllocateSlugAsync(AgencyProfileNaming.BuildSlug(displayName, agency.Id), agency.Id);

                // A new profile starts as Draft at VersionNo 1, so the first Update must send
                // ExpectedVersion 1.
                var profile = new AgencyProfile
                {
                    AgencyId = agency.Id,
                    DisplayName = displayName,
                    Slug = slug,
                    PublishStatus = AgencyPublishStatus.Draft,
                    VersionNo = 1
                };
                // The same now is used for the stamp, the version row and the audit row, so all
                // three carry one timestamp.
                Stamp(profile, actor, now, true);

                // 3) Ghi trong transaction; index UNIQUE chặn tạo trùng cùng lúc.
                using (IDbContextTransaction tx = _profileRepo.BeginTransaction())
                {
                    try
                    {
                        // The profile, its first version snapshot and the Create audit are written
                        // together; any failure rolls all three back.
                        await _profileRepo.InsertAsync(profile);
                        await _versionRepo.InsertAsync(NewVersion(profile, await BuildSnapshotAsync(profile), actor, "Tạo hồ sơ", now));
                        await _auditRepo.InsertAsync(NewAudit(profile.AgencyId, actor, "Create",
                            new { Channel = "Api", AgencyName = agency.Name, profile.DisplayName, profile.Slug }, now));
                        await tx.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        await tx.RollbackAsync();
                        // Unique-index violations are mapped by index name: the AgencyId index
                        // means another request just created the profile, and the slug indexes
                        // mean the slug was taken, so the caller may retry.
                        if (MentionsIndex(ex, "UX_AgencyProfile_AgencyId"))
                            return Fail("PROFILE_ALREADY_EXISTS",
                                $"Bưu cục \"{agency.Name}\" vừa được tạo hồ sơ.", nameof(model.AgencyId));
                        if (MentionsIndex(ex, "UX_AgencyProfile_Slug") || MentionsIndex(ex, "UX_AgencySlugHistory_OldSlug"))
                            return Fail("SLUG_TAKEN",
                                $"Đường dẫn \"{slug}\" vừa bị hồ sơ khác dùng. Thử lại.", nameof(profile.Slug));
                        // Any other failure is rethrown after the rollback and left to Guarded.
                        throw;
                    }
                }

                // The detail is built only after the commit, with the scope already resolved.
                AgencyProfileDetailItem item = await BuildDetailAsync(profile, scope);
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(item);
            });

        /// <summary>
        /// Lưu theo nhóm có version. Mỗi request chỉ đụng các nhóm trường được chọn.
        /// </summary>
        public Task<AgencyProfileResult<AgencyProfileDetailItem>> Update(AgencyProfileUpdateModel model, AgencyProfileActor actor)
            => Guarded<AgencyProfileDetailItem>(async () =>
            {
                AgencyProfileScope scope = await RequireAccessAsync(actor, model.AgencyId);
                // A null run means a plain update, where both group permissions and the version
                // check apply.
                return await UpdateCoreAsync(model, actor, scope, null);
            });

        /// <summary>
        /// Lõi cập nhật hồ sơ, dùng chung cho hai thao tác:
        ///
        /// <list type="bullet">
        ///   <item><b><c>run == null</c> (Cập nhật thật)</b>: kiểm quyền theo nhóm, kiểm version, áp thay đổi rồi lưu.</item>
        ///   <item><b><c>run != null &amp;&amp; run.DryRun</c> (Kiểm thôi)</b>: dựng giá trị mới trên bản copy riêng
        ///         (<see cref="CloneForProbe"/>) — KHÔNG lưu, KHÔNG cấp slug.</item>
        ///   <item><b><c>run != null &amp;&amp; !run.DryRun</c></b>: lưu như cập nhật thật, kèm thông tin của lần chạy.</item>
        /// </list>
        /// </summary>
        private async Task<AgencyProfileResult<AgencyProfileDetailItem>> UpdateCoreAsync(
            AgencyProfileUpdateModel model, AgencyProfileActor actor, AgencyProfileScope scope, ProposalRun? run)
        {
            AgencyProfile? profile = await FindProfileAsync(model.AgencyId);
            if (profile == null) return NotFound(model.AgencyId);

            // Distinct applies a group listed twice only once; a null list becomes empty and is
            // rejected.
            var groups = (model.Groups ?? new List<AgencyFieldGroup>()).Distinct().ToList();
            if (groups.Count == 0) return Fail("VALIDATION_ERROR", "Chưa chọn nhóm trường cần lưu.", nameof(model.Groups));

            // Nhóm không hợp lệ hoặc KHÔNG nhận qua thao tác này ⇒ chặn.
            var viaOtherWrite = groups.Where(g => !Enum.IsDefined(typeof(AgencyFieldGroup), g) || !AgencyProfileFieldPolicy.RuleFor(g).ViaUpdate).ToList();
            // Undefined enum values and groups whose policy sets ViaUpdate false are refused
            // together; the error carries the group names as field keys.
            if (viaOtherWrite.Count > 0)
                return AgencyProfileResult<AgencyProfileDetailItem>.Fail("VALIDATION_ERROR",
                    $"Nhóm trường {string.Join(", ", viaOtherWrite)} không lưu qua thao tác này — dùng thao tác riêng (giờ, tuyến, nhân sự, ảnh, trạng thái).",
                    viaOtherWrite.Select(g => g.ToString()));

            // Per-group write permission is checked only when run is null; proposal runs skip it.
            var denied = run == null ? groups.Where(g => !AgencyProfileFieldPolicy.CanWrite(g, scope)).ToList() : new List<AgencyFieldGroup>();
            if (denied.Count > 0)
                return AgencyProfileResult<AgencyProfileDetailItem>.Fail("FORBIDDEN_FIELD",
                    $"Bạn không có quyền sửa nhóm trường: {string.Join(", ", denied)}.",
                    denied.Select(g => g.ToString()));

            // Xung đột version — KHÔNG áp cho kiểm thôi: kiểm không ghi.
            if ((run == null || !run.DryRun) && profile.VersionNo != model.ExpectedVersion)
                return await ConflictAsync(profile, scope, model.ExpectedVersion);

            // Độ dài THÔ chạy TRƯỚC làm sạch.
            if (groups.Contains(AgencyFieldGroup.Content) && model.Intro != null && model.Intro.Length > 20000)
                return Fail("VALIDATION_ERROR", $"Giới thiệu dài quá {20000} ký tự HTML.", nameof(model.Intro));

            // Order matters: normalize, sanitize, then validate, so validation sees cleaned HTML
            // and canonical FAQ JSON, while the raw Intro length was checked earlier on the
            // untouched text.
            var input = Normalize(model);
            var notices = PrepareContent(input, groups);          // SANITIZE tại đây (mutates input)
            var issues = await ValidateUpdateAsync(input, groups, profile.AgencyId, scope.Kind == AgencyProfileScopeKind.All);
            // Any issue stops the request before a field is applied, for dry runs too.
            if (issues.Count > 0) return FromIssues(issues);

            // ── KIỂM: dựng giá trị mới trên HỒ SƠ COPY RIÊNG, KHÔNG ghi, KHÔNG cấp slug.
            if (run is { DryRun: true })
            {
                var probeChanges = new Dictionary<string, object?>();
                // ApplyGroup's setters run on the clone, so the tracked profile is left unchanged;
                // only the change flag and the normalized input leave this branch.
                var probe = CloneForProbe(profile);                // TÁCH KHỎI profile GỐC — kiểm không được đụng
                foreach (AgencyFieldGroup g in groups) ApplyGroup(probe, input, g, probeChanges);
                // Changed is true when at least one tracked field would differ.
                run.Changed = probeChanges.Count > 0;
                run.NormalizedUpdate = input;

                // A dry run returns only the sanitizer notices and does not build the detail.
                return ProbeResult(notices);                       // không dựng chi tiết
            }

            var changes = new Dictionary<string, object?>();
            // The real path mutates the tracked profile in place; changes collects one entry per
            // field Track records.
            foreach (AgencyFieldGroup g in groups) ApplyGroup(profile, input, g, changes);
            if (changes.Count == 0)                               // KHÔNG tăng version/audit khi không có thay đổi thực
            {
                // VersionNo stays the same here, so the caller's ExpectedVersion remains valid for
                // the next save.
                var unchanged = AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), "Không có thay đổi.");
                unchanged.Notices = notices;
                return unchanged;
            }

            // False only when PhoneAds is the sole changed field, e.g. {PhoneAds} gives false and
            // {PhoneAds, Email} gives true.
            bool publicChanged = changes.Keys.Any(k => k != nameof(AgencyProfile.PhoneAds));
            // The change note comes from the run's note first, then the cleaned model note, then a
            // default built from the groups.
            await CommitAsync(profile, actor, "Update",
                new { Groups = groups.Select(g => g.ToString()), Changes = changes },
                changeNote: run?.ChangeNote ?? Clean(model.ChangeNote) ?? AgencyProfileVersionNotes.ForUpdate(groups),
                contentChanged: publicChanged,
                writeChildren: WithRun(null, profile, run));
            // A non-dry run reports that it wrote something only after CommitAsync has returned.
            if (run != null) run.Changed = true;
            var saved = AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), "Đã lưu.");
            saved.Notices = notices;
            return saved;
        }

        /// <summary>
        /// Áp lệnh Cập nhật LÊN <paramref name="profile"/> — DÙNG CHUNG cho Cập nhật thật và Kiểm thử.
        ///
        /// <b>Thuần</b>: không truy cập CSDL ⇒ cùng input + cùng trạng thái hồ sơ = cùng thay đổi.
        /// </summary>
        private static void ApplyGroup(AgencyProfile profile, AgencyProfileUpdateModel input, AgencyFieldGroup group, Dictionary<string, object?> changes)
        {
            // Each group touches a fixed set of fields; a group with no case here changes nothing.
            switch (group)
            {
                case AgencyFieldGroup.Identity:
                    Track(changes, nameof(AgencyProfile.DisplayName), profile.DisplayName, input.DisplayName!, v => profile.DisplayName = v!);
                    Track(changes, nameof(AgencyProfile.IsHub), profile.IsHub, input.IsHub, v => profile.IsHub = v);
                    break;
                case AgencyFieldGroup.Geo:
                    Track(changes, nameof(AgencyProfile.Latitude), profile.Latitude, input.Latitude, v => profile.Latitude = v);
                    Track(changes, nameof(AgencyProfile.Longitude), profile.Longitude, input.Longitude, v => profile.Longitude = v);
                    Track(changes, nameof(AgencyProfile.GooglePlaceId), profile.GooglePlaceId, input.GooglePlaceId, v => profile.GooglePlaceId = v);
                    break;
                case AgencyFieldGroup.Contact:
                    Track(changes, nameof(AgencyProfile.PhoneMain), profile.PhoneMain, input.PhoneMain, v => profile.PhoneMain = v);
                    // PhoneAds is saved with the other contact fields but is the one key excluded
                    // from publicChanged in UpdateCoreAsync.
                    Track(changes, nameof(AgencyProfile.PhoneAds), profile.PhoneAds, input.PhoneAds, v => profile.PhoneAds = v);
                    Track(changes, nameof(AgencyProfile.ZaloOaUrl), profile.ZaloOaUrl, input.ZaloOaUrl, v => profile.ZaloOaUrl = v);
                    Track(changes, nameof(AgencyProfile.FacebookUrl), profile.FacebookUrl, input.FacebookUrl, v => profile.FacebookUrl = v);
                    Track(changes, nameof(AgencyProfile.GbpUrl), profile.GbpUrl, input.GbpUrl, v => profile.GbpUrl = v);
                    Track(changes, nameof(AgencyProfile.Email), profile.Email, input.Email, v => profile.Email = v);
                    break;
                case AgencyFieldGroup.Status:                        // chỉ lý do — đổi trạng thái đi qua SetStatus
                    Track(changes, nameof(AgencyProfile.PausedMessage), profile.PausedMessage, input.PausedMessage, v => profile.PausedMessage = v);
                    break;
                case AgencyFieldGroup.Content:
                    // By now Intro and FaqJson hold the values PrepareContent produced.
                    Track(changes, nameof(AgencyProfile.Intro), profile.Intro, input.Intro, v => profile.Intro = v);
                    Track(changes, nameof(AgencyProfile.FaqJson), profile.FaqJson, input.FaqJson, v => profile.FaqJson = v);
                    break;
                case AgencyFieldGroup.Capability:
                    Track(changes, nameof(AgencyProfile.AcceptsGoodsJson), profile.AcceptsGoodsJson, input.AcceptsGoodsJson, v => profile.AcceptsGoodsJson = v);
                    Track(changes, nameof(AgencyProfile.PriceHintJson), profile.PriceHintJson, input.PriceHintJson, v => profile.PriceHintJson = v);
                    Track(changes, nameof(AgencyProfile.CapabilitiesJson), profile.CapabilitiesJson, input.CapabilitiesJson, v => profile.CapabilitiesJson = v);
                    break;
                case AgencyFieldGroup.ServiceArea:
                    Track(changes, nameof(AgencyProfile.ServiceAreaNote), profile.ServiceAreaNote, input.ServiceAreaNote, v => profile.ServiceAreaNote = v);
                    break;
                case AgencyFieldGroup.Seo:
                    Track(changes, nameof(AgencyProfile.MetaTitle), profile.MetaTitle, input.MetaTitle, v => profile.MetaTitle = v);
                    Track(changes, nameof(AgencyProfile.MetaDescription), profile.MetaDescription, input.MetaDescription, v => profile.MetaDescription = v);
                    Track(changes, nameof(AgencyProfile.OgMediaId), profile.OgMediaId, input.OgMediaId, v => profile.OgMediaId = v);
                    break;
            }
        }

        /// <summary>
        /// LÀM SẠCH nội dung TRƯỚC khi kiểm/lưu: HTML của Giới thiệu qua <see cref="IContentHtmlSanitizer"/>,
        /// FAQ → JSON chuẩn. Phần HTML bị loại được BÁO về <c>AgencyProfileResult.Notices</c> — thao tác
        /// <b>vẫn thành công</b>, chỉ lưu HTML đã làm sạch.
        /// </summary>
        private List<string> PrepareContent(AgencyProfileUpdateModel input, IReadOnlyCollection<AgencyFieldGroup> groups)
        {
            var notices = new List<string>();
            // Nothing is sanitized unless the Content group is selected.
            if (!groups.Contains(AgencyFieldGroup.Content)) return notices;

            if (input.Intro != null)
            {
                ContentHtmlSanitizeResult result = _sanitizer.SanitizeRichText(input.Intro);
                input.Intro = Clean(result.Html);
                // Removed HTML is reported as a notice, and the save still succeeds with the
                // sanitized HTML.
                if (!result.Clean) notices.Add($"Giới thiệu đã được lọc bỏ phần HTML không được phép: {string.Join(", ", result.Removed)}.");
            }

            var faq = AgencyContentRules.ParseFaq(input.FaqJson);
            // The FAQ is rewritten to canonical JSON only when it parses and ValidateFaq returns
            // null; otherwise the raw text is left for ValidateUpdateAsync to report.
            if (faq != null && AgencyContentRules.ValidateFaq(faq) == null)        // parse lỗi/vượt ngưỡng ⇒ ValidateUpdateAsync báo sau
                input.FaqJson = AgencyContentRules.SerializeFaq(faq);
            return notices;
        }

        /// <summary>
        /// Đổi trạng thái công bố. <c>→ Published</c> chỉ khi đủ điều kiện công bố (và ghi mốc công bố lần đầu).
        /// <c>→ Closed</c> ghi mốc + chuyển hướng.
        /// </summary>
        public Task<AgencyProfileResult<AgencyProfileDetailItem>> SetStatus(AgencyProfileSetStatusModel model, AgencyProfileActor actor)
            => Guarded<AgencyProfileDetailItem>(async () =>
            {
                AgencyProfileScope scope = await RequireAccessAsync(actor, model.AgencyId);
                AgencyPublishStatus target = model.TargetStatus;
                // Closing needs AgencyProfile.Close; every other target needs
                // AgencyProfile.SetStatus.
                if (target == AgencyPublishStatus.Closed
                        ? !scope.HasRole("AgencyProfile.Close")
                        : !scope.HasRole("AgencyProfile.SetStatus"))
                    return Forbidden(target == AgencyPublishStatus.Closed
                        ? "Bạn không có quyền đóng hồ sơ bưu cục."
                        : "Bạn không có quyền đổi trạng thái công bố.");

                AgencyProfile? profile = await FindProfileAsync(model.AgencyId);
                if (profile == null) return NotFound(model.AgencyId);
                // ExpectedVersion is optional here: a null value skips the conflict check, unlike
                // Update.
                if (model.ExpectedVersion is { } v && v != profile.VersionNo) return await ConflictAsync(profile, scope, v);

                AgencyPublishStatus from = profile.PublishStatus;
                // Undefined targets and transitions refused by the status machine fail; Closed to
                // Draft gets its own message pointing to the Reopen operation.
                if (!Enum.IsDefined(typeof(AgencyPublishStatus), target) || !AgencyProfileStatusMachine.CanSetStatus(from, target))
                    return Fail("INVALID_TRANSITION",
                        target == AgencyPublishStatus.Draft && from == AgencyPublishStatus.Closed
                            ? "Hồ sơ đã đóng chỉ mở lại được bằng thao tác Mở lại."
                            : $"Không chuyển được từ \"{EnumHelper.GetDescription(from)}\" sang \"{(Enum.IsDefined(typeof(AgencyPublishStatus), target) ? EnumHelper.GetDescription(target) : target.ToString())}\".",
                        nameof(model.TargetStatus));

                System.DateTimeOffset now = System.DateTimeOffset.Now;
                int? redirectTo = null;

                if (target == AgencyPublishStatus.Published)
                {
                    // Checks are built for this one agency; a missing entry falls back to a new
                    // AgencyPublishCheck, whose CanPublish then decides.
                    AgencyPublishCheck check = (await BuildChecksAsync(new[] { profile.AgencyId }))
                        .GetValueOrDefault(profile.AgencyId) ?? new AgencyPublishCheck();
                    if (!check.CanPublish)
                    {
                        // The message joins only the blocking issue messages with spaces; Missing
                        // and Warnings are attached so the client can show what to complete.
                        var blocked = Fail("PUBLISH_PRECONDITION_FAILED",
                            $"Chưa đủ điều kiện công bố: {string.Join(" ", check.Issues.Where(i => i.Blocking).Select(i => i.Message))}",
                            null);
                        blocked.Missing = check.Missing;
                        blocked.Warnings = check.Warnings;
                        return blocked;
                    }
                }
                else if (target == AgencyPublishStatus.Closed)
                {
                    // A positive redirect id must be a different agency whose profile is Published
                    // or Paused and whose agency is Active; zero or negative counts as no
                    // redirect, which then requires ConfirmRedirectToIndex.
                    if (model.RedirectToAgencyId is { } rid && rid > 0)
                    {
                        bool validTarget = rid != profile.AgencyId
                            && await _profileRepo.Query().AnyAsync(p => p.AgencyId == rid
                                && (p.PublishStatus == AgencyPublishStatus.Published || p.PublishStatus == AgencyPublishStatus.Paused))
                            && await _agencyRepo.Query().AnyAsync(a => a.Id == rid && a.Status == Lada.Framework.Data.Domains.Categories.AgencyStatus.Active);
                        if (!validTarget)
                            return Fail("INVALID_REDIRECT",
                                "Bưu cục chuyển hướng phải là một bưu cục khác đang công bố hoặc tạm ngưng.", nameof(model.RedirectToAgencyId));
                        redirectTo = rid;
                    }
                    else if (!model.ConfirmRedirectToIndex)
                        return Fail("INVALID_REDIRECT",
                            "Đóng hồ sơ phải chọn bưu cục chuyển hướng, hoặc xác nhận chuyển về trang danh sách bưu cục.", nameof(model.RedirectToAgencyId));
                }

                // The change record sent to the audit starts with the status move, e.g. From
                // Paused To Published.
                var changes = new Dictionary<string, object?> { ["PublishStatus"] = new { From = from, To = target } };
                profile.PublishStatus = target;
                switch (target)
                {
                    case AgencyPublishStatus.Published:
                        // PublishedAt is set only on the first publish; republishing after a pause
                        // keeps the original time.
                        if (profile.PublishedAt == null) { profile.PublishedAt = now; changes["PublishedAt"] = new { From = (System.DateTimeOffset?)null, To = now }; }
                        break;
                    case AgencyPublishStatus.Closed:
                        profile.ClosedAt = now;
                        // redirectTo stays null when the close was confirmed to go to the index
                        // page.
                        profile.RedirectToAgencyId = redirectTo;
                        changes["ClosedAt"] = new { From = (System.DateTimeOffset?)null, To = now };
                        changes["RedirectToAgencyId"] = new { From = (int?)null, To = redirectTo };
                        break;
                }
                // A status change always counts as a content change and writes no child rows.
                await CommitAsync(profile, actor, "SetStatus",
                    new { Changes = changes }, changeNote: Clean(model.ChangeNote) ?? AgencyProfileVersionNotes.ForStatus(target),
                    contentChanged: true, writeChildren: null);

                AgencyProfileDetailItem item = await BuildDetailAsync(profile, scope);
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(item, $"Đã chuyển sang \"{EnumHelper.GetDescription(target)}\".");
            });
    }
}
