/*
 * Handles two operations on an agency profile: editing one media row and paging through the
 * profile's version history. Both first resolve the caller's access scope, then load the profile,
 * and return a failure result at the first failed check. The media edit validates the cleaned text
 * and compares each field to build a change map. Only when something differs does it stamp the row
 * and commit it with a history entry. The version listing returns one newest-first page, the total
 * count and the profile's current version number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService
{
    /// <summary>
    /// Sửa một dòng ảnh (vai trò / chú thích / ảnh thật / thứ tự).
    /// Mỗi lần sửa ghi vết trên dòng media + một bản ghi lịch sử gọn (UpdateMedia).
    /// </summary>
    public async Task<AgencyProfileResult<AgencyProfileDetailItem>> UpdateMedia(
        AgencyMediaUpdateModel model, AgencyProfileActor actor)
    {
        var scope = await RequireAccessAsync(actor, model.AgencyId);

        if (!AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.AgencyProfile_Media, scope))
            return ForbiddenField(AgencyFieldGroup.AgencyProfile_Media);

        var profile = await FindProfileAsync(model.AgencyId);
        if (profile == null)
            return NotFound(model.AgencyId);

        // OCC: chỉ kiểm khi FE gửi ExpectedVersion.
        if (model.ExpectedVersion.HasValue && model.ExpectedVersion.Value != profile.VersionNo)
            return await ConflictAsync(profile, scope, model.ExpectedVersion.Value);

        // A version conflict is returned before the media row is looked up, so a stale client gets
        // a conflict even when the media id is wrong.
        var media = await FindMediaAsync(profile.AgencyId, model.Id);
        if (media == null)
            return MediaNotFound(model.Id);

        // The cleaned values, not the raw input, are validated, compared and stored, so input that
        // differs only in what Clean removes counts as no change.
        var altText = Clean(model.AltText);
        var caption = Clean(model.Caption);
        var issues = ValidateMediaText(model.Role, altText, caption, media.Id);
        if (issues.Count > 0)
            return FromIssues(issues);

        var changes = new Dictionary<string, object>();
        // Records a field only when its value differs under the default equality comparer, storing
        // the old and new values under the field name before assigning.
        void Apply<TV>(string field, TV cur, TV next, Action<TV> assign)
        {
            if (EqualityComparer<TV>.Default.Equals(cur, next)) return;
            changes[field] = new { from = cur, to = next };
            assign(next);
        }

        Apply("Role", media.Role, model.Role, v => media.Role = v);
        Apply("AltText", media.AltText, altText, v => media.AltText = v);
        Apply("Caption", media.Caption, caption, v => media.Caption = v);
        Apply("IsRealPhoto", media.IsRealPhoto, model.IsRealPhoto, v => media.IsRealPhoto = v);

        // With nothing changed, the detail is returned without stamping or committing, so no
        // history entry is written.
        if (changes.Count == 0)
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(
                await BuildDetailAsync(profile, scope), "Không có thay đổi.");

        Stamp(media, actor, DateTimeOffset.Now, false);
        // The media write is passed as a delegate so that CommitAsync decides when it runs
        // relative to the profile commit; contentChanged takes the media's current approval flag.
        await CommitAsync(profile, actor, "UpdateMedia", new { mediaId = media.Id, changes }, null,
            contentChanged: media.IsApproved,
            writeChildren: async () => await _mediaRepo.UpdateAsync(media));
        return AgencyProfileResult<AgencyProfileDetailItem>.Ok(
            await BuildDetailAsync(profile, scope));
    }

    /// <summary>
    /// Danh sách phiên bản lịch sử (mới nhất trước) + phiên bản đang hiển thị +
    /// tổng số hàng. Cần quyền AgencyProfile.Versions.
    /// </summary>
    public async Task<AgencyProfileResult<AgencyProfileVersionList>> Versions(
        int agencyId, int start, int pageSize, AgencyProfileActor actor)
    {
        var scope = await RequireAccessAsync(actor, agencyId);
        if (!scope.HasRole("AgencyProfile.Versions"))
            return AgencyProfileResult<AgencyProfileVersionList>.Fail("FORBIDDEN", "Bạn không có quyền xem lịch sử phiên bản.", null);

        var profile = await FindProfileAsync(agencyId);
        if (profile == null)
            return AgencyProfileResult<AgencyProfileVersionList>.Fail("BRANCH_NOT_FOUND", $"Bưu cục #{agencyId} chưa có hồ sơ hoặc không tồn tại.", new[] { "AgencyId" });

        // A positive page size is capped at 200, so 500 becomes 200; zero or a negative value
        // falls back to DefaultVersionPageSize, and a negative start becomes 0.
        var size = pageSize > 0 ? Math.Min(pageSize, 200) : DefaultVersionPageSize;
        var skip = Math.Max(0, start);

        // Paging runs in the query, ordered by VersionNo descending, and only four columns are
        // projected.
        var page = await _versionRepo.Query()
            .Where(v => v.AgencyId == agencyId)
            .OrderByDescending(v => v.VersionNo)
            .Skip(skip)
            .Take(size)
            .Select(v => new
            {
                v.VersionNo,
                v.ChangedBy,
                v.ChangeNote,
                v.CreatedTime
            })
            .ToListAsync();

        // TotalRecord is a separate count over all of the agency's versions, independent of the
        // page, and IsCurrent marks the row whose number matches the profile's VersionNo.
        return AgencyProfileResult<AgencyProfileVersionList>.Ok(new AgencyProfileVersionList
        {
            AgencyId = agencyId,
            CurrentVersionNo = profile.VersionNo,
            TotalRecord = await _versionRepo.Query()
                .Where(v => v.AgencyId == agencyId)
                .CountAsync(),
            Items = page.Select(v => new AgencyProfileVersionItem
            {
                VersionNo = v.VersionNo,
                ChangedBy = v.ChangedBy,
                ChangeNote = v.ChangeNote,
                CreatedTime = v.CreatedTime,
                IsCurrent = v.VersionNo == profile.VersionNo
            }).ToList()
        });
    }
}
