/*
 * Holds the shared cores for replacing an agency's full route list and for adding or editing one
 * staff entry, plus the public staff entry points that resolve the scope and call these cores with
 * no run. Each core takes an optional ProposalRun. With null, it checks the field-group permission
 * itself; with a run, it skips that check. A run with DryRun set also skips the version check,
 * writes nothing, and only reports through run.Changed whether a commit would happen. Real writes
 * go through CommitAsync with the child writes wrapped by WithRun, and run.Changed is set once the
 * commit returns.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using System.Data;
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    private async Task<AgencyProfileResult<AgencyProfileDetailItem>> SetRoutesCoreAsync(
        AgencyRoutesSetModel model,
        AgencyProfileActor actor,
        AgencyProfileScope scope,
        AgencyProfileService.ProposalRun? run)
    {
        // The field-group permission is checked only when no run is given; calls made with a run
        // skip it here.
        if (run is null && !AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Routes, scope))
            return ForbiddenField(AgencyFieldGroup.Routes);

        var profile = await FindProfileAsync(model.AgencyId);
        if (profile is null)
            return NotFound(model.AgencyId);
        // Dry runs skip the version conflict check, so a probe still answers even if the profile's
        // version has moved on.
        if (!(run is { DryRun: true }))
            if (model.ExpectedVersion is { } expV)
                if (expV != profile.VersionNo)
                    return await ConflictAsync(profile, scope, expV);

        // A null list means an empty list, and because the list replaces everything, an empty list
        // soft-deletes every existing route.
        var routes = model.Routes ?? [];
        if (routes.Count > MaxRoutes)
            return Fail("VALIDATION_ERROR", "Tối đa 100 tuyến cho một bưu cục.", nameof(model.Routes));
        if (routes.Any(r => !Enum.IsDefined(r.Role)))
            return Fail("VALIDATION_ERROR", "Vai của bưu cục trên tuyến phải là Nơi gửi hoặc Nơi nhận.", nameof(model.Routes));
        if (routes.Any(r => Clean(r.ScheduleNote) is { } note && note.Length > 200))
            return Fail("VALIDATION_ERROR", "Ghi chú lịch chạy tối đa 200 ký tự.", nameof(model.Routes));
        // Routes are keyed by ProductId and Role. For example, product 12 may appear once under
        // each role, but twice under the same role fails.
        if (routes.GroupBy(r => (r.ProductId, r.Role)).Any(g => g.Count() > 1))
            return Fail("VALIDATION_ERROR", "Một trang tuyến chỉ gắn một lần cho mỗi vai.", nameof(model.Routes));

        // All distinct product ids are checked in one query. Any id not returned by
        // ServicePagesQuery is listed in the error, once per id, as ProductId:n.
        var productIds = routes.Select(r => r.ProductId).Distinct().ToArray();
        var validPages = await ServicePagesQuery()
            .Where(p => productIds.Contains(p.ProductId))
            .Select(p => p.ProductId)
            .ToListAsync();
        var invalid = productIds.Except(validPages).ToList();
        if (invalid.Count > 0)
            return AgencyProfileResult<AgencyProfileDetailItem>.Fail(
                "INVALID_ROUTE_PAGE",
                "Không phải trang tuyến dịch vụ (dich-vu/…): " + string.Join(", ", invalid) + ".",
                invalid.Select(i => $"ProductId:{i}"));

        var now = DateTimeOffset.Now;
        var existing = await _routeRepo.Query().Where(r => r.AgencyId == profile.AgencyId).ToListAsync();
        if (run is { DryRun: true })
        {
            // The probe reports a change when the counts differ or when some incoming route has no
            // existing row equal on all four fields. For example, a stored route that matches an
            // incoming one except for SortOrder 1 versus 2 gives Changed true.
            run.Changed = existing.Count != routes.Count || routes.Any(r => existing.All(e =>
                e.ProductId != r.ProductId || e.Role != r.Role || e.ScheduleNote != Clean(r.ScheduleNote) || e.SortOrder != r.SortOrder));
            return ProbeResult();
        }
        var toInsert = new List<AgencyRoute>();
        var toUpdate = new List<AgencyRoute>();
        foreach (var route in routes)
        {
            var note = Clean(route.ScheduleNote);
            // A match on ProductId and Role with the same cleaned note and sort order produces no
            // write.
            var row = existing.FirstOrDefault(e => e.ProductId == route.ProductId && e.Role == route.Role);
            if (row is null)
            {
                row = new AgencyRoute
                {
                    AgencyId = profile.AgencyId,
                    ProductId = route.ProductId,
                    Role = route.Role,
                    ScheduleNote = note,
                    SortOrder = route.SortOrder,
                };
                Stamp(row, actor, now, true);
                toInsert.Add(row);
            }
            else if (row.ScheduleNote != note || row.SortOrder != route.SortOrder)
            {
                row.ScheduleNote = note;
                row.SortOrder = route.SortOrder;
                Stamp(row, actor, now, false);
                toUpdate.Add(row);
            }
        }

        // Stored rows whose key is missing from the incoming list are marked IsDeleted and saved
        // by UpdateAsync together with the updated rows.
        var toRemove = existing.Where(e => !routes.Any(r => r.ProductId == e.ProductId && r.Role == e.Role)).ToList();
        foreach (var row in toRemove)
        {
            row.IsDeleted = true;
            Stamp(row, actor, now, false);
        }

        // With no inserts, updates or removals, nothing is committed and no version is created.
        if (toInsert.Count + toUpdate.Count + toRemove.Count == 0)
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope));

        // The change note comes only from a run, so direct calls commit with a null note, and
        // content is always flagged as changed.
        await CommitAsync(profile, actor, "SetRoutes",
            new
            {
                Added = toInsert.Select(r => new { r.ProductId, r.Role, r.ScheduleNote, r.SortOrder }),
                Updated = toUpdate.Select(r => new { r.ProductId, r.Role, r.ScheduleNote, r.SortOrder }),
                Removed = toRemove.Select(r => new { r.ProductId, r.Role }),
            },
            run?.ChangeNote,
            true,
            WithRun(async () =>
            {
                foreach (var row in toInsert)
                    await _routeRepo.InsertAsync(row);
                foreach (var row in toUpdate.Concat(toRemove))
                    await _routeRepo.UpdateAsync(row);
            }, profile, run));
        // Changed is set only after CommitAsync returns, so a failed commit leaves it as it was.
        if (run is not null) run.Changed = true;
        return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope));
    }

    /// <summary>
    /// Resolves the scope inside Guarded, then runs the core with no run, which enforces the Staff
    /// field-group permission and writes directly.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertStaff(
        AgencyStaffUpsertModel model, AgencyProfileActor actor) =>
        Guarded(async () =>
        {
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            return await UpsertStaffCoreAsync(model, actor, scope, null);
        });

    private async Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertStaffCoreAsync(
        AgencyStaffUpsertModel model,
        AgencyProfileActor actor,
        AgencyProfileScope scope,
        AgencyProfileService.ProposalRun? run)
    {
        if (run is null && !AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Staff, scope))
            return ForbiddenField(AgencyFieldGroup.Staff);

        var profile = await FindProfileAsync(model.AgencyId);
        if (profile is null)
            return NotFound(model.AgencyId);
        if (!(run is { DryRun: true }))
            if (model.ExpectedVersion is { } expV)
                if (expV != profile.VersionNo)
                    return await ConflictAsync(profile, scope, expV);

        var fullName = Clean(model.FullName);
        var roleTitle = Clean(model.RoleTitle);
        // Name and title are both required after cleaning and are limited to 100 characters each.
        if (fullName is null || fullName.Length > 100)
            return Fail("VALIDATION_ERROR", "Họ tên bắt buộc, tối đa 100 ký tự.", nameof(model.FullName));
        if (roleTitle is null || roleTitle.Length > 100)
            return Fail("VALIDATION_ERROR", "Chức danh bắt buộc, tối đa 100 ký tự.", nameof(model.RoleTitle));

        // Both texts are scanned for phone numbers. Any hit fails the request, joining every hit's
        // message and listing each affected field once.
        var phoneHits = AgencyContentRules.FindPhones(new[]
        {
            new AgencyPublicText(nameof(model.FullName), fullName),
            new AgencyPublicText(nameof(model.RoleTitle), roleTitle),
        });
        if (phoneHits.Count > 0)
            return AgencyProfileResult<AgencyProfileDetailItem>.Fail(
                "PHONE_IN_CONTENT",
                string.Join(" ", phoneHits.Select(AgencyContentRules.PhoneMessage)),
                phoneHits.Select(h => h.Field).Distinct());

        // A photo, when given, must be a media row that belongs to this same agency.
        if (model.PhotoMediaId is { } photoId)
        {
            var ownsPhoto = await _mediaRepo.Query()
                .AnyAsync(m => m.Id == photoId && m.AgencyId == profile.AgencyId);
            if (!ownsPhoto)
                return Fail("VALIDATION_ERROR", "Ảnh chân dung phải là ảnh của chính bưu cục này.", nameof(model.PhotoMediaId));
        }

        AgencyStaffDisplay? row = null;
        // An Id above zero edits an existing row, which must belong to this agency; any other Id
        // creates a new entry.
        if (model.Id > 0)
        {
            row = await _staffRepo.Query().FirstOrDefaultAsync(s => s.Id == model.Id && s.AgencyId == profile.AgencyId);
            if (row is null)
                return Fail("STAFF_NOT_FOUND", $"Không tìm thấy nhân sự #{model.Id} của bưu cục này.", nameof(model.Id));
        }

        // The duplicate check covers every other entry of the agency and compares name and title
        // ignoring case. For example, "Manager" and "manager" under the same name clash.
        var others = await _staffRepo.Query()
            .Where(s => s.AgencyId == profile.AgencyId && s.Id != model.Id)
            .ToListAsync();
        if (others.Any(s => string.Equals(s.FullName, fullName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(s.RoleTitle, roleTitle, StringComparison.OrdinalIgnoreCase)))
            return Fail("VALIDATION_ERROR", $"Bưu cục đã có nhân sự \"{fullName}\" – \"{roleTitle}\".", nameof(model.FullName));

        // This unchanged test compares exactly, so a change in letter case alone counts as an
        // edit. A dry run here returns the probe without setting Changed.
        if (row is not null && row.FullName == fullName && row.RoleTitle == roleTitle
                            && row.PhotoMediaId == model.PhotoMediaId
                            && row.ShowOnWeb == model.ShowOnWeb
                            && row.SortOrder == model.SortOrder)
            return run is { DryRun: true } ? ProbeResult() : AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope), "Không có thay đổi.");
        // Any case that reaches this point would write, so a probe reports it as a change.
        if (run is { DryRun: true })
        {
            run.Changed = true;
            return ProbeResult();
        }

        var now = DateTimeOffset.Now;
        var isNew = row is null;
        // The old values are captured before the row is overwritten below, so the audit Old shows
        // what was stored.
        var oldValues = row is null
            ? null
            : new { row.FullName, row.RoleTitle, row.PhotoMediaId, row.ShowOnWeb, row.SortOrder };
        // Content counts as changed when the entry was shown or will be shown. For example, hidden
        // to shown gives true, shown to hidden gives true, and hidden to hidden gives false.
        var showOnWeb = row?.ShowOnWeb == true || model.ShowOnWeb;

        // A new entry starts with only AgencyId set, and Stamp is told through isNew whether to
        // mark it as created or updated.
        row ??= new AgencyStaffDisplay { AgencyId = profile.AgencyId };
        Stamp(row, actor, now, isNew);
        row.FullName = fullName;
        row.RoleTitle = roleTitle;
        row.PhotoMediaId = model.PhotoMediaId;
        row.ShowOnWeb = model.ShowOnWeb;
        row.SortOrder = model.SortOrder;
        var target = row;
        await CommitAsync(profile, actor, "UpsertStaff",
            new { Old = (object?)oldValues, New = new { target.FullName, target.RoleTitle, target.PhotoMediaId, target.ShowOnWeb, target.SortOrder } },
            run?.ChangeNote,
            showOnWeb,
            WithRun(async () =>
            {
                if (isNew)
                    await _staffRepo.InsertAsync(target);
                else
                    await _staffRepo.UpdateAsync(target);
            }, profile, run));
        if (run is not null) run.Changed = true;
        return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope));
    }

    /// <inheritdoc />
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> DeleteStaff(
        AgencyStaffDeleteModel model, AgencyProfileActor actor) =>
        Guarded(async () =>
        {
            // Same pattern as UpsertStaff: the scope is resolved first, and the core runs with no
            // run.
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            return await DeleteStaffCoreAsync(model, actor, scope, null);
        });

}
