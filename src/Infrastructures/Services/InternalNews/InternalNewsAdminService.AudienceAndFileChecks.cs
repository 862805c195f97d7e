using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Extensions;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    /// <summary>
    /// Kiểm tra các tham chiếu và phạm vi của nhóm đối tượng nhận tin.
    /// Gọi <see cref="InternalNewsAudienceRules.CheckScope"/> để kiểm phạm vi, rồi xác nhận
    /// các Id tham chiếu (nhóm quyền, đơn vị, người dùng) có tồn tại.
    /// </summary>
    private async Task<AudienceCheck> CheckAudiencesAsync(
        IReadOnlyList<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceScope audienceScope,
        PublisherScope scope)
    {
        // Id người dùng: lấy kèm AgencyId để kiểm phạm vi
        var targetUserIds = TargetIds(audiences, InternalNewsAudienceKind.Users);
        var userAgencies = new Dictionary<int, int?>();
        if (targetUserIds.Count > 0)
        {
            // The user query also serves the existence check further down. Any requested id that
            // does not come back here is treated as a missing user.
            foreach (var user in await _users.Query()
                         .Where(u => targetUserIds.Contains(u.Id))
                         .Select(u => new { u.Id, u.AgencyId })
                         .ToListAsync())
            {
                userAgencies[user.Id] = user.AgencyId;
            }
        }

        // Scope is checked before the references exist-checks, so a scope violation is reported
        // ahead of a missing permission, agency or user.
        var scopeCheck = InternalNewsAudienceRules.CheckScope(audiences, audienceScope, scope, userAgencies);
        if (!scopeCheck.IsOk)
        {
            return scopeCheck;
        }

        // Tham chiếu: Id nhóm quyền
        var permissionIds = TargetIds(audiences, InternalNewsAudienceKind.Permissions);
        if (permissionIds.Count > 0)
        {
            var existingPermissions = await _permissions.Query()
                .Where(p => permissionIds.Contains(p.Id))
                .Select(p => p.Id)
                .ToListAsync();
            // Except yields only ids that were requested but not found. FirstOrDefault returns 0
            // when there are none, so the > 0 test means "something is missing"; this relies on
            // real ids being positive.
            var missingPermission = permissionIds.Except(existingPermissions).FirstOrDefault();
            if (missingPermission > 0)
            {
                return new AudienceCheck($"Nhóm quyền (Id {missingPermission}) không tồn tại.", false);
            }
        }

        // Tham chiếu: Id cơ quan đơn vị
        var agencyIds = TargetIds(audiences, InternalNewsAudienceKind.AgencyUnits);
        if (agencyIds.Count > 0)
        {
            var existingAgencies = await _agencies.Query()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => a.Id)
                .ToListAsync();
            var missingAgency = agencyIds.Except(existingAgencies).FirstOrDefault();
            if (missingAgency > 0)
            {
                return new AudienceCheck($"Đơn vị (Id {missingAgency}) không tồn tại.", false);
            }
        }

        // Tham chiếu: Id người dùng
        var missingUser = targetUserIds.FirstOrDefault(id => !userAgencies.ContainsKey(id));
        if (missingUser > 0)
        {
            return new AudienceCheck($"Người dùng (Id {missingUser}) không tồn tại.", false);
        }

        // Điều kiện theo sự kiện thuộc miền của các đối tượng nhận
        if (audienceScope == InternalNewsAudienceScope.Internal)
        {
            var factsCheck = InternalNewsAudienceRules.CheckAudienceScope(
                audiences, audienceScope, await TargetFactsAsync(audiences));
            if (factsCheck != null)
            {
                return new AudienceCheck(factsCheck, false);
            }
        }

        return AudienceCheck.Ok;
    }

    /// <summary>
    /// Đối chiếu các khối nội dung file với tệp đã tải lên của bài.
    /// </summary>
    private async Task<string> CheckFileBlocksAsync(
        List<(int BlockIndex, ProductBlockFileRef FileRef)> fileRefs,
        int postId)
    {
        // An empty list returns null, which means no error, and no query is made.
        if (fileRefs.Count == 0)
        {
            return null;
        }

        // Several blocks can point at the same file, so ids are made distinct before the lookup.
        var ids = fileRefs.Select(r => r.FileRef.FileId).Distinct().ToList();
        var files = await _files.Query()
            .Where(f => ids.Contains(f.Id))
            .Select(f => new { f.Id, f.PostId, f.Kind })
            .ToListAsync();

        // Blocks are checked in list order and the first failure is returned. offset + 1 turns the
        // block index into a 1-based position for the message.
        foreach (var (offset, fileRef) in fileRefs)
        {
            var file = files.FirstOrDefault(f => f.Id == fileRef.FileId);
            // A file that was not found and a file belonging to another post give the same
            // message.
            if (file == null || file.PostId != postId)
            {
                return $"Khối nội dung thứ {offset + 1}: tệp (fileId={fileRef.FileId}) không thuộc bài này hoặc đã bị xoá";
            }

            // The stored file kind is mapped to the portal kind before it is compared with the
            // kind the block declares.
            if (InternalNewsFileRules.ToPortalKind(file.Kind) != fileRef.Kind)
            {
                return $"Khối nội dung thứ {offset + 1}: tệp (fileId={fileRef.FileId}) không phải {fileRef.Kind.GetDescription().ToLowerInvariant()}";
            }
        }

        return null;
    }
}
