/*
 * Restores an agency's routes and staff from a parsed snapshot version by comparing it with the
 * agency's current rows, without saving anything itself. Each section first filters the snapshot
 * entries into accepted items and records a notice for each rejected one. It then compares the
 * accepted items with rows loaded for agencyId. New, changed and unmatched rows are stamped, and a
 * deferred repository call for each is appended to writes, so the caller decides when those writes
 * run. A summary of adds, updates and removals goes into changes only for a section where
 * something actually differs.
 */
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class AgencyProfileService : IAgencyProfileService
    {
        /// <summary>
        /// Áp hai mục tuyến và nhân sự của một phiên bản: chỉ gom thao tác ghi vào writes
        /// và ghi lại thay đổi vào changes.
        ///
        /// Routes: khớp theo (trang, vai); khớp mà khác thì cập nhật, thiếu thì thêm; tuyến
        /// hiện có mà không có trong phiên bản → xóa mềm. Staff: khớp theo (Họ tên, Chức danh)
        /// không phân biệt hoa thường; photoMediaId chỉ giữ khi ảnh còn; khớp mà khác thì cập
        /// nhật, thiếu thì thêm; hiện có không khớp → xóa mềm. Mục không có trong phiên bản
        /// thì giữ nguyên hiện tại.
        /// </summary>
        private async Task RestoreRoutesAndStaffAsync(
            int agencyId,
            ParsedSnapshot parsed,
            List<string> notices,
            int versionNo,
            AgencyProfileActor actor,
            DateTimeOffset now,
            List<Func<Task>> writes,
            Dictionary<string, object?> changes)
        {
            if (parsed.Has("Routes"))
            {
                // Lược lại tuyến theo các trang còn là trang dịch vụ lúc áp.
                var productIds = parsed.Snapshot!.Routes.Select(r => r.ProductId).Distinct().ToArray();
                // Only product ids that ServicePagesQuery still returns are kept. One query covers
                // all the distinct ids in the snapshot, rather than one query per route.
                var validProducts = await ServicePagesQuery()
                    .Where(p => productIds.Contains(p.ProductId))
                    .Select(p => p.ProductId)
                    .ToListAsync();
                var wanted = new List<AgencyProfileSnapshotRoute>();
                foreach (var route in parsed.Snapshot!.Routes)
                {
                    // The checks run in a fixed order and the first failure wins. The duplicate
                    // and cap checks look only at routes already accepted, so a rejected copy
                    // never blocks a later valid one, and rejected routes do not count toward
                    // MaxRoutes.
                    string? skip;
                    if (!Enum.IsDefined(route.Role))
                    {
                        skip = "vai trên tuyến không hợp lệ";
                    }
                    else if (!validProducts.Contains(route.ProductId))
                    {
                        skip = "trang tuyến không còn tồn tại hoặc không còn là trang dich-vu/";
                    }
                    else if (Clean(route.ScheduleNote) is { Length: > 200 })
                    {
                        skip = "ghi chú lịch chạy quá 200 ký tự";
                    }
                    else if (wanted.Any(w => w.ProductId == route.ProductId && w.Role == route.Role))
                    {
                        skip = "trùng tuyến";
                    }
                    else if (wanted.Count >= MaxRoutes)
                    {
                        skip = "vượt 100 tuyến";
                    }
                    else
                    {
                        skip = null;
                    }

                    if (skip is not null)
                    {
                        notices.Add($"Bỏ tuyến (trang #{route.ProductId}) của phiên bản {versionNo}: {skip}.");
                        continue;
                    }

                    wanted.Add(route);
                }

                // Matching happens in memory against this list, using exact equality on the
                // (ProductId, Role) pair.
                var current = await _routeRepo.Query().Where(r => r.AgencyId == agencyId).ToListAsync();
                var addItems = new List<object>();
                var updateItems = new List<object>();
                var removeItems = new List<object>();
                foreach (var route in wanted)
                {
                    // The note is cleaned again here so the stored value is the same one the
                    // length check tested.
                    var note = Clean(route.ScheduleNote);
                    var match = current.FirstOrDefault(r => r.ProductId == route.ProductId && r.Role == route.Role);
                    if (match is null)
                    {
                        var created = new AgencyRoute
                        {
                            AgencyId = agencyId,
                            ProductId = route.ProductId,
                            Role = route.Role,
                            ScheduleNote = note,
                            SortOrder = route.SortOrder,
                        };
                        Stamp(created, actor, now, true);
                        addItems.Add(new { created.ProductId, created.Role, created.ScheduleNote, created.SortOrder });
                        // The write is deferred as a closure over this entity, so nothing reaches
                        // the repository until the caller invokes writes.
                        writes.Add(() => _routeRepo.AddAsync(created));
                    }
                    else if (match.ScheduleNote != note || match.SortOrder != route.SortOrder)
                    {
                        // Only ScheduleNote and SortOrder can differ for a matched route, because
                        // the (ProductId, Role) pair itself is the key.
                        match.ScheduleNote = note;
                        match.SortOrder = route.SortOrder;
                        Stamp(match, actor, now, false);
                        updateItems.Add(new { match.ProductId, match.Role, match.ScheduleNote, match.SortOrder });
                        writes.Add(() => _routeRepo.UpdateAsync(match));
                    }
                }

                // Every current route whose pair is absent from wanted is soft-deleted. This
                // includes a route whose snapshot entry was rejected above: a snapshot route whose
                // cleaned note exceeds 200 characters is skipped, so the existing row for that
                // page and role is removed.
                foreach (var existing in current.Where(r => !wanted.Any(w => w.ProductId == r.ProductId && w.Role == r.Role)))
                {
                    existing.IsDeleted = true;
                    Stamp(existing, actor, now, false);
                    removeItems.Add(new { existing.ProductId, existing.Role });
                    writes.Add(() => _routeRepo.UpdateAsync(existing));
                }

                // When there is no route difference, changes gets no Routes key at all.
                if (addItems.Count + updateItems.Count + removeItems.Count > 0)
                {
                    changes["Routes"] = new { add = addItems, update = updateItems, remove = removeItems };
                }
            }
            else
            {
                // Without a Routes section, no route rows are loaded or touched; only this notice
                // is added.
                notices.Add($"Phiên bản {versionNo} không có dữ liệu tuyến — giữ nguyên hiện tại.");
            }

            if (parsed.Has("Staff"))
            {
                // Staff rows and the agency's media ids are each loaded once, and all matching
                // below runs in memory.
                var allCurrent = await _staffRepo.Query().Where(s => s.AgencyId == agencyId).ToListAsync();
                var mediaIds = await _mediaRepo.Query().Where(m => m.AgencyId == agencyId).Select(m => m.Id).ToListAsync();
                var matched = new HashSet<int>();
                var addItems = new List<object>();
                var updateItems = new List<object>();
                var removeItems = new List<object>();
                var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in parsed.Snapshot!.Staff)
                {
                    var fullName = Clean(s.FullName);
                    var roleTitle = Clean(s.RoleTitle);
                    string? skip;
                    // Định nghĩa khớp (cũng là kiểm tra "trùng người").
                    if (fullName is null || fullName.Length > 100)
                    {
                        skip = "họ tên thiếu hoặc quá 100 ký tự";
                    }
                    else if (roleTitle is null || roleTitle.Length > 100)
                    {
                        skip = "chức danh thiếu hoặc quá 100 ký tự";
                    }
                    else if (AgencyContentRules.FindPhones(
                                 [new AgencyPublicText("FullName", fullName), new AgencyPublicText("RoleTitle", roleTitle)]).Count > 0)
                    {
                        skip = "có số điện thoại trong họ tên/chức danh";
                    }
                    else if (!seenNames.Add(fullName + "\u0001" + roleTitle))
                    {
                        skip = "trùng người";
                    }
                    else
                    {
                        skip = null;
                    }

                    if (skip is not null)
                    {
                        // fullName can still be null here when the name check failed, hence the
                        // "?" placeholder.
                        notices.Add($"Bỏ một nhân sự của phiên bản {versionNo} (\"{fullName ?? "?"}\"): {skip}.");
                        continue;
                    }

                    var photoMediaId = s.PhotoMediaId;
                    // A photo id counts as present only if it is among this agency's media ids.
                    // Otherwise the staff member is still restored, just without a photo.
                    if (photoMediaId is not null && !mediaIds.Contains(photoMediaId.Value))
                    {
                        photoMediaId = null;
                        notices.Add($"Ảnh chân dung của \"{fullName}\" trong phiên bản {versionNo} đã bị gỡ — khôi phục không kèm ảnh.");
                    }

                    // The lookup ignores case, so a snapshot role title "MANAGER" matches a
                    // current "Manager". If several current rows match, only the first is taken,
                    // and the rest fall through to soft deletion below.
                    var match = allCurrent.FirstOrDefault(x =>
                        string.Equals(x.FullName, fullName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(x.RoleTitle, roleTitle, StringComparison.OrdinalIgnoreCase));
                    if (match is null)
                    {
                        var created = new AgencyStaffDisplay
                        {
                            AgencyId = agencyId,
                            FullName = fullName!,
                            RoleTitle = roleTitle!,
                            PhotoMediaId = photoMediaId,
                            ShowOnWeb = s.ShowOnWeb,
                            SortOrder = s.SortOrder,
                        };
                        Stamp(created, actor, now, true);
                        addItems.Add(new { created.FullName, created.RoleTitle, created.PhotoMediaId, created.ShowOnWeb, created.SortOrder });
                        writes.Add(() => _staffRepo.AddAsync(created));
                    }
                    else
                    {
                        // The id is recorded before the equality check, so an unchanged match is
                        // not soft-deleted later.
                        matched.Add(match.Id);
                        // This comparison is case-sensitive. A match that differs only in letter
                        // case, such as "manager" against "Manager", is still updated to the
                        // snapshot's casing.
                        if (match.FullName == fullName && match.RoleTitle == roleTitle
                            && match.PhotoMediaId == photoMediaId && match.ShowOnWeb == s.ShowOnWeb
                            && match.SortOrder == s.SortOrder)
                        {
                            continue;
                        }

                        match.FullName = fullName!;
                        match.RoleTitle = roleTitle!;
                        match.PhotoMediaId = photoMediaId;
                        match.ShowOnWeb = s.ShowOnWeb;
                        match.SortOrder = s.SortOrder;
                        Stamp(match, actor, now, false);
                        updateItems.Add(new { match.Id, match.FullName, match.RoleTitle, match.PhotoMediaId, match.ShowOnWeb, match.SortOrder });
                        writes.Add(() => _staffRepo.UpdateAsync(match));
                    }
                }

                // Current staff that no accepted snapshot entry matched are soft-deleted,
                // including rows whose snapshot entry was skipped above.
                foreach (var existing in allCurrent.Where(x => !matched.Contains(x.Id)))
                {
                    existing.IsDeleted = true;
                    Stamp(existing, actor, now, false);
                    removeItems.Add(new { existing.Id, existing.FullName, existing.RoleTitle });
                    writes.Add(() => _staffRepo.UpdateAsync(existing));
                }

                if (addItems.Count + updateItems.Count + removeItems.Count > 0)
                {
                    // As with routes, the Staff key is written only when at least one add, update
                    // or removal happened.
                    changes["Staff"] = new { add = addItems, update = updateItems, remove = removeItems };
                }
            }
            else
            {
                // Without a Staff section, existing staff rows are neither loaded nor modified.
                notices.Add($"Phiên bản {versionNo} không có dữ liệu nhân sự — giữ nguyên hiện tại.");
            }
        }
    }
}
