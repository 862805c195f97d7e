/*
 * Supports the agency profile service with website click counts, search-row mapping, the versioned
 * write path, result builders, slug allocation and Vietnam-time helpers. A write runs CommitAsync,
 * then WriteVersionAsync. That bumps VersionNo, stamps the profile, saves it, runs optional child
 * writes (which WithRun can extend with a run's OnCommit), saves the profile again, and records a
 * JSON snapshot plus an audit row. All of this happens inside a transaction opened on the profile
 * repository. On failure the transaction is rolled back. Concurrency or duplicate-version errors
 * become AgencyProfileWriteConflictException, which Guarded turns into a VERSION_CONFLICT result.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    // Gộp tín hiệu website theo GIỜ VN: mốc "hôm nay" lấy qua TodayVn().
    private async Task<Dictionary<int, int>> CallClicks30dAsync(int[] agencyIds)
    {
        // An empty id array returns an empty map without querying the database.
        if (agencyIds.Length == 0)
        {
            return new Dictionary<int, int>();
        }

        // 30 ngày = [hôm nay − 30, hôm nay − 1] theo giờ VN.
        DateTime vnToday = AgencyWebEventQueries.TodayVn(DateTimeOffset.Now);
        // The window stops at yesterday, so the current, still-growing day is never counted.
        var rows = await AgencyWebEventQueries.CallClicks(_webEvents.Daily, agencyIds, vnToday.AddDays(-30), vnToday.AddDays(-1)).ToListAsync();
        // Agencies with no clicks are absent from the map, so callers must treat a missing key as
        // zero. A duplicate AgencyId in the rows would make ToDictionary throw.
        return rows.ToDictionary(r => r.AgencyId, r => r.Count);
    }

    /// <summary>
    /// Null Code and AgencyName become empty strings. A missing publish check gives an empty
    /// Missing list rather than null. A missing region leaves RegionId and RegionName null. Enum
    /// names go through Describe, so undefined values still render as their number.
    /// </summary>
    private static AgencyProfileSearchItem ToSearchItem(AgencyProfileSearchRow r, AgencyPublishCheck? check, AgencyTreeNode? region, int callClicks30d) => new()
    {
        AgencyId = r.AgencyId,
        ProfileId = r.ProfileId,
        Code = r.Code ?? string.Empty,
        AgencyName = r.AgencyName ?? string.Empty,
        DisplayName = r.DisplayName,
        FullName = AgencyProfileNaming.FullName(r.DisplayName),
        Slug = r.Slug,
        AgencyType = r.AgencyType,
        AgencyTypeName = Describe(r.AgencyType),
        AgencyStatus = r.AgencyStatus,
        AgencyDeleted = r.AgencyDeleted,
        PublishStatus = r.PublishStatus,
        PublishStatusName = Describe(r.PublishStatus),
        IsHub = r.IsHub,
        CityId = r.CityId,
        CityName = r.CityName,
        RegionId = region?.Id,
        RegionName = region?.Name,
        PhoneMain = r.PhoneMain,
        VersionNo = r.VersionNo,
        UpdatedTime = r.UpdatedTime,
        UpdatedByUserName = r.UpdatedByUserName,
        PublishedAt = r.PublishedAt,
        ContentUpdatedAt = r.ContentUpdatedAt,
        Missing = check?.Missing ?? new List<string>(),
        CallClicks30d = callClicks30d,
    };

    /// <summary>
    /// Reads every child table of one agency and freezes it, together with the profile fields, into
    /// the snapshot stored on each version row. Every list has a fixed order so that the same data
    /// serializes to the same JSON. Routes and staff break ties by Id.
    /// </summary>
    private async Task<AgencyProfileSnapshot> BuildSnapshotAsync(AgencyProfile p)
    {
        var agencyId = p.AgencyId;
        // These queries run one after another and after writeChildren has saved. The snapshot
        // therefore shows the child rows as they are after this write.
        var hours = await _hourRepo.Query().Where(h => h.AgencyId == agencyId).OrderBy(h => h.DayOfWeek).ToListAsync();
        var exceptions = await _exceptionRepo.Query().Where(e => e.AgencyId == agencyId).OrderBy(e => e.Date).ToListAsync();
        var routes = await _routeRepo.Query().Where(r => r.AgencyId == agencyId).OrderBy(r => r.SortOrder).ThenBy(r => r.Id).ToListAsync();
        var media = await _mediaRepo.Query().Where(m => m.AgencyId == agencyId).OrderBy(m => m.Role).ThenBy(m => m.SortOrder).ToListAsync();
        var staff = await _staffRepo.Query().Where(s => s.AgencyId == agencyId).OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToListAsync();

        // Media keeps its Id in the snapshot, so OgMediaId and each staff PhotoMediaId can still
        // be matched to an image inside the same snapshot.
        return new AgencyProfileSnapshot
        {
            AgencyId = agencyId,
            VersionNo = p.VersionNo,
            Profile = new AgencyProfileSnapshotProfile
            {
                Slug = p.Slug,
                DisplayName = p.DisplayName,
                IsHub = p.IsHub,
                PublishStatus = p.PublishStatus,
                PausedMessage = p.PausedMessage,
                ClosedAt = p.ClosedAt,
                RedirectToAgencyId = p.RedirectToAgencyId,
                Latitude = p.Latitude,
                Longitude = p.Longitude,
                GooglePlaceId = p.GooglePlaceId,
                PhoneMain = p.PhoneMain,
                PhoneAds = p.PhoneAds,
                ZaloOaUrl = p.ZaloOaUrl,
                FacebookUrl = p.FacebookUrl,
                GbpUrl = p.GbpUrl,
                Email = p.Email,
                Intro = p.Intro,
                FaqJson = p.FaqJson,
                AcceptsGoodsJson = p.AcceptsGoodsJson,
                PriceHintJson = p.PriceHintJson,
                CapabilitiesJson = p.CapabilitiesJson,
                ServiceAreaNote = p.ServiceAreaNote,
                MetaTitle = p.MetaTitle,
                MetaDescription = p.MetaDescription,
                OgMediaId = p.OgMediaId,
                PublishedAt = p.PublishedAt,
                ContentUpdatedAt = p.ContentUpdatedAt,
            },
            Hours = hours.Select(h => new AgencyProfileSnapshotHour
            {
                DayOfWeek = h.DayOfWeek,
                OpenTime = h.OpenTime,
                CloseTime = h.CloseTime,
                CutoffTime = h.CutoffTime,
                IsClosed = h.IsClosed,
            }).ToList(),
            HourExceptions = exceptions.Select(e => new AgencyProfileSnapshotHourException
            {
                Date = e.Date,
                IsClosed = e.IsClosed,
                OpenTime = e.OpenTime,
                CloseTime = e.CloseTime,
                Note = e.Note,
            }).ToList(),
            Routes = routes.Select(r => new AgencyProfileSnapshotRoute
            {
                ProductId = r.ProductId,
                Role = r.Role,
                ScheduleNote = r.ScheduleNote,
                SortOrder = r.SortOrder,
            }).ToList(),
            Media = media.Select(m => new AgencyProfileSnapshotMedia
            {
                Id = m.Id,
                Role = m.Role,
                Url = m.Url,
                AltText = m.AltText,
                Caption = m.Caption,
                SortOrder = m.SortOrder,
                IsRealPhoto = m.IsRealPhoto,
                IsApproved = m.IsApproved,
            }).ToList(),
            Staff = staff.Select(s => new AgencyProfileSnapshotStaff
            {
                FullName = s.FullName,
                RoleTitle = s.RoleTitle,
                PhotoMediaId = s.PhotoMediaId,
                ShowOnWeb = s.ShowOnWeb,
                SortOrder = s.SortOrder,
            }).ToList(),
        };
    }

    // ----- Atomic write: OCC + snapshot + audit trong 1 transaction -----
    private async Task CommitAsync(AgencyProfile profile, AgencyProfileActor actor, string action,
        object diff, string? changeNote, bool contentChanged, Func<Task>? writeChildren)
    {
        using IDbContextTransaction tx = _profileRepo.BeginTransaction();
        // The using declaration disposes the transaction on every path. A commit that succeeded is
        // not undone by that disposal.
        try
        {
            await WriteVersionAsync(profile, actor, action, diff, changeNote, contentChanged, writeChildren);
            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            // The rollback runs before the error is classified, so a conflicting write leaves no
            // partial profile, child, version or audit rows.
            await tx.RollbackAsync();
            if (IsWriteConflict(ex))
            {
                // The original exception is kept as the inner exception. Any other failure is
                // rethrown unchanged by the bare throw, which preserves its stack trace.
                throw new AgencyProfileWriteConflictException(ex);
            }
            throw;
        }
    }

    private async Task WriteVersionAsync(AgencyProfile profile, AgencyProfileActor actor, string action,
        object diff, string? changeNote, bool contentChanged, Func<Task>? writeChildren)
    {
        // One timestamp is shared by the profile stamp, ContentUpdatedAt, the version row and the
        // audit row, so all of them carry the same instant.
        var now = DateTimeOffset.Now;
        // The new VersionNo is the key of the version row inserted below. If two writers both move
        // from version 4 to 5, the second insert hits UX_AgencyProfileVersion_AgencyId_VersionNo,
        // and IsWriteConflict reports that as a conflict.
        profile.VersionNo += 1;
        // ContentUpdatedAt moves only for content edits. Status-only actions leave it at its
        // previous value.
        if (contentChanged)
        {
            profile.ContentUpdatedAt = now;
        }
        // With isNew false, the Created* fields keep their original values and only the Updated*
        // fields change.
        Stamp(profile, actor, now, false);
        await _profileRepo.UpdateAsync(profile);
        if (writeChildren != null)
        {
            await writeChildren();
        }
        // The second update saves any profile changes made inside writeChildren, for example by a
        // run's OnCommit callback, which receives the profile.
        await _profileRepo.UpdateAsync(profile);

        var snapshot = await BuildSnapshotAsync(profile);
        // A null or whitespace-only change note falls back to the default note for the action.
        await _versionRepo.InsertAsync(NewVersion(profile, snapshot, actor, Clean(changeNote) ?? AgencyProfileVersionNotes.Default(action), now));
        await _auditRepo.InsertAsync(NewAudit(profile.AgencyId, actor, action, diff, now));

    }

    /// <summary>
    /// Without an OnCommit callback, the original writes delegate is returned as is, which may be
    /// null. Otherwise the returned delegate runs the writes first and then OnCommit, both inside
    /// the same commit.
    /// </summary>
    private static Func<Task>? WithRun(Func<Task>? writes, AgencyProfile profile, ProposalRun? run)
    {
        if (run?.OnCommit == null)
        {
            return writes;
        }
        return async () =>
        {
            if (writes != null)
            {
                await writes();
            }
            await run.OnCommit!(profile);
        };
    }

    // Kết quả kiểm tra: Ok với message rỗng, kèm danh sách cảnh báo.
    private static AgencyProfileResult<AgencyProfileDetailItem> ProbeResult(List<string>? notices = null)
    {
        // The data is null and the message empty. Null notices become an empty list, so callers
        // can always enumerate Notices.
        var result = AgencyProfileResult<AgencyProfileDetailItem>.Ok(null, "");
        result.Notices = notices ?? new List<string>();
        return result;
    }

    /// <summary>
    /// Builds a new, separate instance holding the editable content fields, so changes tried on it
    /// do not touch the loaded entity. Slug, PublishStatus, ClosedAt, RedirectToAgencyId,
    /// VersionNo, PublishedAt and ContentUpdatedAt are not copied and keep their defaults.
    /// </summary>
    private static AgencyProfile CloneForProbe(AgencyProfile p) => new()
    {
        AgencyId = p.AgencyId,
        DisplayName = p.DisplayName,
        IsHub = p.IsHub,
        Latitude = p.Latitude,
        Longitude = p.Longitude,
        GooglePlaceId = p.GooglePlaceId,
        PhoneMain = p.PhoneMain,
        PhoneAds = p.PhoneAds,
        ZaloOaUrl = p.ZaloOaUrl,
        FacebookUrl = p.FacebookUrl,
        GbpUrl = p.GbpUrl,
        Email = p.Email,
        PausedMessage = p.PausedMessage,
        Intro = p.Intro,
        FaqJson = p.FaqJson,
        AcceptsGoodsJson = p.AcceptsGoodsJson,
        PriceHintJson = p.PriceHintJson,
        CapabilitiesJson = p.CapabilitiesJson,
        ServiceAreaNote = p.ServiceAreaNote,
        MetaTitle = p.MetaTitle,
        MetaDescription = p.MetaDescription,
        OgMediaId = p.OgMediaId,
    };

    /// <summary>
    /// The type is checked along the whole InnerException chain first. After that, messages are
    /// searched. For example, an update exception whose inner database error names the version
    /// unique index counts as a conflict.
    /// </summary>
    private static bool IsWriteConflict(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is DbUpdateConcurrencyException)
            {
                return true;
            }
        }
        // Matching the type name in message text also catches wrappers that only mention
        // DbUpdateConcurrencyException in their message.
        return MentionsIndex(ex, "DbUpdateConcurrencyException")
               || MentionsIndex(ex, "UX_AgencyProfileVersion_AgencyId_VersionNo");
    }

    // Dò tên index trong message của cả chuỗi InnerException.
    private static bool MentionsIndex(Exception ex, string indexName)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // The search is ordinal and case-sensitive, so the index name must appear with exactly
            // this casing.
            if (e.Message.Contains(indexName, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries the base slug first, then WithSuffix(base, 2), then 3, and so on, and returns the
    /// first free candidate. A slug counts as taken if another agency uses it, or if it appears as
    /// an old slug in history for any agency, this one included. The loop has no upper bound and
    /// runs two queries per attempt.
    /// </summary>
    private async Task<string> AllocateSlugAsync(string baseSlug, int agencyId)
    {
        var candidate = baseSlug;
        var suffix = 2;
        while (true)
        {
            var slug = candidate;
            var taken = await _profileRepo.Query().AnyAsync(p => p.Slug == slug && p.AgencyId != agencyId)
                        || await _slugHistoryRepo.QueryAll().AnyAsync(h => h.OldSlug == slug);
            if (!taken)
            {
                return slug;
            }
            candidate = AgencyProfileNaming.WithSuffix(baseSlug, suffix);
            suffix++;
        }
    }

    private static AgencyProfileVersion NewVersion(AgencyProfile profile, AgencyProfileSnapshot snapshot, AgencyProfileActor actor, string? note, DateTimeOffset now)
    {
        // The snapshot is serialized with default Newtonsoft settings. The user name and note are
        // truncated to their column limits.
        var v = new AgencyProfileVersion
        {
            AgencyId = profile.AgencyId,
            VersionNo = profile.VersionNo,
            SnapshotJson = JsonConvert.SerializeObject(snapshot),
            ChangedBy = Truncate(actor.UserName, UserNameMaxLength),
            ChangeNote = Truncate(note, ReviewNoteMaxLength)
        };
        // With isNew true, both the Created* and the Updated* fields are set to the same actor and
        // instant.
        Stamp(v, actor, now, true);
        return v;
    }

    private static AgencyProfileAuditLog NewAudit(int agencyId, AgencyProfileActor actor, string action, object diff, DateTimeOffset now)
    {
        // Action is cut to 50 characters. The diff is stored as JSON, whatever object is passed
        // in.
        var a = new AgencyProfileAuditLog
        {
            AgencyId = agencyId,
            Actor = Truncate(actor.UserName, UserNameMaxLength),
            Action = Truncate(action, 50),
            DiffJson = JsonConvert.SerializeObject(diff),
            At = now
        };
        Stamp(a, actor, now, true);
        return a;
    }

    private static void Stamp(BaseEntity entity, AgencyProfileActor actor, DateTimeOffset now, bool isNew)
    {
        // A null or empty user name is stored as an empty string, because Truncate never returns
        // null.
        var userName = Truncate(actor.UserName, UserNameMaxLength);
        if (isNew)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = actor.UserId;
            entity.CreatedByUserName = userName;
        }
        entity.UpdatedTime = now;
        entity.UpdatedBy = actor.UserId;
        entity.UpdatedByUserName = userName;
    }

    /// <summary>
    /// Only access-denied and write-conflict exceptions become FORBIDDEN or VERSION_CONFLICT
    /// results. Every other exception propagates to the caller.
    /// </summary>
    private static async Task<AgencyProfileResult<T>> Guarded<T>(Func<Task<AgencyProfileResult<T>>> action)
    {
        try
        {
            return await action();
        }
        catch (AgencyProfileAccessDeniedException ex)
        {
            return AgencyProfileResult<T>.Fail("FORBIDDEN", ex.Message);
        }
        catch (AgencyProfileWriteConflictException ex)
        {
            return AgencyProfileResult<T>.Fail("VERSION_CONFLICT", ex.Message);
        }
    }

    private async Task<AgencyProfileResult<AgencyProfileDetailItem>> ConflictAsync(AgencyProfile profile, AgencyProfileScope scope, int expected)
    {
        var fail = AgencyProfileResult<AgencyProfileDetailItem>.Fail(
            "VERSION_CONFLICT",
            $"Hồ sơ đã được người khác sửa (đang ở phiên bản {profile.VersionNo}, bạn gửi phiên bản {expected}). Tải lại rồi sửa tiếp.");
        // The failure carries the current detail, so the client can reload from it. The message
        // shows the stored version next to the version the client sent.
        fail.Current = await BuildDetailAsync(profile, scope);
        return fail;
    }

    /// <summary>
    /// Needs at least one issue, because the code is taken from issues[0]. Messages are joined with
    /// spaces and the field names are deduplicated.
    /// </summary>
    private static AgencyProfileResult<AgencyProfileDetailItem> FromIssues(List<Issue> issues)
        => AgencyProfileResult<AgencyProfileDetailItem>.Fail(issues[0].Code, string.Join(" ", issues.Select(i => i.Message)), issues.Select(i => i.Field).Distinct());

    private static AgencyProfileResult<AgencyProfileDetailItem> NotFound(int agencyId)
        => Fail("BRANCH_NOT_FOUND", $"Bưu cục #{agencyId} chưa có hồ sơ hoặc không tồn tại.", "AgencyId");

    private static AgencyProfileResult<AgencyProfileDetailItem> Forbidden(string message) => AgencyProfileResult<AgencyProfileDetailItem>.Fail("FORBIDDEN", message);

    private static AgencyProfileResult<AgencyProfileDetailItem> ForbiddenField(AgencyFieldGroup group)
        => Fail("FORBIDDEN_FIELD", $"Bạn không có quyền sửa nhóm trường: {group}.", group.ToString());

    /// <summary>
    /// A null field produces a null field list rather than a list holding null.
    /// </summary>
    private static AgencyProfileResult<AgencyProfileDetailItem> Fail(string code, string message, string? field = null)
        => AgencyProfileResult<AgencyProfileDetailItem>.Fail(code, message, field == null ? null : new[] { field });

    /// <summary>
    /// Whitespace-only or null input becomes null. Anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Ngày theo giờ VN của một mốc thời gian.
    internal static DateTime ToVietnamDate(DateTime value)
    => value.Kind == DateTimeKind.Unspecified
        // Kind Unspecified: coi như đã là giờ VN.
        ? value.Date
        : TimeZoneInfo.ConvertTimeFromUtc(value.ToUniversalTime(), VietnamTimeZone).Date;

    /// <summary>
    /// Tries the IANA id, then the Windows id, so the lookup works on either platform's time zone
    /// database. If both are missing, it falls back to a fixed UTC+7 zone without daylight saving.
    /// </summary>
    private static TimeZoneInfo FindVietnamTimeZone()
    {
        foreach (var id in new[] { "Asia/Ho_Chi_Minh", "SE Asia Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                // Thu id tiep theo.
            }
        }
        return TimeZoneInfo.CreateCustomTimeZone("ICT", TimeSpan.FromHours(7), "Indochina Time", "Indochina Time");
    }
    /// <summary>
    /// Null and empty input both return an empty string, so this never yields null despite the
    /// nullable return type. Cutting is by UTF-16 code units.
    /// </summary>
    private static string? Truncate(string? value, int max)
        => string.IsNullOrEmpty(value) ? string.Empty : (value.Length <= max ? value : value.Substring(0, max));

    // Mô tả hiển thị của enum qua [Description]; giá trị ngoài enum trả về ToString().
    private static string Describe<TEnum>(TEnum value) where TEnum : struct, Enum
        => Enum.IsDefined(value) ? EnumHelper.GetDescription(value) : value.ToString();

    /// <summary>
    /// Distinct drops duplicate values when several enum names share one number. Convert.ToInt32
    /// throws for underlying values outside the int range.
    /// </summary>
    private static List<AgencyLookupOption> EnumOptions<TEnum>() where TEnum : struct, Enum
        => Enum.GetValues<TEnum>().Distinct().Select(v => new AgencyLookupOption
        {
            Id = Convert.ToInt32(v),
            Name = EnumHelper.GetDescription(v),
        }).ToList();

    // DayOfWeek 0-6, Chủ nhật = 0.
    private static string DayName(int dayOfWeek) => dayOfWeek switch
    {
        0 => "Chủ nhật",
        1 => "Thứ hai",
        2 => "Thứ ba",
        3 => "Thứ tư",
        4 => "Thứ năm",
        5 => "Thứ sáu",
        6 => "Thứ bảy",
        _ => $"Ngày {dayOfWeek}",
    };
}
