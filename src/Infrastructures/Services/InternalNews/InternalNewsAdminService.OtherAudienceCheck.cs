using AutoMapper;
using Fenlelix.Framework.Data.Domains.Agencies;
using Fenlelix.Framework.Data.Domains.Cms;
using Fenlelix.Framework.Data.Domains.InternalNews;
using Fenlelix.Framework.Data.Domains.Notifications;
using Fenlelix.Framework.Data.Domains.Users;
using Fenlelix.Framework.Data.Enums;
using Fenlelix.Framework.Data.Repositories;
using Fenlelix.Framework.DTO;
using Fenlelix.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Mappings;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.EntityFrameworkCore;
using UserGroupEntity = Fenlelix.Framework.Data.Domains.Users.UserGroup;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

// Second copies of InternalNewsAdminService.CheckAudiencesAsync, TargetFactsAsync and the file check,
// moved here from InternalNewsAdminService.SaveBlocksAndPublish.cs: they are written for another audience model
// (channels, target types, user groups); the copies in .AudienceAndFileChecks (CheckAudiencesAsync, CheckFileBlocksAsync)
// and .TargetFacts (TargetFactsAsync) fit the model and are the ones in the build.
public partial class InternalNewsAdminService : IInternalNewsAdminService
{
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
}
