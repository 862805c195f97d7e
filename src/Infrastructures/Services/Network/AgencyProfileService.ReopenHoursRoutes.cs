/*
 * Reopens a closed agency profile, replaces its weekly opening hours, adds or removes one dated
 * hours exception, and provides the public entry for setting routes. Each operation runs inside
 * Guarded and resolves the caller's scope first. It then checks a role or field-group permission,
 * loads the profile, and rejects a stale ExpectedVersion through ConflictAsync before validating
 * any input. Row changes are prepared in memory and written only through the writeChildren
 * callback handed to CommitAsync, together with an audit payload. Every success returns a freshly
 * built detail view, and when nothing differs the current detail is returned without calling
 * CommitAsync.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// DJ-13 — Dịch vụ hồ sơ bưu cục (aggregate gồm profile + giờ + tuyến).
/// </summary>
public partial class AgencyProfileService : IAgencyProfileService
{
    // ================= REOPEN / GIỜ / NGOẠI LỆ / TUYẾN (DJ-13) =================

    #region Reopen hồ sơ đã đóng

    /// <summary>
    /// Mở lại hồ sơ Closed → Draft (CB-AP-15). Nếu Slug hiện tại đã bị hồ sơ khác chiếm
    /// thì đẩy Slug cũ vào lịch sử và cấp Slug mới theo tên hồ sơ. Xóa ClosedAt và RedirectToAgencyId.
    /// </summary>
    public async Task<AgencyProfileResult<AgencyProfileDetailItem>> Reopen(AgencyProfileReopenModel model, AgencyProfileActor actor)
    {
        return await Guarded(async () =>
        {
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            // The role is checked before the profile lookup, so a NotFound result only ever
            // reaches a caller who holds the reopen role.
            if (!scope.HasRole("AgencyProfile.Reopen"))
            {
                return Forbidden("Bạn không có quyền mở lại hồ sơ bưu cục.");
            }

            var profile = await FindProfileAsync(model.AgencyId);
            if (profile is null)
            {
                return NotFound(model.AgencyId);
            }

            // ExpectedVersion is optional and a null value skips the concurrency check. Any other
            // value must equal the stored VersionNo; for example, expected 4 against stored 5 goes
            // to ConflictAsync and nothing is changed.
            if (model.ExpectedVersion is { } expected && expected != profile.VersionNo)
            {
                return await ConflictAsync(profile, scope, expected);
            }

            // Only statuses accepted by CanReopen pass this point, and the failure names
            // PublishStatus as the offending field.
            if (!AgencyProfileStatusMachine.CanReopen(profile.PublishStatus))
            {
                return Fail("INVALID_TRANSITION", "Chỉ mở lại được hồ sơ đã đóng.", nameof(AgencyProfile.PublishStatus));
            }

            var now = DateTimeOffset.Now;
            // The audit map starts with the three fields that always change; a Slug entry is added
            // below only when a new slug is assigned.
            var changes = new Dictionary<string, object>
            {
                [nameof(AgencyProfile.PublishStatus)] = new { From = profile.PublishStatus, To = AgencyPublishStatus.Draft },
                [nameof(AgencyProfile.ClosedAt)] = new { From = profile.ClosedAt, To = (DateTimeOffset?)null },
                [nameof(AgencyProfile.RedirectToAgencyId)] = new { From = profile.RedirectToAgencyId, To = (int?)null },
            };

            // Slug: nếu đã bị hồ sơ khác dùng → đẩy slug cũ vào lịch sử
            // rồi cấp slug mới theo tên hồ sơ (phân biệt cùng tên bằng suffix theo AgencyId).
            SlugHistoryWrites? history = null;
            // Looks for a different profile that now holds this slug. The profile's own row is
            // excluded by AgencyId, so it never counts as a clash with itself.
            var reused = await _profileRepo.Query()
                .AnyAsync(p => p.Slug == profile.Slug && p.AgencyId != profile.AgencyId);
            if (reused)
            {
                var oldSlug = profile.Slug;
                // The base passed to AllocateSlugAsync is built from DisplayName plus AgencyId, so
                // two profiles with the same name get different bases.
                var newSlug = await AllocateSlugAsync(AgencyProfileNaming.BuildSlug(profile.DisplayName, profile.AgencyId), profile.AgencyId);
                // This call only prepares history writes; nothing reaches the history table until
                // CommitAsync invokes ApplyAsync.
                history = await MoveSlugToHistoryAsync(profile.AgencyId, oldSlug, actor, now);
                profile.Slug = newSlug;
                changes[nameof(AgencyProfile.Slug)] = new { From = oldSlug, To = newSlug };
            }

            // The status fields are changed only after every check has passed, so an early return
            // leaves them as loaded.
            profile.PublishStatus = AgencyPublishStatus.Draft;
            profile.ClosedAt = null;
            profile.RedirectToAgencyId = null;

            // When the slug was not reused, writeChildren is null and only the profile and its
            // audit are committed.
            await CommitAsync(profile, actor, "Reopen", new { Changes = changes }, model.ChangeNote, contentChanged: true,
                writeChildren: history is null ? null : history.ApplyAsync);
            var detail = await BuildDetailAsync(profile, scope);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail);
        });
    }

    #endregion

    #region Giờ làm việc hàng tuần + ngoại lệ

    /// <summary>
    /// Ghi giờ làm việc hàng tuần (CB-AP-16). Gửi đủ 7 ngày DayOfWeek 0–6 (0 = CN). Upsert
    /// từng dòng theo (AgencyId, DayOfWeek) — dòng đã tồn tại thì cập nhật, chưa có thì thêm.
    /// Giờ mở cửa bắt buộc &lt; giờ đóng cửa; ngày đóng cửa thì xóa giờ. Audit từng ngày.
    /// </summary>
    public async Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertHours(AgencyHoursUpsertModel model, AgencyProfileActor actor)
    {
        return await Guarded(async () =>
        {
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            // Hours are gated by the HoursAndRoutes field group on the scope rather than by a
            // named role.
            if (!AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.HoursAndRoutes, scope))
            {
                return ForbiddenField(AgencyFieldGroup.HoursAndRoutes);
            }

            var profile = await FindProfileAsync(model.AgencyId);
            if (profile is null)
            {
                return NotFound(model.AgencyId);
            }

            if (model.ExpectedVersion is { } expected && expected != profile.VersionNo)
            {
                return await ConflictAsync(profile, scope, expected);
            }

            // A null Days list becomes empty, so it fails the seven-day check below instead of
            // throwing.
            var days = model.Days ?? new List<AgencyHourModel>();
            // Exactly seven rows are required, with seven distinct values inside 0–6. For example,
            // 0,1,2,3,4,5,5 fails on distinctness, and 1 through 7 fails on range.
            if (days.Count != 7 || days.Select(d => d.DayOfWeek).Distinct().Count() != 7
                || days.Any(d => d.DayOfWeek is < 0 or > 6))
            {
                return Fail("INVALID_HOURS", "Giờ làm việc phải gửi đủ 7 ngày, mỗi ngày một dòng (0 = Chủ nhật … 6 = Thứ bảy).", nameof(model.Days));
            }
            // Times are validated only for open days; a closed day may carry any times because
            // they are nulled below.
            foreach (var day in days.Where(d => !d.IsClosed))
            {
                // ValidateOpening returns null when the times are acceptable. Otherwise the first
                // invalid day ends the request, with its day name prefixed to the message.
                var msg = ValidateOpening(day.OpenTime, day.CloseTime, day.CutoffTime);
                if (msg is not null)
                {
                    return Fail("INVALID_HOURS", $"{DayName(day.DayOfWeek)}: {msg}", $"{nameof(model.Days)}[{day.DayOfWeek}]");
                }
            }

            var now = DateTimeOffset.Now;
            // All of the agency's hour rows are loaded once, then matched to the incoming days by
            // DayOfWeek in memory.
            var existing = await _hourRepo.Query()
                .Where(h => h.AgencyId == profile.AgencyId)
                .ToListAsync();
            var toInsert = new List<AgencyHour>();
            var toUpdate = new List<AgencyHour>();
            var changes = new Dictionary<string, object>();

            foreach (var day in days.OrderBy(d => d.DayOfWeek))
            {
                // A closed day stores null open, close and cutoff times, and the unchanged
                // comparison below uses these nulled values, not the submitted ones.
                var open = day.IsClosed ? null : day.OpenTime;
                var close = day.IsClosed ? null : day.CloseTime;
                var cutoff = day.IsClosed ? null : day.CutoffTime;
                var row = existing.FirstOrDefault(h => h.DayOfWeek == day.DayOfWeek);
                // A day with no stored row gets a new stamped row, and that day always counts as a
                // change.
                if (row is null)
                {
                    row = new AgencyHour { AgencyId = profile.AgencyId, DayOfWeek = day.DayOfWeek };
                    Stamp(row, actor, now, true);
                    toInsert.Add(row);
                }
                else if (row.IsClosed == day.IsClosed
                         && row.OpenTime == open && row.CloseTime == close && row.CutoffTime == cutoff)
                {
                    // Không đổi — không ghi DB, không tăng version.
                    continue;
                }
                else
                {
                    Stamp(row, actor, now, false);
                    toUpdate.Add(row);
                }
                // The audit entry is built before the row fields are overwritten, so From holds
                // the stored values; for a newly created row, From is null.
                changes[DayName(day.DayOfWeek)] = new
                {
                    From = toInsert.Contains(row) ? null : new { row.IsClosed, row.OpenTime, row.CloseTime, row.CutoffTime },
                    To = new { day.IsClosed, OpenTime = open, CloseTime = close, CutoffTime = cutoff },
                };
                row.IsClosed = day.IsClosed;
                row.OpenTime = open;
                row.CloseTime = close;
                row.CutoffTime = cutoff;
            }

            // When every day matched its stored row, nothing is committed.
            if (changes.Count == 0)
            {
                var unchanged = await BuildDetailAsync(profile, scope);
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(unchanged);
            }

            // Commit chung: một audit ghi thay đổi của từng ngày (CB-AP-16 "log cả tuần").
            await CommitAsync(profile, actor, "UpsertHours", new { Changes = changes }, null, contentChanged: true, writeChildren: async () =>
            {
                // Inserts run before updates inside the commit callback; both lists are filled by
                // the loop above.
                foreach (var row in toInsert) await _hourRepo.InsertAsync(row);
                foreach (var row in toUpdate) await _hourRepo.UpdateAsync(row);
            });
            var detail = await BuildDetailAsync(profile, scope);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail);
        });
    }

    /// <summary>
    /// Thêm/sửa/gỡ một ngày ngoại lệ giờ (CB-AP-17) — lịch nghỉ/giờ đặc biệt theo NGÀY CỤ THỂ.
    /// Upsert theo (AgencyId, Date). Ngày quá khứ: CHO PHÉP.
    /// </summary>
    public async Task<AgencyProfileResult<AgencyProfileDetailItem>> UpsertException(AgencyHourExceptionUpsertModel model, AgencyProfileActor actor)
    {
        return await Guarded(async () =>
        {
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            if (!AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.HoursAndRoutes, scope))
            {
                return ForbiddenField(AgencyFieldGroup.HoursAndRoutes);
            }

            var profile = await FindProfileAsync(model.AgencyId);
            if (profile is null)
            {
                return NotFound(model.AgencyId);
            }

            if (model.ExpectedVersion is { } expected && expected != profile.VersionNo)
            {
                return await ConflictAsync(profile, scope, expected);
            }

            // A Date left at its type's default is rejected before any conversion or lookup.
            if (model.Date == default)
            {
                return Fail("VALIDATION_ERROR", "Chưa chọn ngày ngoại lệ.", nameof(model.Date));
            }
            // The converted date is the one used for the lookup, for the stored row and in every
            // message.
            var date = ToVietnamDate(model.Date);

            // The 200-character limit applies to the cleaned note; a missing note is allowed.
            var note = Clean(model.Note);
            if (note is { Length: > 200 })
            {
                return Fail("VALIDATION_ERROR", "Ghi chú ngoại lệ tối đa 200 ký tự.", nameof(model.Note));
            }

            var now = DateTimeOffset.Now;
            // At most one row per agency and date is read. Its values are copied into before ahead
            // of any change, so the audit From shows what was stored.
            var existing = await _exceptionRepo.Query()
                .FirstOrDefaultAsync(e => e.AgencyId == profile.AgencyId && e.Date == date);
            var before = existing is null ? null : new { existing.IsClosed, existing.OpenTime, existing.CloseTime, existing.Note };

            var isNew = false;
            // Removal is a soft delete and needs an existing row; asking to remove a date that has
            // none fails with VALIDATION_ERROR.
            if (model.Remove)
            {
                if (existing is null)
                {
                    return Fail("VALIDATION_ERROR", $"Không có ngoại lệ giờ ngày {date:dd/MM/yyyy} để gỡ.", nameof(model.Date));
                }
                // Gỡ mềm: IsDeleted = true.
                existing.IsDeleted = true;
                Stamp(existing, actor, now, false);
            }
            // Closed thì xóa giờ — giống UpsertHours.
            else
            {
                var openEx = model.IsClosed ? null : model.OpenTime;
                var closeEx = model.IsClosed ? null : model.CloseTime;
                // Exceptions carry no cutoff time, so ValidateOpening is called with null in that
                // position.
                if (!model.IsClosed)
                {
                    var exMsg = ValidateOpening(model.OpenTime, model.CloseTime, null);
                    if (exMsg is not null)
                    {
                        return Fail("INVALID_HOURS", $"Ngày {date:dd/MM/yyyy}: {exMsg}", nameof(model.OpenTime));
                    }
                }
                // A resubmission identical in closed flag, times and note returns the detail
                // without creating a version.
                if (existing is not null && existing.IsClosed == model.IsClosed
                    && existing.OpenTime == openEx && existing.CloseTime == closeEx
                    && existing.Note == note)
                {
                    var unchanged = await BuildDetailAsync(profile, scope);
                    return AgencyProfileResult<AgencyProfileDetailItem>.Ok(unchanged);
                }

                // isNew decides whether the commit callback inserts or updates the row.
                if (existing is null)
                {
                    existing = new AgencyHourException { AgencyId = profile.AgencyId, Date = date };
                    Stamp(existing, actor, now, true);
                    isNew = true;
                }
                else
                {
                    Stamp(existing, actor, now, false);
                }
                existing.IsClosed = model.IsClosed;
                existing.OpenTime = openEx;
                existing.CloseTime = closeEx;
                existing.Note = note;
            }

            // existing cannot be null here: the remove branch returns when it is null, and the
            // other branch creates a row.
            var target = existing!;
            // The action name separates removal from upsert. On removal the To part of the audit
            // is null, and the date is written in the yyyy-MM-dd form.
            await CommitAsync(profile, actor, model.Remove ? "RemoveHourException" : "UpsertHourException",
                new
                {
                    Date = date.ToString("yyyy-MM-dd"),
                    From = (object?)before,
                    To = model.Remove ? null : new { target.IsClosed, target.OpenTime, target.CloseTime, target.Note },
                },
                null, contentChanged: true, writeChildren: async () =>
                {
                    if (isNew) await _exceptionRepo.InsertAsync(target);
                    else await _exceptionRepo.UpdateAsync(target);
                });
            var detail = await BuildDetailAsync(profile, scope);
            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(detail);
        });
    }

    #endregion

    #region Tuyến cung cấp

    /// <summary>
    /// Đặt toàn bộ tuyến cung cấp của bưu cục (CB-AP-20). Gửi danh sách FromAgencyId →
    /// ViaHubId (null = vận chuyển thẳng không qua Hub). Ngữ nghĩa thay-toàn-bộ theo
    /// AC-3.2.1 Option A — dùng chung core với cổng internal (Shared-Core-Extraction B.2).
    /// </summary>
    public async Task<AgencyProfileResult<AgencyProfileDetailItem>> SetRoutes(AgencyRoutesSetModel model, AgencyProfileActor actor)
    {
        return await Guarded(async () =>
        {
            var scope = await RequireAccessAsync(actor, model.AgencyId);  // CB-1 #2: route auth trước business rule.
            // A null run makes the core check the Routes field-group permission itself and commit
            // directly.
            return await SetRoutesCoreAsync(model, actor, scope, null);
        });
    }

    #endregion
}
