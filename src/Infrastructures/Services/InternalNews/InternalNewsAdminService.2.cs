using AutoMapper;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using UserGroupEntity = Lada.Framework.Data.Domains.Users.UserGroup;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>
/// Soạn và đăng bản tin nội bộ.
/// </summary>
public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    #region Kiểm tra

    private async Task<string> ValidateInfoAsync(InternalNewsPostModel model, InternalNewsPost existing)
    {
        if (string.IsNullOrWhiteSpace(model.Title)) return "Chưa nhập tiêu đề.";
        if (model.Title.Trim().Length > 256) return "Tiêu đề tối đa 256 ký tự.";
        if (model.Summary?.Trim().Length > 512) return "Tóm tắt tối đa 512 ký tự.";
        if (!Enum.IsDefined(typeof(InternalNewsKind), model.Kind)) return "Loại bài không hợp lệ.";

        if (model.EffectiveFrom.HasValue && model.EffectiveTo.HasValue && model.EffectiveFrom > model.EffectiveTo)
            return "Ngày bắt đầu áp dụng phải trước ngày kết thúc.";

        // Chỉ kiểm khi ngày tự lưu trữ đổi: bài cũ giữ nguyên ngày đã lưu thì không bị chặn.
        if (model.ExpiresAt.HasValue && model.ExpiresAt != existing?.ExpiresAt
            && model.ExpiresAt <= DateTimeHelper.CurrentTime())
            return "Ngày tự lưu trữ phải sau thời điểm hiện tại.";

        // Ảnh bìa phải nằm trên miền kho ảnh của hệ thống.
        if (!string.IsNullOrWhiteSpace(model.CoverImageUrl))
        {
            var context = await _blockContextFactory.CreateAsync(BlockHostProfiles.InternalNews);
            if (!BlockUrl.IsSafeImage(model.CoverImageUrl.Trim(), context.MediaDomain))
                return "Ảnh bìa chỉ nhận ảnh đã tải lên kho ảnh của hệ thống.";
        }

        // Null means every info check passed; any other value is the message to show.
        return null;
    }

    /// <summary>
    /// Kiểm danh sách đối tượng nhận theo phạm vi nhận tin và phạm vi gửi của người đăng.
    /// </summary>
    private async Task<AudienceCheck> CheckAudiencesAsync(
        IReadOnlyList<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceScope audienceScope, PublisherScope scope)
    {
        switch (audienceScope)
        {
            case InternalNewsAudienceScope.None:
                return AudienceCheck.Invalid("Phạm vi nhận tin «Cho tất cả» thì không thêm đối tượng — bỏ các dòng đối tượng hoặc đổi phạm vi nhận tin.");

            case InternalNewsAudienceScope.AllStores:
                // This scope accepts exactly one row: in-app, agency type, with no TargetId. An
                // empty list or a second row is rejected.
                if (audiences.Count != 1
                    || audiences[0].Channel != AudienceChannel.InApp
                    || audiences[0].TargetType != AudienceTargetType.Agency
                    || audiences[0].TargetId.HasValue)
                    return AudienceCheck.Invalid("Phạm vi nhận tin «Cho cửa hàng đại lý» chỉ nhận duy nhất một dòng In-app đại lý không chỉ định.");
                break;

            case InternalNewsAudienceScope.All:
                foreach (var g in audiences.Where(a => a.TargetType == AudienceTargetType.Agency))
                {
                    // Every agency row here needs a TargetId inside the Fenlelix part of the agency
                    // tree. The Fenlelix check runs before the publisher's rights are checked.
                    if (g.TargetId == null || !(await AgencyTreeCache.GetAsync()).Tree.IsFenlelix(g.TargetId.Value))
                        return AudienceCheck.Invalid("Đối tượng đại lý chỉ chọn được đơn vị của Fenlelix.");
                }
                if (audiences.Any(a => a.TargetType == AudienceTargetType.UserGroup))
                    return AudienceCheck.Invalid("Phạm vi nhận tin «Cho tất cả» bỏ qua đối tượng người — chọn phạm vi nhận tin «Tuỳ chọn» để nhắm PIC ngành.");
                if (!scope.CanTargetAllAgencies(MappingProfiles.AgencyTypeReadSurface))
                    return AudienceCheck.Forbid("Phạm vi của bạn không phát được bản tin cho tất cả đại lý.");
                var eligible = (await AgencyTreeCache.GetAsync()).Tree.FenlelixAgencies().ToHashSet();
                var picked = audiences.Where(a => a.TargetType == AudienceTargetType.Agency).Select(a => a.TargetId!.Value).ToHashSet();
                // The picked agencies must equal the current Fenlelix agency set exactly.
                // Duplicates collapse in the HashSet, so listing one agency twice still counts
                // once. An agency added to the tree after the post was saved makes a later publish
                // fail until the audience is updated.
                if (!eligible.SetEquals(picked))
                    return AudienceCheck.Invalid("Phạm vi «Cho tất cả» phải gồm mọi đại lý hiện có của Fenlelix.");
                break;

            case InternalNewsAudienceScope.Selected:
                if (audiences.Count == 0)
                    return AudienceCheck.Invalid("Phạm vi «Tuỳ chọn» cần ít nhất một nhóm, đơn vị hoặc người.");
                // The limit of 20 counts rows before duplicates are removed.
                if (audiences.Count > 20)
                    return AudienceCheck.Invalid("Tối đa 20 lựa chọn cho một bài — chọn theo nhóm hoặc đơn vị thay vì từng người.");
                // Rows of each target type are assumed to carry a TargetId; the null-forgiving
                // Value throws otherwise.
                var groups = audiences.Where(a => a.TargetType == AudienceTargetType.UserGroup).Select(a => a.TargetId!.Value).ToList();
                var agencies = audiences.Where(a => a.TargetType == AudienceTargetType.Agency).Select(a => a.TargetId!.Value).ToList();
                var users = audiences.Where(a => a.TargetType == AudienceTargetType.User).Select(a => a.TargetId!.Value).ToList();

                // Groups, agencies and users are checked against the publisher's scope in that
                // order. The first failure returns Forbid rather than Invalid.
                if (groups.Any(id => !scope.CanTargetUserGroup(id)))
                    return AudienceCheck.Forbid("Một nhóm người bạn chọn nằm ngoài phạm vi gửi của bạn.");
                var agencyTree = (await AgencyTreeCache.GetAsync()).Tree;
                if (agencies.Any(id => !scope.CanTargetAgency(id, agencyTree)))
                    return AudienceCheck.Forbid("Một đơn vị bạn chọn nằm ngoài phạm vi gửi của bạn.");
                if (users.Any(id => !scope.CanTargetUser(id)))
                    return AudienceCheck.Forbid("Một người bạn chọn nằm ngoài phạm vi gửi của bạn.");

                if (agencies.Any(id => agencyTree.IsPartner(id)))
                {
                    // Group facts are only queried when some picked agency is a partner. With no
                    // groups, the list is empty.
                    var groupRows = groups.Count > 0
                        ? await _groups.QueryAll()
                            .Where(g => groups.Contains(g.Id))
                            .Select(g => new { g.Id, g.OfRoleId, g.AgencyTypes })
                            .ToListAsync()
                        : [];
                    // All over an empty list is true, so a selection with no groups counts as
                    // reachable.
                    var reachable = groupRows.All(g => IsFranchiseSide(g.OfRoleId, g.AgencyTypes, agencyTree));

                    if (audienceScope == InternalNewsAudienceScope.Selected && agencies.Count == 0 && reachable)
                        return AudienceCheck.Invalid("Thẻ «Tổ chức» còn trống — gỡ thẻ đi hoặc chọn đủ tổ chức (thẻ rỗng là phạm vi «Tất cả tổ chức», chỉ có HO mới bắn được — sửa đổi #12).");

                    if (reachable)
                    {
                        var slots = groupRows.ToDictionary(g => g.Id, g => g.AgencyTypes);
                        var fenlelix = agencies.Where(id => agencyTree.IsFenlelix(id)).ToList();
                        if (fenlelix.Count > 0 && agencies.Any(id => id != Agency.FenlelixId && slots.TryGetValue(id, out var at) && IsFranchiseSide(UserType.Agency, at, agencyTree)))
                            return AudienceCheck.Invalid("Bếp Fenlelix nhận sẵn đại lý rồi — quẳng thêm làm đòn bẩy cho người trong loạt đại lý / toàn PIC đại lý (r4 v3).");

                        // AgencyTypes is read as a bit set indexed by UserType. Here it tests the
                        // bit 1 << UserType.Agency on the group whose id equals FenlelixId. A
                        // missing entry gives 0, which fails the test.
                        if (agencies.Contains(Agency.FenlelixId) && (slots.GetValueOrDefault(Agency.FenlelixId) & (1 << (int)UserType.Agency)) == 0)
                            return AudienceCheck.Invalid("Thẻ «Bếp đại lý» wildcard cặp với «đối tượng đại lý» bức của FRANCHISEE — chỉ hợp cho người của bếp Fenlelix.");
                    }
                }
                break;
        }
        return AudienceCheck.Ok;
    }

    /// <summary>
    /// Dữ kiện về các nhóm và người được chọn làm đối tượng, tra một lần cho cả danh sách.
    /// </summary>
    private async Task<AudienceTargetFacts> TargetFactsAsync(IReadOnlyList<InternalNewsAudienceModel> audiences)
    {
        // Ids are de-duplicated so each group and user is queried once.
        var groupIds = audiences.Where(a => a.TargetType == AudienceTargetType.UserGroup).Select(a => a.TargetId!.Value).Distinct().ToList();
        var userIds = audiences.Where(a => a.TargetType == AudienceTargetType.User).Select(a => a.TargetId!.Value).Distinct().ToList();
        var groups = groupIds.Count > 0
            ? await _groups.QueryAll()
                .Where(g => groupIds.Contains(g.Id))
                .Select(g => new AudienceTargetFacts.Group { Id = g.Id, OfRoleId = g.OfRoleId, AgencyTypes = g.AgencyTypes })
                .ToListAsync()
            : [];
        var users = userIds.Count > 0
            ? await _users.QueryAll()
                .Where(u => userIds.Contains(u.Id))
                .Select(u => new AudienceTargetFacts.User
                {
                    Id = u.Id,
                    IsActive = !u.IsDeleted && u.Status == UserStatus.Active,
                    UserType = u.UserType,
                    AgencyId = u.AgencyId,
                    HasHistoricAgencyGrant = u.UserGroups_Users
                        .Any(gu => gu.IsDeleted == false
                                && gu.UserGroup.IsDeleted == false
                                && gu.UserGroup.OfRoleId == UserType.Agency)
                })
                .ToListAsync()
            : [];
        // The third fact set is always left null by this method.
        return new AudienceTargetFacts(groups, users, null);
    }

    /// <summary>
    /// Người thuộc phía đại lý (đại lý hoặc đại lý đối tác) mà không nằm trong miền Fenlelix.
    /// </summary>
    private static bool IsFranchiseSide(UserType userType, int? agencyId, AgencyTree tree) =>
        (userType == UserType.Agency || userType == UserType.PartnerAgency)
        && !InternalNewsVisibilityResolver.CreateViewer(0, default, userType, null, agencyId, tree).IsFenlelix;
    #endregion

    #region Nội dung + xuất bản

    public async Task<InternalNewsResult> SaveBlocksAsync(int postId, IReadOnlyList<ProductBlockModel> blocks, InternalNewsActor actor)
    {
        var (post, scope) = await LoadManageableAsync(postId, actor);
        if (post == null) return InternalNewsResult.NotFound(NotFoundMessage);
        var forbidden = await CheckExistingAudiencesAsync(post, scope);
        if (forbidden != null) return forbidden;

        // Đánh lại thứ tự liên tục theo SortOrder
        var models = (blocks ?? [])
            .Where(b => b != null)
            .OrderBy(b => b.SortOrder)
            .Select((b, index) => new ProductBlockModel
            {
                BlockType = b.BlockType,
                Title = string.IsNullOrWhiteSpace(b.Title) ? null : b.Title.Trim(),
                Payload = _sanitizer.SanitizeBlockPayload(b.BlockType, b.Payload),
                SortOrder = index,
            })
            .ToList();
        // The limit counts blocks after nulls are dropped.
        if (models.Count > MaxBlocks) return InternalNewsResult.Invalid($"Một bài tối đa {MaxBlocks} khối nội dung.");

        var error = await ValidateBlocksAsync(postId, models);
        if (error != null) return InternalNewsResult.Invalid(error);
        // Normalisation runs only after the whole set has validated, so stored payloads are always
        // normalised.
        foreach (var m in models) m.Payload = ProductBlockPayloadValidator.Normalize(m.BlockType, m.Payload);

        var now = DateTimeHelper.CurrentTime();
        var message = "Đã lưu nội dung";

        // Lưu trên bài đang hẹn giờ: huỷ lịch, thu hồi bài về nháp trước.
        if (post.Status == InternalNewsStatus.Scheduled)
        {
            // A scheduled post is pulled back to draft before any block is replaced. The post
            // version must still match what was loaded. If it does not, nothing is written and the
            // caller gets the changed-meanwhile result.
            if (!await _store.TryUnpublishAsync(postId, InternalNewsPostVersion.Of(post), now, actor.UserId, actor.UserName))
                return ChangedMeanwhile(postId);
            message = "Đã lưu nội dung — lịch đăng đã huỷ vì nội dung đổi, bài về nháp. Hẹn giờ lại khi sẵn sàng.";
        }

        var rows = models.Select(m =>
        {
            var row = new InternalNewsBlock
            {
                PostId = postId,
                BlockType = m.BlockType,
                Title = m.Title,
                Payload = m.Payload,
                SortOrder = m.SortOrder
            };
            Stamp(row, actor, now, creating: true);
            return row;
        }).ToList();

        // Khối cũ không hỏi id: thay nguyên loạt
        await using var transaction = _blocks.BeginTransaction();
        var existing = await _blocks.QueryAll().Where(b => b.PostId == postId).ToListAsync();
        if (existing.Count > 0) await _blocks.RemoveAsync(existing);
        if (rows.Count > 0) await _blocks.InsertAsync(rows);

        Stamp(post, actor, now);
        await _posts.UpdateAsync(post);
        await transaction.CommitAsync();
        return new InternalNewsResult
        {
            Result = Result.Success,
            Id = postId,
            Message = message,
            DraftVersion = DraftVersion(rows),
        };
    }

    private async Task<string> ValidateBlocksAsync(int postId, IReadOnlyList<ProductBlockModel> blocks)
    {
        var context = await _blockContextFactory.CreateAsync(BlockHostProfiles.InternalNews);
        var fileRefs = new List<(int RowIndex, ProductBlockFileRef File)>();
        var error = ProductBlockPayloadValidator.ValidateAll(blocks, context, fillAltFromCaption: null, fileRefs);
        return error ?? await CheckFileRefsAsync(postId, fileRefs);
    }

    private async Task<string> CheckFileRefsAsync(int postId, List<(int RowIndex, ProductBlockFileRef File)> fileRefs)
    {
        // No file references means nothing to check.
        if (fileRefs.Count == 0) return null;
        var ids = fileRefs.Select(r => r.File.FileId).Distinct().ToList();
        // An attachment belongs to the post only if its file sits in the folder whose id equals
        // postId. The extension in the block URL must also match the stored original extension,
        // ignoring case.
        var owned = await _fileObjects.QueryAll()
            .Where(f => ids.Contains(f.Id) && f.FolderId == postId)
            .Select(f => new { f.Id, f.OriginalExtension })
            .ToListAsync();
        foreach (var (rowIndex, file) in fileRefs)
        {
            var row = owned.FirstOrDefault(f => f.Id == file.FileId);
            if (row == null
                || !string.Equals(row.OriginalExtension, ProductBlockPayloadValidator.FileExtensionFromUrl(file.Url),
                    StringComparison.OrdinalIgnoreCase))
                return $"Khối nội dung thứ {rowIndex + 1}: tệp đính kèm không thuộc bài này.";
        }
        return null;
    }

    /// <summary>
    /// Đăng ngay (kể cả đăng lại bài đang đăng) hoặc hẹn giờ khi thời điểm đăng sau hiện tại
    /// hơn một phút; bài đang đăng không hẹn giờ được, bài đã lưu trữ không đăng được.
    /// </summary>
    public async Task<InternalNewsResult> PublishAsync(int postId, InternalNewsPublishModel model, InternalNewsActor actor)
    {
        model ??= new InternalNewsPublishModel();
        var (post, scope) = await LoadManageableAsync(postId, actor);
        if (post == null) return InternalNewsResult.NotFound(NotFoundMessage);
        // Archived posts are rejected before any scheduling or audience work.
        if (post.Status == InternalNewsStatus.Archived)
            return InternalNewsResult.Invalid("Bài đã lưu trữ — thu hồi về nháp trước khi đăng lại.");

        var now = DateTimeHelper.CurrentTime();
        // Scheduling applies only when PublishAt is more than one minute ahead. With now at
        // 10:00:00, a PublishAt of 10:00:50 publishes immediately, while 10:01:30 schedules.
        var scheduling = model.PublishAt.HasValue && model.PublishAt > now.AddMinutes(1);
        // A published post can be re-published now, but it cannot be moved to a later time.
        if (scheduling && post.Status == InternalNewsStatus.Published)
            return InternalNewsResult.Invalid("Bài đang đăng không hẹn giờ được — bấm Đăng lại để cập nhật ngay.");

        // Expiry is checked against the moment the post goes live, which is the scheduled time
        // when scheduling.
        var (audiences, blocks, error) = await PreparePublishAsync(post, scope, scheduling ? model.PublishAt.Value : now);
        if (error != null) return error;

        // Nội dung được lưu lại sau khi người đăng mở màn hình thì không đăng.
        var rows = await LoadBlockRowsAsync(postId);
        // A null ExpectedDraftVersion skips this check. When a version is sent, it must match the
        // hash of the block rows saved now, compared ordinally. This stops content saved by
        // someone else after the screen opened from going live unseen.
        if (model.ExpectedDraftVersion != null
            && !string.Equals(model.ExpectedDraftVersion, DraftVersion(rows), StringComparison.Ordinal))
            return new InternalNewsResult
            {
                Result = Result.Fail,
                Id = postId,
                DraftChanged = true,
                Message = "Nội dung bài vừa được lưu lại sau khi bạn mở màn này — chưa đăng. Tải lại, xem lại rồi mới bấm Đăng.",
            };

        if (scheduling)
        {
            if (!await _store.TryScheduleAsync(postId, InternalNewsPostVersion.Of(post), model.PublishAt.Value, now, actor.UserId, actor.UserName))
                return ChangedMeanwhile(postId);
            // The confirmation shows the scheduled time in the offset of the current time.
            return InternalNewsResult.Ok(postId, $"Đã hẹn giờ đăng lúc {model.PublishAt.Value.ToOffset(now.Offset):HH:mm dd/MM/yyyy}");
        }

        return await PublishNowAsync(post, InternalNewsPostVersion.Of(post), blocks, audiences, actor, model.NotifyAgain);
    }

    /// <summary>
    /// Kiểm trước khi đăng: ngày tự lưu trữ phải sau thời điểm đăng, bài phải có đối tượng nhận
    /// hợp lệ và các khối nội dung (đã làm sạch) phải hợp lệ. Lỗi trả ở phần tử cuối.
    /// </summary>
    private async Task<(List<InternalNewsAudience> Audiences, List<ProductBlockModel> Blocks, InternalNewsResult Error)> PreparePublishAsync(
        InternalNewsPost post, PublisherScope scope, DateTimeOffset goLiveAt)
    {
        // The expiry date must be strictly after go-live. An expiry equal to go-live is rejected.
        if (post.ExpiresAt.HasValue && post.ExpiresAt.Value <= goLiveAt)
            return (null, null, InternalNewsResult.Invalid("Ngày tự lưu trữ của bài không sau thời điểm đăng — sửa hoặc bỏ trống ngày tự lưu trữ rồi đăng lại."));

        var audiences = await _audiences.Query()
            .Where(a => a.PostId == post.Id)
            .ToListAsync();
        // A post with no stored audience rows cannot be published, whatever its audience scope.
        if (audiences.Count == 0) return (null, null, InternalNewsResult.Invalid("Bài chưa chọn đối tượng nhận — chọn ít nhất một nhóm, đơn vị hoặc người."));
        var check = await CheckAudiencesAsync(InternalNewsAudienceRules.ToModels(audiences), post.AudienceScope, scope);
        if (!check.IsOk) return (null, null, check.Forbidden ? InternalNewsResult.Forbidden(check.Error) : InternalNewsResult.Invalid(check.Error));

        // Stored blocks are sanitised and validated again at publish time, so content saved under
        // older rules is rechecked. Composition rules apply only here, not on save.
        var blocks = Sanitized(await LoadBlockRowsAsync(post.Id));
        var error = await ValidateBlocksAsync(post.Id, blocks)
            ?? BlockHostProfiles.InternalNews.ValidatePublishComposition(blocks.Select(b => b.BlockType));
        if (error != null) return (null, null, InternalNewsResult.Invalid("Chưa đăng được — " + error));
        return (audiences, blocks, null);
    }

    private async Task<InternalNewsResult> PublishNowAsync(
        InternalNewsPost post, InternalNewsPostVersion expected, List<ProductBlockModel> blocks,
        List<InternalNewsAudience> audiences, InternalNewsActor actor, bool notifyAgain)
    {
        var now = DateTimeHelper.CurrentTime();
        var published = blocks.Select(ToPublished).ToList();
        // A post counts as a first publish until PublishedAt is set. This decides both the message
        // and which notify flag applies.
        var firstPublish = !post.PublishedAt.HasValue;
        var writes = new InternalNewsPublishWrite(
            PublishedBlocks.Serialize(published), PublishedBlocks.Fingerprint(published),
            now, actor.UserId, actor.UserName, firstPublish);
        if (!await _store.TryPublishAsync(post.Id, expected, writes)) return ChangedMeanwhile(post.Id);

        var result = InternalNewsResult.Ok(post.Id, firstPublish ? "Đã đăng bài" : "Đã đăng lại bài");
        // On first publish, the post's own NotifyOnPublish decides whether to notify. On
        // re-publish, the caller's notifyAgain decides.
        if (firstPublish ? post.NotifyOnPublish : notifyAgain)
        {
            var (notified, audienceCount) = await NotifyAsync(post, audiences);
            result.NotifiedCount = notified;
            // Notification failures never undo the publish. They only extend the message, with
            // counts such as 3/5.
            if (notified < audienceCount)
                result.Message += notified == 0
                    ? " — chưa gửi được chuông thông báo, bài vẫn đã đăng."
                    : $" — mới gửi được chuông cho {notified}/{audienceCount} người (phần còn lại lỗi, xem log), bài vẫn đã đăng.";
        }
        return result;
    }

    #endregion
}
